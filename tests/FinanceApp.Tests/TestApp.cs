using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using FinanceApp.Data;
using FinanceApp.UI;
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
        // As Program.Main: settings first, then the program's own registrations and database
        // initialisation (private, so reached by reflection).
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
        var program = typeof(Program);
        program.GetProperty(nameof(Program.UserSettings))!.SetValue(null, UserSettingsService.Load());
        var services = new ServiceCollection();
        program.GetMethod("ConfigureServices", Private)!
            .Invoke(null, new object[] { services, new ConfigurationBuilder().Build() });
        var provider = services.BuildServiceProvider();
        program.GetProperty(nameof(Program.Services))!.SetValue(null, provider);
        ((Task)program.GetMethod("InitializeDatabaseAsync", Private)!.Invoke(null, new object[] { provider })!)
            .GetAwaiter().GetResult();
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

    // Headless Avalonia for the view tests ([AvaloniaFact]), on the program's own App.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
