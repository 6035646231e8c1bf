using System.Text.Json;

namespace FinanceApp.Services.Licensing;

/// <summary>
/// Persists the last-known paid-license snapshot beside the trial snapshot, as
/// license.json in the same folder and the same wrapper form as <see cref="TrialCache"/>:
/// a small JSON wrapper around an encrypted payload, bound to the machine via the
/// embedded machine id. An unreadable or corrupt file is deleted.
/// </summary>
public sealed class LicenseCache
{
    private readonly string _path;

    public static string DefaultPath =>
        Path.Combine(Path.GetDirectoryName(TrialCache.DefaultPath)!, "license.json");

    public LicenseCache(string? path = null)
    {
        _path = path ?? DefaultPath;
    }

    public LicenseSnapshot? Load()
    {
        try
        {
            if (!File.Exists(_path))
                return null;

            var json = File.ReadAllText(_path);
            if (string.IsNullOrWhiteSpace(json))
                return null;

            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("payload", out var payloadElement))
                return null;

            var payload = payloadElement.GetString();
            if (string.IsNullOrWhiteSpace(payload))
                return null;

            string inner;
            if (EncryptionService.IsAvailable)
            {
                if (!EncryptionService.TryDecrypt(payload, out var plain) || plain == null)
                    return null;
                inner = plain;
            }
            else
            {
                // Platform fallback: the payload was stored as the JSON snapshot in the clear.
                inner = payload;
            }

            var snapshot = JsonSerializer.Deserialize<LicenseSnapshot>(inner, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });

            if (snapshot == null)
                return null;

            // A license snapshot copied from another device fails its machine-id check.
            var expectedMachine = MachineIdProvider.GetMachineId();
            if (!string.Equals(snapshot.MachineId, expectedMachine, StringComparison.OrdinalIgnoreCase))
                return null;

            return snapshot;
        }
        catch
        {
            try { File.Delete(_path); } catch { }
            return null;
        }
    }

    public void Save(LicenseSnapshot snapshot)
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            var innerJson = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions
            {
                WriteIndented = false,
            });

            var payload = EncryptionService.IsAvailable
                ? EncryptionService.Encrypt(innerJson)
                : innerJson;

            var wrapper = JsonSerializer.Serialize(new { version = 1, payload });

            // Write to a temporary file first, then replace or move it into place.
            var temp = _path + ".tmp";
            File.WriteAllText(temp, wrapper);
            if (File.Exists(_path))
            {
                File.Replace(temp, _path, null);
            }
            else
            {
                File.Move(temp, _path);
            }
        }
        catch
        {
            // Best-effort only — a write failure never blocks the running app.
        }
    }

    public void Delete()
    {
        try
        {
            if (File.Exists(_path))
                File.Delete(_path);
        }
        catch
        {
            // Best-effort only, as Save.
        }
    }
}
