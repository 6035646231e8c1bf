// Stands in for Plaid's API (https://{sandbox,development,production}.plaid.com): the four
// endpoints PlaidService calls. Accounts and transactions come from plaid.json in the data folder
// (setting DataFolder, default ./data). The program reaches it through Plaid:BaseUrl in
// appsettings.json (see README).
using System.Text.Json.Nodes;

namespace FinanceApp.Stubs;

public static class PlaidStub
{
    public static void MapPlaid(this WebApplication app)
    {
        var dataFile = Path.Combine(app.Configuration["DataFolder"] ?? Path.Combine(app.Environment.ContentRootPath, "data"), "plaid.json");

        // Link token for the Link widget: derived from the client's user id.
        app.MapPost("/link/token/create", (JsonObject req) =>
            Checked(req, () => Results.Json(new
            {
                link_token = "link-stub-" + (string?)req["user"]?["client_user_id"],
                expiration = DateTime.UtcNow.AddHours(4).ToString("O"),
            })));

        // A public token becomes an access token and item id that name it.
        app.MapPost("/item/public_token/exchange", (JsonObject req) =>
            Checked(req, () =>
            {
                var publicToken = (string?)req["public_token"];
                if (string.IsNullOrWhiteSpace(publicToken))
                    return Error(400, "INVALID_INPUT", "INVALID_PUBLIC_TOKEN", "public_token is required");
                return Results.Json(new { access_token = "access-" + publicToken, item_id = "item-" + publicToken });
            }));

        app.MapPost("/accounts/get", (JsonObject req) =>
            CheckedItem(req, dataFile, data => Results.Json(new { accounts = data["accounts"] })));

        // The cursor is the number of transactions already handed out; each page holds up to
        // "count" of the rest.
        app.MapPost("/transactions/sync", (JsonObject req) =>
            CheckedItem(req, dataFile, data =>
            {
                var all = data["transactions"]!.AsArray();
                var start = int.TryParse((string?)req["cursor"], out var c) ? Math.Clamp(c, 0, all.Count) : 0;
                var count = Math.Clamp((int?)req["count"] ?? 100, 1, 500);
                var page = all.Skip(start).Take(count).Select(t => t!.DeepClone()).ToList();
                var next = start + page.Count;
                return Results.Json(new
                {
                    added = page,
                    modified = Array.Empty<object>(),
                    removed = Array.Empty<object>(),
                    next_cursor = next.ToString(),
                    has_more = next < all.Count,
                });
            }));
    }

    private static IResult Checked(JsonObject req, Func<IResult> ok) =>
        string.IsNullOrWhiteSpace((string?)req["client_id"]) || string.IsNullOrWhiteSpace((string?)req["secret"])
            ? Error(400, "INVALID_REQUEST", "INVALID_API_KEYS", "invalid client_id or secret provided")
            : ok();

    private static IResult CheckedItem(JsonObject req, string dataFile, Func<JsonNode, IResult> ok) =>
        Checked(req, () => ((string?)req["access_token"])?.StartsWith("access-") == true
            ? ok(JsonNode.Parse(File.ReadAllText(dataFile))!)
            : Error(400, "INVALID_INPUT", "INVALID_ACCESS_TOKEN", "provided access token is in an invalid format"));

    private static IResult Error(int status, string type, string code, string message) =>
        Results.Json(new { error_type = type, error_code = code, error_message = message }, statusCode: status);
}
