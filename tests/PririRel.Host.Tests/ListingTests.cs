/*
 * Tests the tile list built from plugin folders: scanning and refresh, search matching, selection
 * and the detail text, columns that follow the window width, settings fallback, and the version
 * and status rules on ToolItemViewModel. The headless UI tests show a real MainWindow and drive it
 * with mouse and key input, while the plain tests exercise HostSettings and ToolItemViewModel
 * without a window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PririRel.Host.Services;
using PririRel.Host.ViewModels;
using PririRel.PluginAbstractions;

namespace PririRel.Host.Tests;

/// <summary>Jobs 1, 2, 11, 12, 16 and 17, and the rules they rest on.</summary>
public class ListingTests : HostTest
{
    [AvaloniaFact]
    public async Task Start_shows_a_tile_for_each_plugin_folder()
    {
        InstallStub("sample-plugin.zip", "sample-plugin");
        // A folder without plugin.json must not produce a tile.
        Directory.CreateDirectory(Path.Combine(AppPaths.PluginsDirectory, "no-manifest"));

        var vm = await StartAsync();
        var window = ShowWindow(vm);

        var tile = Assert.Single(vm.Tools);
        Assert.Equal(("示例插件", "1.0.0", "已安装"), (tile.Name, tile.VersionDisplay, tile.StatusText));
        Assert.Equal(["R1", "R2"], tile.ApplicableModelTags);
        Assert.True(tile.HasIcon);
        Assert.Single(window.FindControl<ListBox>("ToolList")!.GetRealizedContainers());
        // The default settings point at a missing catalog, so start-up also reports that the
        // catalog check failed.
        Assert.StartsWith("目录检查失败", vm.StatusMessage);
    }

    [AvaloniaFact]
    public async Task Refresh_picks_up_added_and_removed_folders()
    {
        WritePlugin(new PluginManifest { Id = "a", Name = "A" });
        var vm = await StartAsync();
        WritePlugin(new PluginManifest { Id = "b", Name = "B" });
        WritePlugin(new PluginManifest { Id = "c", Name = "C" });
        // Changes made after start stay invisible until the refresh command rescans; removing a
        // and adding b and c covers both directions.
        Directory.Delete(Path.Combine(AppPaths.PluginsDirectory, "a"), recursive: true);

        vm.RefreshLocalCommand.Execute(null);

        Assert.Equal(["b", "c"], vm.Tools.Select(t => t.Id));
        Assert.Equal("已刷新插件文件夹（2 个已安装）", vm.StatusMessage);
    }

    [AvaloniaFact]
    public async Task Search_filters_by_name_description_id_and_tag_and_clears()
    {
        WritePlugin(new PluginManifest { Id = "alpha", Name = "My Tool", Description = "draws maps", ApplicableModels = ["X 9"] });
        WritePlugin(new PluginManifest { Id = "beta-id", Name = "Other" });
        var vm = await StartAsync();
        var window = ShowWindow(vm);

        // Matching ignores case and spaces: mytool and my  tool find My Tool, MAPS finds the
        // description, x9 finds the tag X 9, and beta finds part of the id beta-id.
        foreach (var (query, expected) in new[]
                 {
                     ("mytool", "alpha"), ("my  tool", "alpha"), ("MAPS", "alpha"), ("x9", "alpha"), ("beta", "beta-id"),
                 })
        {
            vm.SearchText = query;
            Assert.Equal(expected, Assert.Single(vm.Tools).Id);
        }

        vm.SearchText = "nothing";
        Assert.Empty(vm.Tools);
        // Escape in the search box must clear the query and bring back the full list.
        window.FindControl<TextBox>("SearchBox")!.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
        Assert.Equal(("", 2), (vm.SearchText, vm.Tools.Count));

        vm.SearchText = "other";
        vm.ClearSearchCommand.Execute(null);
        Assert.Equal(2, vm.Tools.Count);
        Assert.Equal("共 2 个插件", vm.StatusMessage);
    }

    [AvaloniaFact]
    public async Task Clicking_a_tile_shows_its_details_and_empty_space_clears_them()
    {
        var folder = InstallStub("sample-plugin.zip", "sample-plugin");
        var vm = await StartAsync();
        var window = ShowWindow(vm);
        var list = window.FindControl<ListBox>("ToolList")!;
        var item = (ListBoxItem)list.GetRealizedContainers().Single();

        // Clicks the centre of the item through the window's pointer input, the same path a user's
        // click takes.
        Click(window, item, new Point(item.Bounds.Width / 2, item.Bounds.Height / 2));

        Assert.Same(Tile(vm, "sample-plugin"), vm.SelectedTool);
        // The detail text joins name, description, model tags, status, version, kind and folder
        // path with the platform newline.
        Assert.Equal(string.Join(Environment.NewLine,
            "示例插件", "显示宿主版本与数据目录的示例插件", "适用型号: R1、R2", "状态: 已安装", "版本: 1.0.0", "类型: 插件文件夹",
            "路径: " + folder), vm.DetailMessage);

        var host = window.FindControl<Border>("ToolsHost")!;
        // A point near the bottom-right corner of the host border, away from the single tile, is
        // empty space; clicking it must clear both the selection and the tile's IsSelected flag.
        Click(window, host, new Point(host.Bounds.Width - 5, host.Bounds.Height - 5));

        Assert.Null(vm.SelectedTool);
        Assert.False(Tile(vm, "sample-plugin").IsSelected);
        Assert.StartsWith("选择一个插件", vm.DetailMessage);
    }

    private static void Click(Window window, Visual target, Point at)
    {
        // Headless mouse input takes window coordinates, so the target-relative point is
        // translated first.
        var point = target.TranslatePoint(at, window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task Tiles_follow_the_list_width()
    {
        // Six plugins give enough tiles to spread across several columns.
        for (var i = 0; i < 6; i++)
            WritePlugin(new PluginManifest { Id = "p" + i, Name = "P" + i });
        var vm = await StartAsync();
        var window = ShowWindow(vm, width: 900);
        var narrow = (vm.ToolColumns, window.FindControl<ListBox>("ToolList")!.GetRealizedContainers().First().Width);

        window.Width = 1600;
        Dispatcher.UIThread.RunJobs();
        var wide = (vm.ToolColumns, window.FindControl<ListBox>("ToolList")!.GetRealizedContainers().First().Width);

        Assert.True(wide.ToolColumns > narrow.ToolColumns, $"{narrow} -> {wide}");
        Assert.NotEqual(narrow.Width, wide.Width);
        // The wide tile width must fall within the range the test fixes, 280 to 576.
        Assert.InRange(wide.Width, 280, 288 * 2);
    }

    [Fact]
    public void Settings_fall_back_to_defaults_and_are_written_back()
    {
        // With no settings file, Load returns the defaults and writes them to disk.
        File.Delete(AppPaths.SettingsPath);
        Assert.Equal(HostSettings.DefaultCatalogUrl, HostSettings.Load().CatalogUrl);
        Assert.Contains(HostSettings.DefaultUpdateUrl, File.ReadAllText(AppPaths.SettingsPath));

        // Malformed JSON also falls back to the defaults, and the file is overwritten with them.
        File.WriteAllText(AppPaths.SettingsPath, "{ broken");
        Assert.Equal(HostSettings.DefaultUpdateUrl, HostSettings.Load().UpdateUrl);
        Assert.Contains(HostSettings.DefaultCatalogUrl, File.ReadAllText(AppPaths.SettingsPath));

        // A blank catalog URL is replaced by the default while the valid update URL is kept, so
        // the fallback applies field by field.
        WriteSettings(" ", "http://127.0.0.1:1/v.json");
        var settings = HostSettings.Load();
        Assert.Equal((HostSettings.DefaultCatalogUrl, "http://127.0.0.1:1/v.json"), (settings.CatalogUrl, settings.UpdateUrl));
    }

    [Fact]
    public void Version_display_and_status_badge_follow_install_and_update_state()
    {
        // One instance is reused across cases; RefreshStatus must run after each change for
        // VersionDisplay and StatusText to follow.
        var tool = new ToolItemViewModel { LocalVersion = "1.0", RemoteVersion = "1.1" };
        // Installed with an update shows local → remote; installed without one shows the local
        // version, and ExternalProcess gets its own badge; not installed shows the remote version.
        var cases = new (bool installed, bool update, PluginKind kind, string version, string status)[]
        {
            (true, true, PluginKind.Embedded, "1.0 → 1.1", "可更新"),
            (true, false, PluginKind.Embedded, "1.0", "已安装"),
            (true, false, PluginKind.ExternalProcess, "1.0", "独立软件"),
            (false, false, PluginKind.Embedded, "1.1", "未安装"),
        };
        foreach (var c in cases)
        {
            (tool.IsInstalled, tool.HasUpdate, tool.Kind) = (c.installed, c.update, c.kind);
            tool.RefreshStatus();
            Assert.Equal((c.version, c.status), (tool.VersionDisplay, tool.StatusText));
        }

        // With no version known, the display is a dash.
        Assert.Equal("-", new ToolItemViewModel().VersionDisplay);
    }

    [Fact]
    public void Manifest_meta_brings_release_notes_only_when_asked()
    {
        var tool = new ToolItemViewModel();
        // Tags are trimmed, compared without case and stripped of blanks, so " A1", "a1 " and ""
        // collapse into one A1, which is joined with B.
        var manifest = new PluginManifest { Description = "d1", ReleaseNotes = " notes ", ApplicableModels = [" A1", "a1 ", "", "B"] };

        // Release notes are taken only when asked for, and they are trimmed when taken.
        tool.ApplyManifestMeta(manifest, includeReleaseNotes: false);
        Assert.Equal(("", "d1", "A1、B"), (tool.ReleaseNotes, tool.Description, tool.ApplicableModelsSummary));

        tool.ApplyManifestMeta(manifest, includeReleaseNotes: true);
        Assert.Equal("notes", tool.ReleaseNotes);

        // preferExisting keeps the values already set, so d2, n2 and the empty model list are
        // ignored.
        tool.ApplyManifestMeta(new PluginManifest { Description = "d2", ReleaseNotes = "n2" }, preferExisting: true, includeReleaseNotes: true);
        Assert.Equal(("notes", "d1", "A1、B"), (tool.ReleaseNotes, tool.Description, tool.ApplicableModelsSummary));

        // Without preferExisting, a manifest with no models clears the tags.
        tool.ApplyManifestMeta(new PluginManifest(), includeReleaseNotes: true);
        Assert.False(tool.HasApplicableModels);
    }
}
