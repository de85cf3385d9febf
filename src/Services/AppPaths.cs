/*
 * Resolves one root folder once, on first use, and derives every host path from it: plugins, data,
 * per-plugin data, the settings file and the update stamp. The root is the running executable's
 * folder when it can be found, else the app base directory. Call EnsureDirectories before writing,
 * since it creates the root, plugins and data folders.
 */
namespace PririRel.Host.Services;

public static class AppPaths
{
    private static readonly string _root = ResolveRoot();

    public static string Root => _root;

    public static string PluginsDirectory => Path.Combine(Root, "plugins");
    public static string DataDirectory => Path.Combine(Root, "data");
    public static string SettingsPath => Path.Combine(Root, "settings.json");
    public static string UpdateStampPath => Path.Combine(Root, ".update-stamp");

    public static string PluginDataDirectory(string pluginId) => Path.Combine(DataDirectory, pluginId);

    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(PluginsDirectory);
        Directory.CreateDirectory(DataDirectory);
    }

    /// <summary>
    /// Host 部署在 us 根目录：优先使用 exe 所在目录，避免非便携构建里的 AppContext.BaseDirectory
    /// 指向 bin\Debug 而不是 us 根（导致更新时 cmd 已退出、libs/plugins 无法覆盖）。
    /// </summary>
    private static string ResolveRoot()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(exe) && File.Exists(exe))
            {
                var dir = Path.GetDirectoryName(exe);
                if (!string.IsNullOrWhiteSpace(dir))
                    return Path.GetFullPath(dir);
            }
        }
        catch
        {
        }

        // Reached when ProcessPath is null or blank, names a missing file, or any step above
        // throws.
        return Path.GetFullPath(AppContext.BaseDirectory);
    }
}
