/*
 * Shared test scaffolding: a headless app, a base class that resets the host's folders under
 * AppPaths before and after each test, helpers that lay out plugins, catalogs and settings, and a
 * small HTTP server. Tests run one at a time because they share those folders and, in one test,
 * the process PATH. Each test also gets its own temporary work folder for catalogs, copied zips
 * and scratch files, which is deleted on dispose.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using PririRel.Host.Services;
using PririRel.Host.ViewModels;
using PririRel.Host.Views;
using PririRel.PluginAbstractions;

[assembly: AvaloniaTestApplication(typeof(PririRel.Host.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PririRel.Host.Tests;

public static class TestApp
{
    /// <summary>
    /// Uses the real App, so App.Initialize loads the same XAML as the desktop app, but on the
    /// headless platform.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// Every test shares the folder beside the test executable (AppPaths.Root): each lays out its own
/// plugins/, data/, settings.json and .update-stamp, and removes them again.
/// </summary>
public abstract class HostTest : IDisposable
{
    protected static readonly string Stubs = FindStubs();
    /// <summary>
    /// xUnit builds one class instance per test, so each test gets a fresh temporary folder.
    /// </summary>
    protected readonly string Work = Directory.CreateTempSubdirectory("host-test-").FullName;

    protected HostTest()
    {
        // Clears leftovers first, so a run that stopped before Dispose cannot leak plugins or
        // settings into the next test.
        Clean();
        // Today's stamp: no silent launcher check unless a test removes it.
        File.WriteAllText(AppPaths.UpdateStampPath, DateTime.Today.ToString("yyyy-MM-dd"));
        // Default settings use a catalog path that does not exist and an unreachable update URL,
        // so start-up checks fail without any network access.
        WriteSettings(Path.Combine(Work, "missing-catalog.json"), "http://127.0.0.1:9/version.json");
    }

    public virtual void Dispose()
    {
        Clean();
        Directory.Delete(Work, recursive: true);
    }

    /// <summary>
    /// File.Delete does not throw for a missing file, so only the directories need an existence
    /// check.
    /// </summary>
    private static void Clean()
    {
        foreach (var dir in new[] { AppPaths.PluginsDirectory, AppPaths.DataDirectory })
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        foreach (var file in new[] { AppPaths.SettingsPath, AppPaths.UpdateStampPath })
            File.Delete(file);
    }

    private static string FindStubs()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up the parent folders until one contains stubs; if no such folder exists, Parent
        // reaches null at the root.
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs");
    }

    protected static string StubZip(string name) => Path.Combine(Stubs, "update-server", name);

    /// <summary>
    /// Serialized with default options, so the keys are written in PascalCase.
    /// </summary>
    protected static void WriteSettings(string catalogUrl, string updateUrl)
        => File.WriteAllText(AppPaths.SettingsPath,
            JsonSerializer.Serialize(new { CatalogUrl = catalogUrl, UpdateUrl = updateUrl }));

    /// <summary>Unpacks a stand-in package into plugins/&lt;id&gt;, as an installed plugin.</summary>
    protected static string InstallStub(string zipName, string id)
    {
        var dir = Path.Combine(AppPaths.PluginsDirectory, id);
        // The caller's id, not the manifest, names the install folder.
        ZipFile.ExtractToDirectory(StubZip(zipName), dir);
        return dir;
    }

    protected static string WritePlugin(PluginManifest manifest)
    {
        var dir = Path.Combine(AppPaths.PluginsDirectory, manifest.Id);
        Directory.CreateDirectory(dir);
        ManifestSerializer.WriteManifest(Path.Combine(dir, "plugin.json"), manifest);
        return dir;
    }

    /// <summary>Copies the stand-in catalog and its zips into the work folder and points settings at it.</summary>
    protected string UseCatalog(Action<CatalogDocument>? edit = null)
    {
        // Reads the catalog through ReadCatalog so the edit callback can change entries before the
        // file is written again in camel case.
        var catalog = ManifestSerializer.ReadCatalog(File.ReadAllText(StubZip("catalog.json")))!;
        edit?.Invoke(catalog);
        var path = Path.Combine(Work, "catalog.json");
        File.WriteAllText(path, JsonSerializer.Serialize(catalog,
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
        foreach (var zip in new[] { "sample-plugin.zip", "sample-tool.zip" })
            File.Copy(StubZip(zip), Path.Combine(Work, zip));
        WriteSettings(path, "http://127.0.0.1:9/version.json");
        return path;
    }

    protected static async Task<MainWindowViewModel> StartAsync()
    {
        var vm = new MainWindowViewModel();
        await vm.InitializeAsync();
        return vm;
    }

    protected static MainWindow ShowWindow(MainWindowViewModel vm, double width = 1100)
    {
        var window = new MainWindow { DataContext = vm, Width = width };
        window.Show();
        // Runs queued UI work so that layout and item containers exist before the test inspects
        // them.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    protected static ToolItemViewModel Tile(MainWindowViewModel vm, string id) => vm.Tools.Single(t => t.Id == id);

    /// <summary>
    /// Polls for up to ten seconds and pumps the UI dispatcher between checks, so continuations
    /// posted to it can run; a timeout fails the test.
    /// </summary>
    protected static void WaitFor(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }

    /// <summary>Waits for the dialog the main window owns, checks its text and presses a button.</summary>
    protected static void AnswerDialog(Window owner, string expectedText, string button)
    {
        WaitFor(() => owner.OwnedWindows.Count > 0);
        // The most recently added owned window is the dialog that was opened last.
        var dialog = owner.OwnedWindows[^1];
        var texts = dialog.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text);
        Assert.Contains(texts, t => t!.Contains(expectedText));
        // Raises Click directly on the button, then runs jobs so the dialog closes and the
        // awaiting code resumes.
        dialog.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == button)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }
}

/// <summary>Answers every request on 127.0.0.1 with Body, and counts the requests.</summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Read again on every request, so a test can change the reply between calls.
    /// </summary>
    public string Body = "";
    /// <summary>
    /// Incremented with Interlocked because requests are handled by the async loop, not on the test
    /// thread.
    /// </summary>
    public int Requests;
    public string Url { get; }

    public TestServer()
    {
        // Binding port 0 lets the OS pick a free port; the probe is released so HttpListener can
        // register that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            Interlocked.Increment(ref Requests);
            var bytes = System.Text.Encoding.UTF8.GetBytes(Body);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
