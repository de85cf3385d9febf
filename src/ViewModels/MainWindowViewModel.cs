/*
 * Runs the main window of a plugin host. It keeps a full, sorted list of plugins in _allTools,
 * built by merging folders that _store finds on disk with entries from an online catalog, and
 * shows a search-filtered copy as Tools. InitializeAsync should be called first: it scans local
 * folders, merges the catalog, then starts a launcher update check in the background. Commands
 * install a plugin from the catalog or from a zip package, and open, clear data for or uninstall
 * the chosen plugin. Each long action sets IsBusy, which blocks other actions inside the methods
 * and re-evaluates every command's CanExecute.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PririRel.Host.Services;
using PririRel.PluginAbstractions;

namespace PririRel.Host.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Loaded once in the constructor; the update address is read there, while CatalogUrl reads the
    /// catalog address on every fetch.
    /// </summary>
    private readonly HostSettings _settings;
    private readonly PluginHostServices _pluginHost;
    private readonly PluginLoader _loader;
    /// <summary>
    /// One store instance is also passed to _catalog in the constructor, so scans, installs, data
    /// clearing and uninstalls all go through the same object.
    /// </summary>
    private readonly LocalPluginStore _store = new();
    private readonly PluginCatalogService _catalog;
    private readonly ExternalProcessLauncher _processLauncher = new();
    private readonly PluginWindowLauncher _windowLauncher = new();
    /// <summary>
    /// One client serves the plugin host services, the update service and the catalog service. Its
    /// five-minute timeout is the only limit on a request made without a token.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private readonly SelfUpdateService _selfUpdate;

    /// <summary>
    /// The view binds to this filtered list. ApplySearchFilter replaces the whole collection rather
    /// than editing it, so the view gets a new Tools instance after each filter or reload.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ToolItemViewModel> _tools = new();

    [ObservableProperty]
    private ToolItemViewModel? _selectedTool;

    [ObservableProperty]
    private string _statusMessage = "就绪";

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _welcomeTitle = HostInfo.ProductDisplayName;

    [ObservableProperty]
    private string _hostVersion = HostInfo.Version;

    [ObservableProperty]
    private string _pluginsRoot = AppPaths.PluginsDirectory;

    [ObservableProperty]
    private string? _detailMessage;

    /// <summary>
    /// Set by UpdateToolColumns from the window width; it stays two until that method is first
    /// called.
    /// </summary>
    [ObservableProperty]
    private int _toolColumns = 2;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private bool _hasSelfUpdate;

    [ObservableProperty]
    private string _selfUpdateVersion = "";

    [ObservableProperty]
    private string _selfUpdateInfo = "";

    /// <summary>
    /// Kept apart from HasSelfUpdate so that download or dismiss can hide the banner while the
    /// found update stays recorded.
    /// </summary>
    [ObservableProperty]
    private bool _isSelfUpdateBannerVisible;

    /// <summary>
    /// This is computed and raises no change of its own; the four partial On...Changed handlers
    /// near the end raise it whenever an input or the banner flag changes.
    /// </summary>
    public string SelfUpdateBannerText =>
        HasSelfUpdate ? $"发现更新：{SelfUpdateVersion}（当前 v{HostVersion}）{SelfUpdateInfo}" : "";

    /// <summary>
    /// Set from outside. The file picker needs it, and it is passed as the owner to every dialog.
    /// </summary>
    public Avalonia.Controls.Window? HostWindow { get; set; }

    /// <summary>
    /// A blank setting falls back to the default address; a set address is trimmed, so spaces
    /// around it in the settings file do not reach the request.
    /// </summary>
    private string CatalogUrl =>
        !string.IsNullOrWhiteSpace(_settings.CatalogUrl)
            ? _settings.CatalogUrl.Trim()
            : HostSettings.DefaultCatalogUrl;

    /// <summary>
    /// Holds every plugin, installed and catalog-only. Tools is always derived from it by
    /// ApplySearchFilter, and reselection after an install also looks here.
    /// </summary>
    private List<ToolItemViewModel> _allTools = new();

    public MainWindowViewModel()
    {
        _settings = HostSettings.Load();
        // Plugin services may report status from any thread, so the message is posted to the UI
        // thread before it touches the bound StatusMessage.
        _pluginHost = new PluginHostServices(_http, msg =>
            Dispatcher.UIThread.Post(() => StatusMessage = msg));
        _loader = new PluginLoader(_pluginHost);
        _selfUpdate = new SelfUpdateService(_http, _settings.UpdateUrl);
        _catalog = new PluginCatalogService(_http, _store);
    }

    public async Task InitializeAsync()
    {
        // Local folders are scanned first, so installed plugins show even when the catalog request
        // then fails; that failure only changes the status text.
        ReloadLocal();
        try
        {
            await CheckCatalogAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "目录检查失败: " + ex.Message;
        }

        // Not awaited, so InitializeAsync returns once the catalog step ends. CheckSelfUpdateAsync
        // catches its own exceptions, so the discarded task raises none.
        _ = CheckSelfUpdateAsync();
    }

    /// <summary>
    /// Quiet startup check: it passes false to CheckAsync, where the forced check passes true. It
    /// reports nothing on Failed or on an exception, so only HasUpdate and UpToDate change any
    /// state.
    /// </summary>
    private async Task CheckSelfUpdateAsync()
    {
        try
        {
            var result = await _selfUpdate.CheckAsync(false);
            if (result == SelfUpdateService.CheckResult.HasUpdate)
            {
                SelfUpdateVersion = _selfUpdate.RemoteVersion ?? "";
                SelfUpdateInfo = _selfUpdate.UpdateInfo ?? "";
                HasSelfUpdate = true;
                IsSelfUpdateBannerVisible = true;
                StatusMessage = $"发现启动器新版本 {SelfUpdateVersion}（当前 {HostInfo.Version}）";
            }
            else if (result == SelfUpdateService.CheckResult.UpToDate)
            {
                StatusMessage = "启动器已是最新 (" + HostInfo.Version + ")";
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Hides the banner after starting the download, but HasSelfUpdate stays true, so
    /// SelfUpdateBannerText still describes the update.
    /// </summary>
    [RelayCommand]
    private void DownloadSelfUpdate()
    {
        _selfUpdate.OpenDownload();
        IsSelfUpdateBannerVisible = false;
    }

    [RelayCommand]
    private void DismissSelfUpdate()
    {
        IsSelfUpdateBannerVisible = false;
    }

    /// <summary>
    /// User-triggered check. HasUpdate shows the banner, and every other result gets a dialog.
    /// UpToDate also clears any update remembered from an earlier check.
    /// </summary>
    [RelayCommand]
    private async Task ForceCheckSelfUpdateAsync()
    {
        try
        {
            var result = await _selfUpdate.CheckAsync(true);
            switch (result)
            {
                case SelfUpdateService.CheckResult.HasUpdate:
                    SelfUpdateVersion = _selfUpdate.RemoteVersion ?? "";
                    SelfUpdateInfo = _selfUpdate.UpdateInfo ?? "";
                    HasSelfUpdate = true;
                    IsSelfUpdateBannerVisible = true;
                    StatusMessage = $"发现启动器新版本 {SelfUpdateVersion}（当前 {HostInfo.Version}）";
                    break;
                case SelfUpdateService.CheckResult.UpToDate:
                    HasSelfUpdate = false;
                    IsSelfUpdateBannerVisible = false;
                    StatusMessage = "启动器已是最新 (" + HostInfo.Version + ")";
                    await HostUiDialog.ShowMessageAsync(HostWindow, "当前已是最新版本（" + HostInfo.Version + "）", "提示");
                    break;
                case SelfUpdateService.CheckResult.Failed:
                    await HostUiDialog.ShowMessageAsync(HostWindow, "检查更新失败，请稍后重试或检查网络。", "提示");
                    break;
            }
        }
        catch
        {
            await HostUiDialog.ShowMessageAsync(HostWindow, "检查更新失败。", "提示");
        }
    }

    /// <summary>
    /// Each column takes 280 units of width, rounded down, with at least one column: a width of 850
    /// gives 3, and 200 gives 0, which is raised to 1.
    /// </summary>
    public void UpdateToolColumns(double availableWidth)
    {
        var cols = Math.Max(1, (int)(availableWidth / 280));
        if (ToolColumns != cols)
        {
            ToolColumns = cols;
        }
    }

    public void CloseAllPluginWindows() => _windowLauncher.CloseAll();

    public void ClearSelection()
    {
        SelectedTool = null;
    }

    [RelayCommand]
    private void RefreshLocal()
    {
        ReloadLocal();
        // Counts only installed items in the merged list, so catalog-only entries kept across the
        // reload are not counted.
        StatusMessage = $"已刷新插件文件夹（{_allTools.Count(t => t.IsInstalled)} 个已安装）";
    }

    /// <summary>
    /// CanCheckUpdates disables the command while busy, and the method also returns early on IsBusy
    /// itself.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCheckUpdates))]
    private async Task CheckUpdatesAsync()
    {
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            await CheckCatalogAsync();
            StatusMessage = "已检查在线目录";
            // The catalog merge may change the selected item's versions and notes without changing
            // the selection, so the detail text is rebuilt here.
            DetailMessage = BuildDetail(SelectedTool);
        }
        catch (Exception ex)
        {
            StatusMessage = "检查更新失败: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanCheckUpdates() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanInstallOrUpdate))]
    private async Task InstallOrUpdateAsync()
    {
        if (SelectedTool is null)
        {
            StatusMessage = "请先选择插件";
            return;
        }

        // A plugin known only from its local folder has no RemoteManifest; such plugins can only
        // be installed from a package.
        if (SelectedTool.RemoteManifest is null || string.IsNullOrWhiteSpace(SelectedTool.RemoteManifest.DownloadUrl))
        {
            StatusMessage = "无可用的远程下载地址，可使用「从安装包安装」";
            return;
        }

        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            // Read before the await, so the install uses this manifest even if the selection
            // changes while it runs.
            var remote = SelectedTool.RemoteManifest;
            if (SelectedTool.IsInstalled)
            {
                // Any open window of this plugin is closed before its folder is overwritten.
                _windowLauncher.CloseIfOpen(remote.Id);
            }

            var progress = new Progress<string>(msg => StatusMessage = msg);
            // True only when both versions are present and equal after trimming, ignoring case. A
            // local "1.2.0 " and a remote "1.2.0" count as the same, while an empty local version
            // never does. It only chooses the wording of the messages.
            var sameVersion = SelectedTool.IsInstalled &&
                              !string.IsNullOrWhiteSpace(SelectedTool.LocalVersion) &&
                              string.Equals(SelectedTool.LocalVersion.Trim(), remote.Version?.Trim(),
                                  StringComparison.OrdinalIgnoreCase);
            StatusMessage = sameVersion
                ? "版本相同（" + remote.Version + "），重新下载并覆盖安装…"
                : "正在安装/更新 " + remote.Name + "…";
            // No token is passed, so this cannot be cancelled. Only the HttpClient timeout limits
            // a stalled download.
            await _catalog.InstallAsync(remote, progress);
            // The reload builds new item objects, so the old SelectedTool reference is no longer
            // in the list.
            ReloadLocal();
            // The filtered list is tried first. If the current search hides the plugin, the item
            // from the full list is selected anyway.
            SelectedTool = Tools.FirstOrDefault(t => t.Id == remote.Id) ??
                           _allTools.FirstOrDefault(t => t.Id == remote.Id);
            StatusMessage = sameVersion
                ? "已重新下载并覆盖安装: " + Path.Combine(AppPaths.PluginsDirectory, remote.Id)
                : "已安装到文件夹: " + Path.Combine(AppPaths.PluginsDirectory, remote.Id);
        }
        catch (Exception ex)
        {
            StatusMessage = "安装失败: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Checks only that the download address is non-empty. An address of only spaces enables the
    /// command, and the method's own whitespace check then rejects it with a message.
    /// </summary>
    private bool CanInstallOrUpdate() =>
        SelectedTool?.RemoteManifest?.DownloadUrl is { Length: > 0 } && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanInstallFromPackage))]
    private async Task InstallFromPackageAsync()
    {
        // The file picker comes from the window's storage provider, so nothing can be picked
        // before HostWindow is set.
        if (HostWindow is null)
        {
            StatusMessage = "窗口未就绪";
            return;
        }

        if (IsBusy)
        {
            return;
        }

        var storage = HostWindow.StorageProvider;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "选择插件安装包",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("插件安装包")
                {
                    Patterns = new[] { "*.zip" }
                },
                new FilePickerFileType("所有文件")
                {
                    Patterns = new[] { "*.*" }
                }
            }
        });

        // Cancelling the picker returns an empty list, and the status is left as it was.
        if (files.Count == 0)
        {
            return;
        }

        // A picked item may not map to a file on disk; then no local path comes back and the
        // install stops here.
        var localPath = files[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(localPath))
        {
            StatusMessage = "无法解析所选文件路径";
            return;
        }

        try
        {
            IsBusy = true;
            var progress = new Progress<string>(msg => StatusMessage = msg);
            var result = await _catalog.TryInstallFromPackageAsync(localPath, progress);
            // A failure is shown in both the status bar and a dialog, and the method returns
            // before ReloadLocal, so the list stays as it was.
            if (!result.Success)
            {
                StatusMessage = result.Message;
                await HostUiDialog.ShowMessageAsync(HostWindow, result.Message, "提示");
                return;
            }

            ReloadLocal();
            // The catalog service's own message is shown when it has one; the fixed text is used
            // only when it is blank.
            StatusMessage = string.IsNullOrWhiteSpace(result.Message)
                ? "已从安装包安装完成"
                : result.Message;
        }
        catch (Exception ex)
        {
            StatusMessage = "从安装包安装失败: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanInstallFromPackage() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanOpenSelected))]
    private void OpenSelected()
    {
        if (SelectedTool is null)
        {
            return;
        }

        OpenTool(SelectedTool);
    }

    /// <summary>
    /// Needs an installed selection. OpenTool also checks LocalEntry, which this condition does
    /// not.
    /// </summary>
    private bool CanOpenSelected() => !IsBusy && SelectedTool is { IsInstalled: true };

    [RelayCommand(CanExecute = nameof(CanOpenTool))]
    private void OpenTool(ToolItemViewModel? tool)
    {
        if (tool is null)
        {
            return;
        }

        SelectedTool = tool;
        // Reached when the method is called with an item that fails either check; the status and
        // detail tell the user to install first.
        if (!tool.IsInstalled || tool.LocalEntry is null)
        {
            StatusMessage = "尚未安装，请先从在线目录或安装包安装";
            DetailMessage = "未安装的插件需要先「安装/更新」或「从安装包安装」。";
            return;
        }

        try
        {
            // External-process plugins are started by the process launcher and never go through
            // the loader or a window.
            if (tool.Kind == PluginKind.ExternalProcess)
            {
                _processLauncher.Launch(tool.LocalEntry);
                StatusMessage = "已启动外挂进程: " + tool.Name;
                return;
            }

            // Other kinds are loaded in-process. A load that is not ready is disposed here, since
            // no window will take it.
            var loaded = _loader.Load(tool.LocalEntry);
            if (!loaded.IsReady)
            {
                var err = loaded.LoadError ?? "插件加载失败";
                loaded.Dispose();
                StatusMessage = err;
                DetailMessage = err;
                return;
            }

            // On success the loaded plugin is handed to the window launcher.
            _windowLauncher.Open(loaded);
            StatusMessage = "已打开: " + tool.Name;
        }
        catch (Exception ex)
        {
            StatusMessage = "打开失败: " + ex.Message;
            DetailMessage = ex.Message;
        }
    }

    private bool CanOpenTool(ToolItemViewModel? tool) =>
        !IsBusy && tool is { IsInstalled: true };

    [RelayCommand(CanExecute = nameof(CanClearPluginData))]
    private async Task ClearPluginDataAsync(ToolItemViewModel? tool)
    {
        if (tool is null || !tool.IsInstalled || IsBusy)
        {
            return;
        }

        // The tool is selected first, so the detail pane refers to it while the confirmation is
        // open.
        SelectedTool = tool;
        var dataPath = AppPaths.PluginDataDirectory(tool.Id);
        // Nothing is deleted unless the user confirms; the message shows the exact data directory
        // from AppPaths.
        var confirm = await HostUiDialog.ConfirmAsync(
            HostWindow,
            $"确定清除插件「{tool.Name}」的本地数据吗？\n\n将删除：\n{dataPath}\n\n此操作不可恢复。",
            "清除数据", "清除", "取消", true);
        if (!confirm)
        {
            return;
        }

        try
        {
            IsBusy = true;
            // The plugin's window is closed before its data directory is cleared.
            _windowLauncher.CloseIfOpen(tool.Id);
            _store.ClearData(tool.Id);
            StatusMessage = "已清除数据: " + tool.Name;
            // No reload is done, since the installed plugin is unchanged; only the detail text is
            // refreshed.
            DetailMessage = BuildDetail(SelectedTool);
        }
        catch (Exception ex)
        {
            StatusMessage = "清除数据失败: " + ex.Message;
            await HostUiDialog.ShowMessageAsync(HostWindow, "清除数据失败：" + ex.Message, "提示");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanClearPluginData(ToolItemViewModel? tool) =>
        !IsBusy && tool is { IsInstalled: true };

    [RelayCommand(CanExecute = nameof(CanUninstallPlugin))]
    private async Task UninstallPluginAsync(ToolItemViewModel? tool)
    {
        if (tool is null || !tool.IsInstalled || IsBusy)
        {
            return;
        }

        SelectedTool = tool;
        // Used only in the confirmation text: the folder from the scan when known, otherwise the
        // store's directory for the id. _store.Uninstall receives just the id.
        var installDir = string.IsNullOrWhiteSpace(tool.FolderPath)
            ? _store.GetInstallDirectory(tool.Id)
            : tool.FolderPath;
        var confirm = await HostUiDialog.ConfirmAsync(
            HostWindow,
            $"确定卸载插件「{tool.Name}」吗？\n\n将删除安装目录：\n{installDir}\n\n不会删除插件数据目录（如需清理请使用「清除数据」）。",
            "卸载插件", "卸载", "取消", true);
        if (!confirm)
        {
            return;
        }

        try
        {
            IsBusy = true;
            _windowLauncher.CloseIfOpen(tool.Id);
            _store.Uninstall(tool.Id);
            // After the reload, a plugin that is also in the catalog stays listed as not
            // installed, because ReloadLocal carries over remote manifests from the previous list.
            ReloadLocal();
            StatusMessage = "已卸载: " + tool.Name;
        }
        catch (Exception ex)
        {
            StatusMessage = "卸载失败: " + ex.Message;
            await HostUiDialog.ShowMessageAsync(HostWindow, "卸载失败：" + ex.Message + "\n\n若插件正在运行，请先关闭后再试。", "提示");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanUninstallPlugin(ToolItemViewModel? tool) =>
        !IsBusy && tool is { IsInstalled: true };

    [RelayCommand]
    private void ClearSearch()
    {
        if (string.IsNullOrEmpty(SearchText))
        {
            return;
        }

        // Setting SearchText runs OnSearchTextChanged, which filters back to the full list.
        SearchText = "";
        StatusMessage = $"共 {_allTools.Count} 个插件";
    }

    /// <summary>
    /// IsSelected is set across the full list, not just Tools, so items hidden by the search are
    /// unmarked too. Each command whose CanExecute reads the selection is then re-evaluated.
    /// </summary>
    partial void OnSelectedToolChanged(ToolItemViewModel? value)
    {
        foreach (var item in _allTools)
        {
            item.IsSelected = ReferenceEquals(item, value);
        }

        DetailMessage = BuildDetail(value);
        InstallOrUpdateCommand.NotifyCanExecuteChanged();
        OpenSelectedCommand.NotifyCanExecuteChanged();
        OpenToolCommand.NotifyCanExecuteChanged();
        ClearPluginDataCommand.NotifyCanExecuteChanged();
        UninstallPluginCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Every command with an IsBusy condition is re-evaluated; RefreshLocal has none and is left
    /// out.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        InstallOrUpdateCommand.NotifyCanExecuteChanged();
        InstallFromPackageCommand.NotifyCanExecuteChanged();
        CheckUpdatesCommand.NotifyCanExecuteChanged();
        OpenSelectedCommand.NotifyCanExecuteChanged();
        OpenToolCommand.NotifyCanExecuteChanged();
        ClearPluginDataCommand.NotifyCanExecuteChanged();
        UninstallPluginCommand.NotifyCanExecuteChanged();
    }

    partial void OnSearchTextChanged(string value)
    {
        // Passing null keeps the current selection if it still matches. A selection that is
        // filtered out is cleared and is not restored when the search is widened again.
        ApplySearchFilter(null);
    }

    partial void OnHasSelfUpdateChanged(bool value) => OnPropertyChanged(nameof(SelfUpdateBannerText));
    partial void OnSelfUpdateVersionChanged(string value) => OnPropertyChanged(nameof(SelfUpdateBannerText));
    partial void OnSelfUpdateInfoChanged(string value) => OnPropertyChanged(nameof(SelfUpdateBannerText));
    partial void OnIsSelfUpdateBannerVisibleChanged(bool value) => OnPropertyChanged(nameof(SelfUpdateBannerText));

    private void ReloadLocal()
    {
        // The id is kept rather than the item, because every item is rebuilt below.
        var selectedId = SelectedTool?.Id;
        // Catalog data is taken from the current list, so a local rescan keeps known remote
        // versions without another network fetch.
        var remoteById = _allTools
            .Where(t => t.RemoteManifest is not null)
            .ToDictionary(t => t.Id, t => t.RemoteManifest!, StringComparer.OrdinalIgnoreCase);

        var locals = _store.Scan();
        var items = new List<ToolItemViewModel>();

        foreach (var entry in locals)
        {
            var item = new ToolItemViewModel
            {
                Id = entry.Manifest.Id,
                Name = entry.Manifest.Name,
                Description = entry.Manifest.Description,
                LocalVersion = entry.Manifest.Version,
                Kind = entry.Manifest.Kind,
                IsInstalled = true,
                LocalEntry = entry,
                FolderPath = entry.Directory
            };
            // Local metadata is applied first, without release notes. When the catalog knows the
            // plugin, its metadata is applied over it with notes.
            item.ApplyManifestMeta(entry.Manifest, includeReleaseNotes: false);

            if (remoteById.TryGetValue(item.Id, out var remote))
            {
                item.RemoteManifest = remote;
                item.RemoteVersion = remote.Version;
                // HasUpdate comes from the version comparison alone because every item in this
                // loop is installed.
                item.HasUpdate = PluginCatalogService.IsNewer(remote.Version, item.LocalVersion);
                item.ApplyManifestMeta(remote, includeReleaseNotes: true);
            }

            item.RefreshStatus();
            item.LoadIconFromFolder();
            items.Add(item);
        }

        // 远程目录中有，但未安装
        foreach (var remote in remoteById)
        {
            // Catalog entries with no installed item are added as not installed, so they survive a
            // rescan.
            var present = items.Any(i =>
                string.Equals(i.Id, remote.Key, StringComparison.OrdinalIgnoreCase));
            if (present)
            {
                continue;
            }

            var manifest = remote.Value;
            var item = new ToolItemViewModel
            {
                Id = manifest.Id,
                Name = manifest.Name,
                Description = manifest.Description,
                RemoteVersion = manifest.Version,
                Kind = manifest.Kind,
                IsInstalled = false,
                HasUpdate = false,
                RemoteManifest = manifest
            };
            item.ApplyManifestMeta(manifest, includeReleaseNotes: false);
            item.RefreshStatus();
            items.Add(item);
        }

        // The list is sorted by name ignoring case, then filtered, and the saved id is reselected.
        _allTools = items.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
        PluginsRoot = AppPaths.PluginsDirectory;
        ApplySearchFilter(selectedId);
    }

    private async Task CheckCatalogAsync()
    {
        // Exceptions from the fetch reach the callers, which turn them into status text.
        var catalog = await _catalog.FetchCatalogAsync(CatalogUrl);
        // Entries with blank ids are dropped. When ids differ only in case the first entry wins:
        // "Foo" followed by "foo" keeps the manifest of "Foo".
        var remoteById = catalog.Plugins
            .Where(p => !string.IsNullOrWhiteSpace(p.Id))
            .GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Matched ids are removed from the dictionary, so what is left afterwards is only catalog
        // plugins not yet in the list. Items the new catalog lacks are not touched and keep their
        // earlier remote data.
        foreach (var item in _allTools.ToList())
        {
            if (remoteById.TryGetValue(item.Id, out var remote))
            {
                item.RemoteManifest = remote;
                item.RemoteVersion = remote.Version;
                // Catalog-only items never count as having an update.
                item.HasUpdate = item.IsInstalled &&
                                 PluginCatalogService.IsNewer(remote.Version, item.LocalVersion);
                // The catalog name is used only when the item has none.
                if (string.IsNullOrWhiteSpace(item.Name))
                {
                    item.Name = remote.Name;
                }

                item.ApplyManifestMeta(remote, includeReleaseNotes: item.IsInstalled);
                item.RefreshStatus();
                remoteById.Remove(item.Id);
            }
        }

        foreach (var remote in remoteById.Values)
        {
            var item = new ToolItemViewModel
            {
                Id = remote.Id,
                Name = remote.Name,
                Description = remote.Description,
                RemoteVersion = remote.Version,
                Kind = remote.Kind,
                IsInstalled = false,
                RemoteManifest = remote
            };
            item.ApplyManifestMeta(remote, includeReleaseNotes: false);
            item.RefreshStatus();
            _allTools.Add(item);
        }

        // Appended items are sorted into place, and the current selection is restored by id.
        _allTools = _allTools.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
        ApplySearchFilter(SelectedTool?.Id);
    }

    private void ApplySearchFilter(string? preferSelectId = null)
    {
        // An explicit id wins over the current selection. After a reload, SelectedTool still
        // points at a replaced item, so the caller passes the saved id.
        var previousId = preferSelectId ?? SelectedTool?.Id;
        var query = SearchText.Trim();
        IEnumerable<ToolItemViewModel> filtered = _allTools;
        if (!string.IsNullOrEmpty(query))
        {
            filtered = _allTools.Where(t => MatchesSearch(t, query));
        }

        Tools = new ObservableCollection<ToolItemViewModel>(filtered);

        // If no visible item has the id, the selection becomes null.
        SelectedTool = Tools.FirstOrDefault(t =>
            previousId is not null &&
            string.Equals(t.Id, previousId, StringComparison.OrdinalIgnoreCase));
        // Needed even when the selection stays the same object: the property setter then raises no
        // change, so OnSelectedToolChanged would not refresh the text.
        DetailMessage = BuildDetail(SelectedTool);
    }

    /// <summary>
    /// Plain substring tests, ignoring case, on name, description, id and tags come first. Then all
    /// whitespace is stripped from both sides and name, description and tags are compared again, so
    /// "datasync" finds "Data Sync". The id is used only in the plain pass.
    /// </summary>
    private static bool MatchesSearch(ToolItemViewModel tool, string query)
    {
        if (ContainsIgnoreCase(tool.Name, query))
        {
            return true;
        }

        if (ContainsIgnoreCase(tool.Description, query))
        {
            return true;
        }

        if (ContainsIgnoreCase(tool.Id, query))
        {
            return true;
        }

        foreach (var tag in tool.ApplicableModelTags)
        {
            if (ContainsIgnoreCase(tag, query))
            {
                return true;
            }
        }

        // A query made only of whitespace compacts to nothing and matches every tool.
        var compactQuery = Compact(query);
        if (compactQuery.Length == 0)
        {
            return true;
        }

        if (Compact(tool.Name).Contains(compactQuery, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (Compact(tool.Description).Contains(compactQuery, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        foreach (var tag in tool.ApplicableModelTags)
        {
            if (Compact(tag).Contains(compactQuery, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Null or empty text never matches.
    /// </summary>
    private static bool ContainsIgnoreCase(string? text, string query) =>
        !string.IsNullOrEmpty(text) &&
        text.Contains(query, StringComparison.OrdinalIgnoreCase);

    private static string Compact(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        // Removes every whitespace character, inside the text as well as at its ends.
        return new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
    }

    /// <summary>
    /// Lines are built in display order, then null or blank entries are dropped before joining with
    /// the platform newline, so a missing description leaves no gap.
    /// </summary>
    private static string BuildDetail(ToolItemViewModel? tool)
    {
        if (tool is null)
        {
            return "选择一个插件，双击或点「打开」运行。点击空白处可取消选择。";
        }

        var lines = new List<string?>
        {
            tool.Name,
            string.IsNullOrWhiteSpace(tool.Description) ? null : tool.Description,
            "适用型号: " + tool.ApplicableModelsSummary,
            "状态: " + tool.StatusText,
            "版本: " + tool.VersionDisplay,
            "类型: " + (tool.Kind == PluginKind.ExternalProcess ? "外挂进程" : "插件文件夹")
        };

        if (!string.IsNullOrWhiteSpace(tool.ReleaseNotes))
        {
            lines.Add(null);
            lines.Add("版本更新:");
            lines.Add(tool.ReleaseNotes);
        }

        // An installed plugin shows its folder; a catalog-only plugin shows a not-installed note
        // instead.
        if (!string.IsNullOrWhiteSpace(tool.FolderPath))
        {
            lines.Add("路径: " + tool.FolderPath);
        }
        else if (!tool.IsInstalled)
        {
            lines.Add("尚未安装到本地 plugins 目录。");
        }

        return string.Join(Environment.NewLine, lines.Where(l => !string.IsNullOrWhiteSpace(l)));
    }
}
