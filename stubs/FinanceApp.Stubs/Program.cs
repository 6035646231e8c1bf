// Stand-in servers for the outside services FinanceApp calls (not the real services).
// Each server is one file in this folder; this file only hosts them on one address.
namespace FinanceApp.Stubs;

public static class StubHost
{
    /// <summary>Builds the host with every stand-in mapped; the data folder holds their data files.</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        // Each stand-in maps its routes here, one line per server.
        app.MapOpenAi();
        app.MapAnthropic();
        app.MapCoinGecko();
        return app;
    }

    public static void Main(string[] args) => Build(args).Run();
}
