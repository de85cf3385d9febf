/*
 * Treats each subfolder of the plugins directory that has a readable plugin.json as an installed
 * plugin and pairs the manifest with its folder. Scan reads the disk again on every call.
 * Uninstall matches the id case-insensitively against scanned manifests, so a plugin whose folder
 * name differs from its id is still found. ClearData deletes only the plugin's data folder.
 */
using PririRel.PluginAbstractions;

namespace PririRel.Host.Services;

public sealed record LocalPluginEntry(PluginManifest Manifest, string Directory);

/// <summary>plugins/ 下每个含 plugin.json 的文件夹是一个已安装插件。</summary>
public sealed class LocalPluginStore
{
    public List<LocalPluginEntry> Scan()
    {
        AppPaths.EnsureDirectories();
        var entries = new List<LocalPluginEntry>();
        foreach (var dir in Directory.EnumerateDirectories(AppPaths.PluginsDirectory))
        {
            var manifest = ManifestSerializer.ReadManifest(Path.Combine(dir, "plugin.json"));
            // Folders with a missing or unreadable manifest are skipped without being reported.
            if (manifest is null)
                continue;
            // A manifest without an id is known by its folder, so no id is blank.
            if (string.IsNullOrWhiteSpace(manifest.Id))
                manifest.Id = Path.GetFileName(dir);
            entries.Add(new LocalPluginEntry(manifest, dir));
        }

        return entries;
    }

    public string GetInstallDirectory(string pluginId) => Path.Combine(AppPaths.PluginsDirectory, pluginId);

    public void ClearData(string pluginId)
    {
        var dir = AppPaths.PluginDataDirectory(pluginId);
        if (Directory.Exists(dir))
            Directory.Delete(dir, recursive: true);
    }

    public void Uninstall(string pluginId)
    {
        // Falls back to plugins/<id> when no scanned manifest matches, for example when a folder's
        // plugin.json no longer reads.
        var dir = Scan().FirstOrDefault(e => string.Equals(e.Manifest.Id, pluginId, StringComparison.OrdinalIgnoreCase))
                      ?.Directory
                  ?? GetInstallDirectory(pluginId);
        if (Directory.Exists(dir))
            Directory.Delete(dir, recursive: true);
    }
}
