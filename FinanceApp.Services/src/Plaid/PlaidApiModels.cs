using System.Text.Json.Serialization;

namespace FinanceApp.Services.Plaid
{
    // Requests and replies of the Plaid endpoints PlaidService calls, with Plaid's snake_case
    // names, as in PlaidModels.cs.

    public class LinkTokenResponse
    {
        [JsonPropertyName("link_token")]
        public string? LinkToken { get; set; }
    }

    public class ExchangeTokenRequest
    {
        [JsonPropertyName("client_id")]
        public string ClientId { get; set; } = string.Empty;

        [JsonPropertyName("secret")]
        public string Secret { get; set; } = string.Empty;

        [JsonPropertyName("public_token")]
        public string PublicToken { get; set; } = string.Empty;
    }

    public class ExchangeTokenResponse
    {
        /// <summary>
        /// This arrives in plain text, and PlaidService encrypts it before storing.
        /// </summary>
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = string.Empty;

        [JsonPropertyName("item_id")]
        public string? ItemId { get; set; }
    }

    public class TransactionsSyncRequest
    {
        [JsonPropertyName("client_id")]
        public string ClientId { get; set; } = string.Empty;

        [JsonPropertyName("secret")]
        public string Secret { get; set; } = string.Empty;

        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = string.Empty;

        /// <summary>Left out of the request on the first sync, when no cursor is stored yet.</summary>
        [JsonPropertyName("cursor")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Cursor { get; set; }

        /// <summary>
        /// PlaidService asks for 100 transactions per page.
        /// </summary>
        [JsonPropertyName("count")]
        public int Count { get; set; }
    }

    public class TransactionsSyncResponse
    {
        /// <summary>
        /// The empty-list defaults stand when a key is absent from the reply, so these lists can be
        /// looped over without null checks.
        /// </summary>
        [JsonPropertyName("added")]
        public List<PlaidTransaction> Added { get; set; } = new();

        [JsonPropertyName("modified")]
        public List<PlaidTransaction> Modified { get; set; } = new();

        [JsonPropertyName("removed")]
        public List<PlaidRemovedTransaction> Removed { get; set; } = new();

        /// <summary>
        /// Sent back as Cursor on the next call. PlaidService stores the last one on the
        /// connection.
        /// </summary>
        [JsonPropertyName("next_cursor")]
        public string? NextCursor { get; set; }

        [JsonPropertyName("has_more")]
        public bool HasMore { get; set; }
    }

    public class PlaidTransaction
    {
        [JsonPropertyName("transaction_id")]
        public string TransactionId { get; set; } = string.Empty;

        [JsonPropertyName("account_id")]
        public string AccountId { get; set; } = string.Empty;

        /// <summary>Positive is money out of the account, as Plaid reports it.</summary>
        [JsonPropertyName("amount")]
        public decimal Amount { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("merchant_name")]
        public string? MerchantName { get; set; }

        [JsonPropertyName("pending")]
        public bool Pending { get; set; }

        /// <summary>yyyy-MM-dd.</summary>
        [JsonPropertyName("date")]
        public string Date { get; set; } = string.Empty;

        /// <summary>
        /// When present, PlaidService uses this as the transaction date and Date as the posted
        /// date.
        /// </summary>
        [JsonPropertyName("authorized_date")]
        public string? AuthorizedDate { get; set; }

        /// <summary>
        /// Only the first, top-level entry feeds auto-categorisation.
        /// </summary>
        [JsonPropertyName("category")]
        public List<string>? Category { get; set; }
    }

    public class PlaidRemovedTransaction
    {
        [JsonPropertyName("transaction_id")]
        public string TransactionId { get; set; } = string.Empty;
    }

    public class AccountsGetRequest
    {
        [JsonPropertyName("client_id")]
        public string ClientId { get; set; } = string.Empty;

        [JsonPropertyName("secret")]
        public string Secret { get; set; } = string.Empty;

        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = string.Empty;
    }

    public class AccountsGetResponse
    {
        [JsonPropertyName("accounts")]
        public List<PlaidAccount> Accounts { get; set; } = new();
    }

    public class PlaidAccount
    {
        [JsonPropertyName("account_id")]
        public string AccountId { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("official_name")]
        public string? OfficialName { get; set; }

        /// <summary>
        /// Stored as the account's LastFourDigits.
        /// </summary>
        [JsonPropertyName("mask")]
        public string? Mask { get; set; }

        /// <summary>
        /// Compared case-insensitively. A value of "credit" flips the balance sign.
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; } = string.Empty;

        [JsonPropertyName("subtype")]
        public string? Subtype { get; set; }

        [JsonPropertyName("balances")]
        public PlaidBalances Balances { get; set; } = new();
    }

    public class PlaidBalances
    {
        /// <summary>
        /// Available is preferred over Current, except for credit accounts, which use Current
        /// alone. Limit becomes the account's CreditLimit.
        /// </summary>
        [JsonPropertyName("available")]
        public decimal? Available { get; set; }

        [JsonPropertyName("current")]
        public decimal? Current { get; set; }

        [JsonPropertyName("limit")]
        public decimal? Limit { get; set; }
    }

    /// <summary>Plaid returns its error fields at the top level of the reply body.</summary>
    public class PlaidErrorResponse
    {
        /// <summary>
        /// These fields are only logged, and a missing one logs as empty.
        /// </summary>
        [JsonPropertyName("error_type")]
        public string? ErrorType { get; set; }

        [JsonPropertyName("error_code")]
        public string? ErrorCode { get; set; }

        [JsonPropertyName("error_message")]
        public string? ErrorMessage { get; set; }
    }
}
