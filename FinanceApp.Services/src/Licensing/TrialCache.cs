using System.Text.Json;

namespace FinanceApp.Services.Licensing;

/// <summary>
/// Persists a device-bound trial snapshot under
/// %AppData%\Vaultly\trial.json as a small JSON wrapper around an encrypted
/// payload. The snapshot is bound to the machine via the embedded machine id;
/// a snapshot whose machine id does not match the current device is ignored.
///
/// The payload is encrypted when encryption is available; otherwise the
/// snapshot is stored in the clear. An unreadable or corrupt file is deleted.
/// </summary>
public sealed class TrialCache
{
    private readonly string _path;

    public static string DefaultPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Prilenia",
            "trial.json");

    public TrialCache(string? path = null)
    {
        _path = path ?? DefaultPath;
    }

    public bool Exists() => File.Exists(_path);

    public TrialSnapshot? Load()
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
            // This must match the branch Save took; if availability changes between save and load,
            // the stored payload is read in the wrong form.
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

            // Case-insensitive matching accepts the names Save writes as well as differently cased
            // ones.
            var snapshot = JsonSerializer.Deserialize<TrialSnapshot>(inner, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });

            if (snapshot == null)
                return null;

            // A trial snapshot copied from another device fails its machine-id check.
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

    public void Save(TrialSnapshot snapshot)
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

            // Load never reads version; only payload matters.
            var wrapper = JsonSerializer.Serialize(new { version = 1, payload });

            // Write to a temporary file first, then replace or move it into place.
            var temp = _path + ".tmp";
            File.WriteAllText(temp, wrapper);
            if (File.Exists(_path))
            {
                // File.Move cannot overwrite an existing file, so an existing snapshot is swapped
                // with Replace; no backup is kept.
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
}
