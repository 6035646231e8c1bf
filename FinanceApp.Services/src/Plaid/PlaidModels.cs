/*
 * Request body for creating a link token, serialized with System.Text.Json under snake_case
 * property names. Its defaults ask for the US, English, the transactions product and a fixed user
 * id, so only the client id and secret start out empty.
 */
using System.Text.Json.Serialization;

namespace FinanceApp.Services.Plaid
{
    public class LinkTokenRequest
    {
        [JsonPropertyName("client_id")]
        public string ClientId { get; set; } = string.Empty;

        [JsonPropertyName("secret")]
        public string Secret { get; set; } = string.Empty;

        [JsonPropertyName("client_name")]
        public string ClientName { get; set; } = "Finance App";

        [JsonPropertyName("country_codes")]
        public List<string> CountryCodes { get; set; } = ["US"];

        [JsonPropertyName("language")]
        public string Language { get; set; } = "en";

        [JsonPropertyName("user")]
        public LinkTokenUser User { get; set; } = new();

        [JsonPropertyName("products")]
        public List<string> Products { get; set; } = ["transactions"];
    }

    /// <summary>
    /// Serialized under "user" in the request; the fixed default id is sent unless a caller
    /// replaces it.
    /// </summary>
    public class LinkTokenUser
    {
        [JsonPropertyName("client_user_id")]
        public string ClientUserId { get; set; } = "local-user";
    }
}
