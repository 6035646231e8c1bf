// Stands in for the update server's version document (UpdateChecker.MetadataUrl,
// GET /api/version/<app>). The released versions come from updates.json in the data folder
// (setting DataFolder, default ./data); the reply names the newest of them and a download address
// on this host. The program reaches it through the UPDATE_METADATA_URL environment variable (README).
using System.Text.Json.Nodes;

namespace FinanceApp.Stubs;

public static class UpdateStub
{
    public static void MapUpdates(this WebApplication app)
    {
        var dataFile = Path.Combine(app.Configuration["DataFolder"] ?? Path.Combine(app.Environment.ContentRootPath, "data"), "updates.json");

        app.MapGet("/api/version/{product}", (string product, HttpRequest request) =>
        {
            var releases = JsonNode.Parse(File.ReadAllText(dataFile))![product]?.AsArray();
            var newest = releases?
                .Select(r => (version: Version.Parse((string)r!["version"]!), notes: (string?)r["notes"]))
                .MaxBy(r => r.version);
            if (newest is null) return Results.NotFound();
            return Results.Json(new
            {
                latest = newest.Value.version.ToString(),
                downloadUrl = $"{request.Scheme}://{request.Host}/downloads/{product}-{newest.Value.version}.zip",
                releaseNotes = newest.Value.notes,
            });
        });
    }
}
