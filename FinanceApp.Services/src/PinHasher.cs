/*
 * Hashes PINs with PBKDF2 under a fresh random salt, and checks PINs against stored values in one
 * of two forms: the self-describing pbkdf2 string or a bare lowercase SHA-256 hex digest.
 * VerifyPin dispatches on that form. The pbkdf2 path reads the iteration count, salt and key
 * length from the stored string itself, so rows written with other counts still verify. The hex
 * path hands back a fresh PBKDF2 string through upgradedHash on a match, for the caller to
 * persist. Both paths compare bytes with fixed-time equality.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace FinanceApp.Services;

/// <summary>
/// PIN hashing using PBKDF2-HMAC-SHA256 (100,000 iterations, 16-byte random salt per hash).
/// New hashes are stored as <c>pbkdf2$iterations$saltB64$hashB64</c>.
/// Legacy rows (64-char SHA-256 hex) still verify and are transparently upgraded on success.
/// </summary>
public static class PinHasher
{
    private const string Scheme = "pbkdf2";
    private const int DefaultIterations = 100_000;
    private const int SaltBytes = 16;
    private const int KeyBytes = 32;
    private static readonly HashAlgorithmName Prf = HashAlgorithmName.SHA256;

    public static string HashPin(string pin)
    {
        if (string.IsNullOrEmpty(pin))
            throw new ArgumentException("PIN is empty.", nameof(pin));

        Span<byte> salt = stackalloc byte[SaltBytes];
        RandomNumberGenerator.Fill(salt);

        byte[] key = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(pin),
            salt,
            DefaultIterations,
            Prf,
            KeyBytes);

        // The count is formatted with the invariant culture so that VerifyPbkdf2's invariant parse
        // reads it back the same under any locale. The '$' separator never occurs in base64, so
        // the result always splits into exactly four parts.
        return $"{Scheme}${DefaultIterations.ToString(CultureInfo.InvariantCulture)}${Convert.ToBase64String(salt)}${Convert.ToBase64String(key)}";
    }

    /// <summary>
    /// Verifies a PIN against a stored hash.
    /// If the stored value is a legacy SHA-256 hex digest and the PIN matches,
    /// <paramref name="upgradedHash"/> is set to a new PBKDF2 string to persist.
    /// </summary>
    public static bool VerifyPin(string pin, string storedHash, out string? upgradedHash)
    {
        upgradedHash = null;
        if (string.IsNullOrEmpty(pin) || string.IsNullOrEmpty(storedHash))
            return false;

        if (storedHash.StartsWith(Scheme + "$", StringComparison.Ordinal))
            return VerifyPbkdf2(pin, storedHash);

        if (LooksLikeLegacySha256Hex(storedHash))
        {
            if (!VerifyLegacySha256(pin, storedHash))
                return false;
            upgradedHash = HashPin(pin);
            return true;
        }

        // Any other format, including uppercase hex or a 64-character string with other letters,
        // fails here instead of throwing.
        return false;
    }

    public static bool IsLegacyHash(string storedHash) =>
        !string.IsNullOrEmpty(storedHash) && LooksLikeLegacySha256Hex(storedHash);

    private static bool VerifyPbkdf2(string pin, string storedHash)
    {
        var parts = storedHash.Split('$');
        if (parts.Length != 4 ||
            !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var iterations))
            return false;

        // Bounds the cost read from storage to 1 through 10,000,000 before deriving. A zero or
        // negative count would be rejected by Pbkdf2 with an exception, and a huge one would stall
        // the check.
        if (iterations is < 1 or > 10_000_000)
            return false;

        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(parts[2]);
            expected = Convert.FromBase64String(parts[3]);
        }
        catch (FormatException)
        {
            return false;
        }

        // The output length is taken from the stored key rather than KeyBytes, so computed and
        // expected always have equal lengths. FixedTimeEquals then compares them without stopping
        // at the first differing byte.
        var computed = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(pin),
            salt,
            iterations,
            Prf,
            expected.Length);

        return CryptographicOperations.FixedTimeEquals(computed, expected);
    }

    private static bool VerifyLegacySha256(string pin, string storedHexLower)
    {
        // Lowercased to match the only form LooksLikeLegacySha256Hex lets through. Both sides are
        // then 64 ASCII bytes, so the fixed-time comparison covers equal lengths.
        var computedHex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pin)))
            .ToLowerInvariant();
        var a = Encoding.ASCII.GetBytes(computedHex);
        var b = Encoding.ASCII.GetBytes(storedHexLower);
        return CryptographicOperations.FixedTimeEquals(a, b);
    }

    private static bool LooksLikeLegacySha256Hex(string s)
    {
        if (s.Length != 64)
            return false;
        foreach (var c in s)
        {
            // Only the digits 0–9 and lowercase a–f pass; an uppercase digest is not treated as
            // legacy.
            if (c is not (>= '0' and <= '9' or >= 'a' and <= 'f'))
                return false;
        }

        return true;
    }
}
