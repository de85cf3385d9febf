/*
 * Tests the online catalog against plugins already on disk, installs from the catalog with hash
 * checking, and installs from local zip files. Each test sets up state through HostTest helpers: a
 * catalog copied into the work folder, packages unpacked under plugins/, and settings pointing at
 * them. The view-model tests start a MainWindowViewModel and read tile state, while the package
 * test drives PluginCatalogService directly.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using PririRel.Host.Services;
using PririRel.PluginAbstractions;

namespace PririRel.Host.Tests;

/// <summary>Jobs 3, 4 and 5: the online catalog, installing from it and from a package file.</summary>
public class CatalogTests : HostTest
{
    [AvaloniaFact]
    public async Task Catalog_entries_merge_with_installed_plugins()
    {
        // Installed at 1.0.0 while the catalog offers 1.1.0, so the tile must report an update.
        InstallStub("sample-plugin.zip", "sample-plugin");
        UseCatalog();

        var vm = await StartAsync();

        var plugin = Tile(vm, "sample-plugin");
        Assert.Equal(("可更新", "1.0.0 → 1.1.0"), (plugin.StatusText, plugin.VersionDisplay));
        Assert.Equal("1.1.0：新增适用型号 R3", plugin.ReleaseNotes);
        Assert.Equal(["R1", "R2", "R3"], plugin.ApplicableModelTags);
        // The catalog's download link is expected to point at the zip copied beside the catalog in
        // the work folder, given as a file URI.
        Assert.Equal(new Uri(Path.Combine(Work, "sample-plugin.zip")).AbsoluteUri, plugin.RemoteManifest!.DownloadUrl);
        Assert.Equal(("未安装", "1.0.0"), (Tile(vm, "sample-tool").StatusText, Tile(vm, "sample-tool").VersionDisplay));
        Assert.Equal("未安装", Tile(vm, "offline-tool").StatusText);
        Assert.Empty(Tile(vm, "offline-tool").ReleaseNotes);
    }

    [AvaloniaFact]
    public async Task An_unreachable_or_unreadable_catalog_gives_a_status()
    {
        // Both URLs are unreachable, so the start-up catalog check must end in a status message
        // instead of an exception.
        WriteSettings("http://127.0.0.1:9/catalog.json", "http://127.0.0.1:9/version.json");
        var vm = await StartAsync();
        Assert.StartsWith("目录检查失败: ", vm.StatusMessage);

        // Valid JSON, but an array, which ReadCatalog rejects; the test checks the parse-failure
        // message and that the busy flag is cleared.
        File.WriteAllText(Path.Combine(Work, "catalog.json"), "[1, 2]");
        WriteSettings(Path.Combine(Work, "catalog.json"), "http://127.0.0.1:9/version.json");
        vm = await StartAsync();
        await vm.CheckUpdatesCommand.ExecuteAsync(null);
        Assert.Equal("检查更新失败: 无法解析 catalog.json", vm.StatusMessage);
        Assert.False(vm.IsBusy);
    }

    [AvaloniaFact]
    public async Task Install_from_the_catalog_checks_the_hash_and_installs_into_plugins()
    {
        // Computed from the same zip the catalog serves, so the install succeeds only if the hash
        // check compares correctly.
        var toolHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(StubZip("sample-tool.zip"))));
        UseCatalog(c => c.Plugins.Single(p => p.Id == "sample-tool").Sha256 = toolHash);
        var vm = await StartAsync();

        vm.SelectedTool = Tile(vm, "sample-tool");
        await vm.InstallOrUpdateCommand.ExecuteAsync(null);

        var dir = Path.Combine(AppPaths.PluginsDirectory, "sample-tool");
        Assert.Equal("已安装到文件夹: " + dir, vm.StatusMessage);
        Assert.True(File.Exists(Path.Combine(dir, "sample-tool.sh")));
        Assert.Equal(("独立软件", true), (vm.SelectedTool!.StatusText, vm.SelectedTool.IsInstalled));
    }

    [AvaloniaFact]
    public async Task Install_from_the_catalog_fails_on_a_wrong_hash_or_a_missing_download()
    {
        // A hash that differs from the zip's, so the install must fail and leave no folder behind.
        UseCatalog(c => c.Plugins.Single(p => p.Id == "sample-plugin").Sha256 = new string('0', 64));
        var vm = await StartAsync();

        vm.SelectedTool = Tile(vm, "sample-plugin");
        await vm.InstallOrUpdateCommand.ExecuteAsync(null);
        Assert.StartsWith("安装失败: SHA256 不匹配", vm.StatusMessage);
        Assert.False(Directory.Exists(Path.Combine(AppPaths.PluginsDirectory, "sample-plugin")));

        vm.SelectedTool = Tile(vm, "offline-tool");
        // The command is disabled without a download URL, but running it anyway must still explain
        // why.
        Assert.False(vm.InstallOrUpdateCommand.CanExecute(null));
        await vm.InstallOrUpdateCommand.ExecuteAsync(null);
        Assert.Equal("无可用的远程下载地址，可使用「从安装包安装」", vm.StatusMessage);
    }

    [Fact]
    public async Task Package_files_install_or_give_their_message()
    {
        // No view model is involved: the service writes into the same plugins folder that HostTest
        // cleans.
        var catalog = new PluginCatalogService(new HttpClient(), new LocalPluginStore());

        var ok = await catalog.TryInstallFromPackageAsync(StubZip("sample-plugin.zip"));
        Assert.Equal(PackageInstallResult.Ok("已安装 示例插件 1.0.0"), ok);
        Assert.True(File.Exists(Path.Combine(AppPaths.PluginsDirectory, "sample-plugin", "SamplePlugin.dll")));

        // Each case builds a zip and checks only the message: a manifest deep inside the archive
        // is still found, a zip without one is rejected, an id with path parts is refused, and
        // broken JSON and a missing id each get their own text.
        var cases = new (Action<ZipArchive> fill, string file, string message)[]
        {
            (z => Entry(z, "nested/deeper/plugin.json", """{"id":"nested-one","name":"N"}"""), "a.zip", "已安装 N "),
            (z => Entry(z, "readme.txt", "x"), "b.zip", "所选文件不是插件安装包（未找到 plugin.json）。"),
            (z => Entry(z, "plugin.json", """{"id":"../evil","name":"E"}"""), "c.zip", "插件清单无效：id 不能包含路径。"),
            (z => Entry(z, "plugin.json", "{ not json"), "d.zip", "无法读取插件清单 plugin.json，请确认安装包正确。"),
            (z => Entry(z, "plugin.json", "{}"), "e.zip", "插件清单无效：缺少 id。"),
        };
        foreach (var (fill, file, message) in cases)
        {
            var path = Path.Combine(Work, file);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                fill(zip);
            Assert.Equal(message, (await catalog.TryInstallFromPackageAsync(path)).Message);
        }

        Assert.True(File.Exists(Path.Combine(AppPaths.PluginsDirectory, "nested-one", "plugin.json")));
        // The ../evil id would resolve beside plugins/ under AppPaths.Root, so checking there
        // shows that nothing was written outside the plugins folder.
        Assert.False(Directory.Exists(Path.Combine(AppPaths.Root, "evil")));

        // A file that is not a zip at all gets a different message from a zip without a manifest.
        var text = Path.Combine(Work, "not-a.zip");
        File.WriteAllText(text, "plain text");
        var notZip = await catalog.TryInstallFromPackageAsync(text);
        Assert.Equal((false, "所选文件不是插件安装包，请选择含 plugin.json 的 .zip 文件。"), (notZip.Success, notZip.Message));
    }

    /// <summary>
    /// Disposing the writer closes the entry before the next entry is created, which create-mode
    /// archives need.
    /// </summary>
    private static void Entry(ZipArchive zip, string name, string content)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(content);
    }
}
