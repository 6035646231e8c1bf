using FinanceApp.Data.Models;

namespace FinanceApp.Services
{
    /// <summary>
    /// Helpers for reading encrypted bank-connection token columns.
    ///
    /// Plaid and SimpleFIN tokens may be stored encrypted (see
    /// <see cref="EncryptionService"/>). Older rows may still be plaintext —
    /// these accessors handle both transparently.
    ///
    /// Intended usage:
    /// <code>
    ///   var plaintext = connection.GetAccessTokenPlain();
    ///   var url = connection.GetSimpleFINAccessUrlPlain();
    /// </code>
    /// </summary>
    public static class BankConnectionSecretAccessors
    {
        // ----- Plaid AccessToken -----

        public static string GetAccessTokenPlain(this BankConnection c)
        {
            // A null or empty column gives an empty string instead of null.
            if (string.IsNullOrEmpty(c.AccessToken)) return string.Empty;
            // An encrypted value that fails to decrypt also gives an empty string, so callers
            // cannot tell it apart from a token that was never stored. A value not recognised as
            // encrypted is returned unchanged.
            return EncryptionService.IsEncrypted(c.AccessToken)
                ? (EncryptionService.TryDecrypt(c.AccessToken, out var p) ? (p ?? string.Empty) : string.Empty)
                : c.AccessToken;
        }

        // ----- SimpleFIN AccessUrl -----

        public static string GetSimpleFINAccessUrlPlain(this BankConnection c)
        {
            // This follows the same rules as GetAccessTokenPlain: empty stays empty, a failed
            // decrypt gives empty, and plain text passes through.
            if (string.IsNullOrEmpty(c.SimpleFINAccessUrl)) return string.Empty;
            return EncryptionService.IsEncrypted(c.SimpleFINAccessUrl)
                ? (EncryptionService.TryDecrypt(c.SimpleFINAccessUrl, out var p) ? (p ?? string.Empty) : string.Empty)
                : c.SimpleFINAccessUrl;
        }
    }
}
