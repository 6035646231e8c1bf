using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace FinanceApp.Services.Licensing;

/// <summary>
/// Produces a stable, anonymous fingerprint of this Windows machine. The server stores it
/// alongside the license so activations can be capped at the seat limit.
///
/// The raw MachineGuid is never sent — it's hashed with a product-specific salt first.
/// </summary>
public static class MachineIdProvider
{
    /// <summary>
    /// Computed once per process, so every later call returns the same string.
    /// </summary>
    private static readonly Lazy<string> _cached = new(Compute);

    public static string GetMachineId() => _cached.Value;

    private static string Compute()
    {
        // Off Windows, or when the registry read fails, the id comes from the machine name and
        // profile path. Renaming either one changes the id.
        var raw = ReadWindowsMachineGuid() ?? Fallback();
        using var sha = SHA256.Create();
        // The product prefix makes the hash differ from any other SHA-256 taken over the same
        // GUID.
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes("vaultly|machine|" + raw));
        var sb = new StringBuilder(32);
        // First 16 bytes hex = 32 chars.
        for (var i = 0; i < 16; i++) sb.Append(bytes[i].ToString("x2"));
        return sb.ToString();
    }

    private static string? ReadWindowsMachineGuid()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return null;
        try
        {
            // The registry is reached through reflection, so no compile-time reference is needed.
            // Any failure returns null, and the fallback is used.
            var t = Type.GetType("Microsoft.Win32.Registry, Microsoft.Win32.Registry");
            if (t is null) return null;
            var local = t.GetProperty("LocalMachine")?.GetValue(null);
            if (local is null) return null;
            var sub = local.GetType().GetMethod("OpenSubKey", new[] { typeof(string) })
                ?.Invoke(local, new object[] { @"SOFTWARE\Microsoft\Cryptography" }) as IDisposable;
            try
            {
                if (sub is null) return null;
                var value = sub.GetType().GetMethod("GetValue", new[] { typeof(string) })
                    ?.Invoke(sub, new object[] { "MachineGuid" }) as string;
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
            finally { sub?.Dispose(); }
        }
        catch { return null; }
    }

    private static string Fallback()
    {
        var name = Environment.MachineName;
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return "fallback|" + name + "|" + profile;
    }

    /// <summary>Friendly machine name for the seat list. Best-effort, not anonymized.</summary>
    public static string GetMachineName()
    {
        // Shown on the server's seat list to tell activations apart.
        try { return Environment.MachineName; }
        catch { return "Unknown machine"; }
    }
}
