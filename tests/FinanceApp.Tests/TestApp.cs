using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using FinanceApp.Data;
using FinanceApp.Services;
using FinanceApp.UI.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(FinanceApp.Tests.TestApp))]

namespace FinanceApp.Tests;

/// <summary>
/// The program's services on a fresh profile: the application-data folder points at a scratch
/// folder for the whole run, and each Create() starts with no settings and an empty database.
/// </summary>
public sealed class TestApp : IDisposable
{
    public static readonly string AppDataRoot = Path.Combine(Path.GetTempPath(), "financeapp-tests-" + Environment.ProcessId);
    public static string VaultlyFolder => Path.Combine(AppDataRoot, "Vaultly");

    [ModuleInitializer]
    internal static void RedirectAppData()
    {
        Directory.CreateDirectory(AppDataRoot);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppDataRoot);
    }

    public ServiceProvider Services { get; }

    private TestApp(ServiceProvider services) => Services = services;

    /// <summary>A fresh profile; pass settings to save them before the services are built.</summary>
    public static TestApp Create(Action<UserSettings>? configure = null)
    {
        SqliteConnection.ClearAllPools();
        // Settings, database, backups and the licence caches all live under the redirected folder.
        Directory.Delete(AppDataRoot, recursive: true);
        Directory.CreateDirectory(VaultlyFolder);
        if (configure != null)
        {
            var s = new UserSettings();
            configure(s);
            UserSettingsService.Save(s);
        }
        var settings = UserSettingsService.Load();

        // Interim: the registrations of Program.ConfigureServices that compile so far; switched to
        // Program.ConfigureServices itself once Program.cs builds.
        var services = new ServiceCollection();
        var config = new ConfigurationBuilder().Build();
        services.AddSingleton<IConfiguration>(config);
        services.AddSingleton(settings);
        services.AddLogging();
        var connStr = UserSettingsService.GetConnectionString(settings);
        services.AddDbContext<AppDbContext>(o => o.UseSqlite(connStr));
        services.AddDbContextFactory<AppDbContext>(o => o.UseSqlite(connStr));
        services.AddHttpClient();
        var provider = services.BuildServiceProvider();
        using (var scope = provider.CreateScope())
            scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
        return new TestApp(provider);
    }

    /// <summary>A service or view model as the program builds it.</summary>
    public T Get<T>() where T : notnull
        => Services.GetService<T>() ?? ActivatorUtilities.CreateInstance<T>(Services);

    /// <summary>A context of its own, for arranging data and checking what was saved.</summary>
    public AppDbContext NewDb()
        => Services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();

    public void Dispose()
    {
        Services.Dispose();
        SqliteConnection.ClearAllPools();
    }

    /// <summary>Starts the stand-in servers in-process on a free loopback port; returns the base address.</summary>
    public static async Task<(Microsoft.AspNetCore.Builder.WebApplication host, string url)> StartStubsAsync()
    {
        var host = FinanceApp.Stubs.StubHost.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await host.StartAsync();
        return (host, host.Urls.First());
    }

    // Headless Avalonia for the view tests ([AvaloniaFact]).
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<HeadlessApplication>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>Interim headless application (Fluent theme) until App.axaml builds.</summary>
public class HeadlessApplication : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());
}
