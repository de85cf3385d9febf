/*
 * Holds plugin metadata as read from plugin.json or from one catalog entry, and CatalogDocument
 * wraps the catalog's list of entries.
 */
namespace PririRel.PluginAbstractions;

/// <summary>plugin.json 的内容，也是 catalog.json 中的一项。</summary>
public sealed class PluginManifest
{
    /// <summary>
    /// These strings default to empty, so a manifest that lacks them still reads without nulls;
    /// LocalPluginStore.Scan fills a blank Id from the folder name.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// A manifest with no kind reads as Embedded, the enum's first value.
    /// </summary>
    public PluginKind Kind { get; set; }
    public string? EntryAssembly { get; set; }
    public string? EntryType { get; set; }
    public string? Executable { get; set; }
    public string? Arguments { get; set; }
    public string? Icon { get; set; }
    public string? DownloadUrl { get; set; }
    public string? Sha256 { get; set; }
    public string? ReleaseNotes { get; set; }
    public string[]? ApplicableModels { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
}

/// <summary>catalog.json：{"plugins": [...]}</summary>
public sealed class CatalogDocument
{
    public List<PluginManifest> Plugins { get; set; } = [];
}
