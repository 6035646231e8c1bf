using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace FinanceApp.Services;

/// <summary>
/// Encryption for at-rest secrets (currently the AI advisor's API key).
/// On Windows, values are protected with DPAPI for the current user. On other
/// platforms, AES-GCM — an AEAD mode — is used, so every ciphertext carries a
/// tamper-evident auth tag. Flipping a single bit anywhere in the ciphertext
/// causes the tag check to fail on decrypt.
///
/// Blob format (base64-encoded):
///   byte 0        : version (currently 1)
///   Windows       : bytes 1..end are the DPAPI-protected bytes
///   Other (AES-GCM):
///     bytes 1..12   : 96-bit random nonce
///     bytes 13..28  : 128-bit auth tag
///     bytes 29..end : ciphertext
/// </summary>
public static class EncryptionService
{
    private const byte CurrentVersion = 1;
    private const int  NonceSize      = 12;  // NIST-recommended for AES-GCM
    private const int  TagSize        = 16;  // Full 128-bit tag

    // Cached at first use. Key derivation hits the filesystem (and on
    // Linux/macOS runs PBKDF2 with 310k iterations), so we want
    // to do it once per process rather than per-call.
    private static readonly Lazy<byte[]> _key = new(DeriveKey);

    /// <summary>
    /// Probe whether the encryption subsystem can initialize in this process.
    /// In a stripped-down container without /etc/machine-id, PBKDF2 key
    /// derivation can still succeed because we fall back to MachineName.
    /// Returns false only if something fundamental is wrong
    /// (e.g. the salt file is unwritable).
    /// </summary>
    public static bool IsAvailable
    {
        get
        {
            // Reading Value runs DeriveKey once. The Lazy default mode caches an exception as
            // well, so a failed derivation keeps failing for the life of the process.
            try { _ = _key.Value; return true; }
            catch { return false; }
        }
    }

    // ─── Key derivation ──────────────────────────────────────────────────

    /// <summary>
    /// Derives a 256-bit encryption key from the current machine/user context.
    ///
    /// On Windows we defer entirely to DPAPI and return a zero-filled placeholder.
    ///
    /// On Linux/macOS we use PBKDF2 since DPAPI is unavailable.
    /// </summary>
    private static byte[] DeriveKey()
    {
        // Windows: DPAPI manages the key — we only need a non-null placeholder.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return new byte[32];

        // Linux / macOS — PBKDF2 over stable machine/user identifiers.
        var salt = LoadOrCreateSalt();
        // The password joins machine name, user name and machine id with "|". A change to any of
        // them, or to the salt file, yields a different key, and earlier blobs then fail the tag
        // check.
        using var derive = new Rfc2898DeriveBytes(
            Environment.MachineName + "|" + Environment.UserName + "|" + GetMachineGuid(),
            salt,
            iterations: 310_000,
            hashAlgorithm: HashAlgorithmName.SHA256);
        // 32 bytes gives the 256-bit AES key that AesGcm expects.
        return derive.GetBytes(32);
    }

    /// <summary>
    /// Best-effort read of a stable machine identifier without pulling in a
    /// NuGet dependency. Falls back to MachineName if nothing else is available.
    /// </summary>
    private static string GetMachineGuid()
    {
        try
        {
            // Common locations across Linux distros
            foreach (var candidate in new[]
            {
                "/etc/machine-id",          // systemd
                "/var/lib/dbus/machine-id", // D-Bus
            })
            {
                // The first readable candidate wins. The contents are trimmed so that a trailing
                // newline does not change the key.
                if (File.Exists(candidate))
                    return File.ReadAllText(candidate).Trim();
            }
        }
        catch { /* ignore — fallback below */ }
        // Reached when neither file exists or reading fails. MachineName then appears twice in the
        // PBKDF2 password.
        return Environment.MachineName;
    }

    private static byte[] LoadOrCreateSalt()
    {
        var dir  = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Vaultly");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, ".enc_salt");

        // An existing salt must be reused, because a new one changes the derived key and orphans
        // every stored value.
        if (File.Exists(path))
        {
            var existing = File.ReadAllBytes(path);
            if (existing.Length >= TagSize) return existing; // sanity check
        }

        // A fresh salt is written only when none is stored or the stored one fails the length
        // check.
        var fresh = new byte[32];
        RandomNumberGenerator.Fill(fresh);
        File.WriteAllBytes(path, fresh);

        // On Unix platforms set restrictive file permissions (0600 = owner-only read/write).
        // Windows already has ACLs inherited from the user profile directory by default.
        try
        {
            // Skipped on Windows because SetUnixFileMode is not supported there.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch { /* non-fatal — file permission setting is best-effort */ }

        return fresh;
    }

    // ─── Encrypt / Decrypt ───────────────────────────────────────────────

    /// <summary>
    /// Encrypt and return a base64 blob. Empty string inputs remain empty so
    /// callers can store/retrieve sentinel values untouched.
    ///
    /// On Windows, DPAPI is used: keys are bound to the current Windows user
    /// account, providing OS-level protection even if the application binary
    /// is extracted and run by a different user.
    ///
    /// On Linux and macOS, AES-GCM with a PBKDF2-derived key is the only
    /// available mechanism (DPAPI is Windows-only).
    /// </summary>
    public static string Encrypt(string plaintext)
    {
        // Null and empty both map to an empty string without encryption, and Decrypt maps empty
        // back to empty.
        if (string.IsNullOrEmpty(plaintext)) return string.Empty;

        var plainBytes = Encoding.UTF8.GetBytes(plaintext);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return EncryptDpapi(plainBytes);

        return EncryptAesGcm(plainBytes);
    }

    /// <summary>
    /// Decrypt a blob produced by <see cref="Encrypt"/>. Throws
    /// <see cref="CryptographicException"/> (including
    /// <see cref="AuthenticationTagMismatchException"/>) if the blob has been
    /// tampered with, uses a different key (e.g. moved to a different machine,
    /// or to a different OS user), or uses an unknown format.
    ///
    /// Callers that want a best-effort fallback should catch the exception
    /// themselves or use <see cref="TryDecrypt"/>.
    /// </summary>
    public static string Decrypt(string cipherBase64)
    {
        if (string.IsNullOrEmpty(cipherBase64)) return string.Empty;

        byte[] blob;
        try { blob = Convert.FromBase64String(cipherBase64); }
        catch (FormatException ex)
        {
            // Wrap as CryptographicException so callers see a uniform failure type.
            throw new CryptographicException(
                "Stored value is not valid base64 — may be uninitialized or corrupted.", ex);
        }

        // This is reached for input such as "" after decoding that still yields zero bytes.
        if (blob.Length < 1)
            throw new CryptographicException("Encrypted blob is empty.");

        var version = blob[0];
        // The version byte decides the layout. The platform check then chooses DPAPI or AES-GCM,
        // so a blob written on one OS family cannot be read on the other.
        return version switch
        {
            CurrentVersion => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? DecryptDpapi(blob)
                : DecryptAesGcm(blob),
            _ => throw new CryptographicException(
                $"Unknown encryption version {version}. " +
                "The data may have been written by a newer build."),
        };
    }

    /// <summary>
    /// Convenience overload that never throws — returns false and null if the
    /// ciphertext cannot be authenticated or is malformed.
    /// </summary>
    public static bool TryDecrypt(string cipherBase64, out string? plaintext)
    {
        try
        {
            plaintext = Decrypt(cipherBase64);
            return true;
        }
        catch
        {
            plaintext = null;
            return false;
        }
    }

    /// <summary>
    /// Returns true if <paramref name="value"/> looks like a blob we produced
    /// — version byte + sane length. A cheap sniff callers can use before
    /// deciding whether to attempt decryption (e.g. to distinguish a genuine
    /// encrypted API key from a plaintext one).
    /// </summary>
    public static bool IsEncrypted(string? value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        try
        {
            var blob = Convert.FromBase64String(value);
            // AES-GCM header = 1 version + 12 nonce + 16 tag = 29, plus at least one ciphertext byte.
            return blob.Length >= 30 && blob[0] == CurrentVersion;
        }
        catch { return false; }
    }

    // ─── AES-GCM mechanics ───────────────────────────────────────────────

    private static string EncryptAesGcm(byte[] plainBytes)
    {
        var nonce      = new byte[NonceSize];
        RandomNumberGenerator.Fill(nonce);

        var cipherBuf  = new byte[plainBytes.Length];
        var tagBuf     = new byte[TagSize];
        using var aesGcm = new AesGcm(_key.Value, TagSize);
        // AES-GCM keeps the ciphertext length equal to the plaintext length, so cipherBuf is sized
        // from plainBytes. A fresh random nonce on each call keeps two encryptions under the same
        // key from sharing a nonce.
        aesGcm.Encrypt(nonce, plainBytes, cipherBuf, tagBuf);

        // Lay out [version | nonce | tag | ciphertext] contiguously before base64.
        var blob = new byte[1 + NonceSize + TagSize + cipherBuf.Length];
        blob[0] = CurrentVersion;
        Buffer.BlockCopy(nonce,      0, blob, 1,                       NonceSize);
        Buffer.BlockCopy(tagBuf,     0, blob, 1 + NonceSize,           TagSize);
        Buffer.BlockCopy(cipherBuf,  0, blob, 1 + NonceSize + TagSize, cipherBuf.Length);
        return Convert.ToBase64String(blob);
    }

    private static string DecryptAesGcm(byte[] blob)
    {
        // The shortest accepted blob is the 29-byte header with no ciphertext, which decrypts to
        // an empty string. Anything shorter cannot hold both the nonce and the tag.
        if (blob.Length < 1 + NonceSize + TagSize)
            throw new CryptographicException("Encrypted blob is truncated.");

        // The offsets mirror EncryptAesGcm. The nonce sits at 1..12, the tag at 13..28, and the
        // ciphertext runs from 29 to the end. Changing either side alone breaks every stored blob.
        var nonce     = blob.AsSpan(1,                       NonceSize).ToArray();
        var tag       = blob.AsSpan(1 + NonceSize,           TagSize).ToArray();
        var cipher    = blob.AsSpan(1 + NonceSize + TagSize).ToArray();
        var plain     = new byte[cipher.Length];

        using var aesGcm = new AesGcm(_key.Value, TagSize);
        // Decrypt throws AuthenticationTagMismatchException on tamper, which
        // is a CryptographicException subclass. No need to wrap — it propagates
        // directly to the caller.
        aesGcm.Decrypt(nonce, cipher, tag, plain);

        return Encoding.UTF8.GetString(plain);
    }

    // ─── DPAPI mechanics (Windows only) ──────────────────────────────────

    /// <summary>
    /// DPAPI blob format:
    ///   [version=1] [DPAPI-protected bytes...]
    ///
    /// DPAPI keys are derived from the current Windows user's login credentials,
    /// so the encrypted blob cannot be decrypted by another user account.
    /// This is stronger than the PBKDF2 scheme used on Linux/macOS,
    /// where the key is derived from stable machine/user identifiers visible to
    /// any process running as the same user.
    /// </summary>
    private static string EncryptDpapi(byte[] plainBytes)
    {
        // CurrentUser scope with no entropy means any process of the same Windows user can
        // unprotect the value.
        var protected_ = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
        var blob       = new byte[1 + protected_.Length];
        blob[0] = CurrentVersion;
        Buffer.BlockCopy(protected_, 0, blob, 1, protected_.Length);
        return Convert.ToBase64String(blob);
    }

    private static string DecryptDpapi(byte[] blob)
    {
        // A DPAPI blob needs at least one protected byte after the version byte.
        if (blob.Length < 2) throw new CryptographicException("Encrypted blob is truncated.");
        var protectedSlice = blob.AsSpan(1).ToArray();
        var plainBytes     = ProtectedData.Unprotect(protectedSlice, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plainBytes);
    }
}
