/*
 * Bindable row for one tool, combining a locally installed plugin entry and a remote manifest.
 * Generated observable properties feed computed display strings for version, folder label,
 * applicable models and status. Those strings are plain getters, so RefreshStatus and
 * SetApplicableModelTags raise their change notifications by hand; call RefreshStatus after
 * changing IsInstalled, HasUpdate, the versions or FolderPath. ApplyManifestMeta merges manifest
 * metadata, and LoadIconFromFolder reloads the icon from the installed plugin folder.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using PririRel.Host.Services;
using PririRel.PluginAbstractions;

namespace PririRel.Host.ViewModels;

public partial class ToolItemViewModel : ObservableObject
{
    [ObservableProperty] private string _id = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private string _localVersion = "";
    [ObservableProperty] private string _remoteVersion = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _releaseNotes = "";
    [ObservableProperty] private bool _isInstalled;
    [ObservableProperty] private bool _hasUpdate;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private PluginKind _kind;
    [ObservableProperty] private string _folderPath = "";

    /// <summary>
    /// Setting Icon also notifies HasIcon, so bound visibility follows it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasIcon))]
    private Bitmap? _icon;

    /// <summary>使用该工具的机器人模型，来自插件 manifest.applicableModels。</summary>
    public ObservableCollection<string> ApplicableModelTags { get; } = new();

    public LocalPluginEntry? LocalEntry { get; set; }
    public PluginManifest? RemoteManifest { get; set; }

    public bool HasIcon => Icon != null;
    /// <summary>
    /// Not generated; it only notifies through SetApplicableModelTags.
    /// </summary>
    public bool HasApplicableModels => ApplicableModelTags.Count > 0;

    public string VersionDisplay
    {
        get
        {
            // Example: installed 1.2.0 with remote 1.3.0 shows "1.2.0 → 1.3.0"; not installed with
            // remote 1.3.0 shows "1.3.0"; neither version gives "-".
            if (IsInstalled && HasUpdate) return $"{LocalVersion} → {RemoteVersion}";
            if (IsInstalled) return LocalVersion;
            if (!string.IsNullOrEmpty(RemoteVersion)) return RemoteVersion;
            return "-";
        }
    }

    public string FolderLabel
    {
        get
        {
            if (!IsInstalled) return "(未安装)";
            if (!string.IsNullOrEmpty(FolderPath))
                return Path.GetFileName(FolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            return Id;
        }
    }

    /// <summary>工具列表「适用机器人型号」列。</summary>
    public string ApplicableModelsSummary
    {
        get
        {
            if (!HasApplicableModels) return "—";
            return string.Join("、", ApplicableModelTags);
        }
    }

    /// <summary>
    /// With preferExisting, each field keeps its current value unless it is empty, and blank
    /// manifest values never overwrite anything. Without it, the model tags are always replaced,
    /// even by an empty list, while notes and description still change only when the manifest has
    /// text. Release notes are copied only with includeReleaseNotes.
    /// </summary>
    public void ApplyManifestMeta(PluginManifest manifest, bool preferExisting = false, bool includeReleaseNotes = false)
    {
        if (!preferExisting || ApplicableModelTags.Count == 0)
        {
            var tags = NormalizeModels(manifest.ApplicableModels);
            if (tags.Count > 0 || !preferExisting)
                SetApplicableModelTags(tags);
        }

        if (includeReleaseNotes && (!preferExisting || string.IsNullOrWhiteSpace(ReleaseNotes)))
        {
            if (!string.IsNullOrWhiteSpace(manifest.ReleaseNotes))
                ReleaseNotes = manifest.ReleaseNotes.Trim();
        }

        if (!preferExisting || string.IsNullOrWhiteSpace(Description))
        {
            if (!string.IsNullOrWhiteSpace(manifest.Description))
                Description = manifest.Description;
        }
    }

    public void LoadIconFromFolder()
    {
        // The old bitmap is disposed before being cleared, so its resources are released even when
        // no new icon loads.
        Icon?.Dispose();
        Icon = null;
        if (!IsInstalled || LocalEntry == null) return;
        // Icon stays null when not installed or without a local entry; otherwise it is whatever
        // the loader returns for the manifest's icon path.
        Icon = PluginIconLoader.TryLoad(LocalEntry.Directory, LocalEntry.Manifest.Icon);
    }

    public void RefreshStatus()
    {
        // The order sets priority: not installed first, then an available update, then
        // external-process kind, so an installed external tool with an update shows 可更新.
        if (!IsInstalled)
            StatusText = "未安装";
        else if (HasUpdate)
            StatusText = "可更新";
        else if (Kind == PluginKind.ExternalProcess)
            StatusText = "独立软件";
        else
            StatusText = "已安装";

        OnPropertyChanged(nameof(VersionDisplay));
        OnPropertyChanged(nameof(FolderLabel));
    }

    private void SetApplicableModelTags(IReadOnlyList<string> models)
    {
        ApplicableModelTags.Clear();
        foreach (var m in models)
            ApplicableModelTags.Add(m);

        OnPropertyChanged(nameof(HasApplicableModels));
        OnPropertyChanged(nameof(ApplicableModelsSummary));
    }

    private static List<string> NormalizeModels(string[]? models)
    {
        // Example: [" A ", "a", "", "B"] yields ["A", "B"]: blanks are dropped, the rest trimmed,
        // and duplicates removed case-insensitively, keeping the first.
        if (models == null || models.Length == 0) return [];
        return models
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Select(m => m.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
