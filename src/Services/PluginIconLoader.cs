/*
 * Finds a plugin's icon by trying the manifest's icon path first and then a fixed list of default
 * names in the plugin folder. It returns the first file that exists and decodes as an Avalonia
 * Bitmap, or null if none does.
 */
using Avalonia.Media.Imaging;

namespace PririRel.Host.Services;

/// <summary>从插件包根目录或 manifest 指定路径加载应用图标（.ico / .png / .bmp / .gif）。</summary>
public static class PluginIconLoader
{
    private static readonly string[] DefaultNames =
    [
        "icon.png",
        "icon.ico",
        "app-icon.png",
        "app-icon.ico",
    ];

    public static Bitmap? TryLoad(string pluginDirectory, string? iconFromManifest)
    {
        if (string.IsNullOrWhiteSpace(pluginDirectory) || !Directory.Exists(pluginDirectory))
            return null;

        foreach (var candidate in EnumerateCandidates(pluginDirectory, iconFromManifest))
        {
            try
            {
                if (!File.Exists(candidate))
                    continue;
                using var stream = File.OpenRead(candidate);
                // A candidate that fails to open or decode is skipped in favour of the next one.
                return new Bitmap(stream);
            }
            catch
            {
                // 继续尝试下一候选文件
            }
        }

        return null;
    }

    private static IEnumerable<string> EnumerateCandidates(string pluginDirectory, string? iconFromManifest)
    {
        if (!string.IsNullOrWhiteSpace(iconFromManifest))
        {
            // Forward slashes become the OS separator and leading separators are trimmed, so
            // Path.Combine keeps the plugin folder instead of treating the value as rooted.
            var manifestPath = iconFromManifest
                .Replace('/', Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar);
            yield return Path.GetFullPath(Path.Combine(pluginDirectory, manifestPath));
        }

        foreach (var name in DefaultNames)
            yield return Path.Combine(pluginDirectory, name);
    }
}
