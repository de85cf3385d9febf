/*
 * Holds the catalog and update URLs, read from and written to settings.json under the app root as
 * indented JSON. Load returns the stored settings with blank URLs replaced by the defaults; a
 * missing or unreadable file yields defaults instead, which it tries to write back, ignoring any
 * write error.
 */
using System.Text.Json;

namespace PririRel.Host.Services;

public sealed class HostSettings
{
    public const string DefaultCatalogUrl = "https://updates.example/app/pririrel/catalog.json";
    public const string DefaultUpdateUrl = "https://updates.example/app/pririrel/version.json";

    public string CatalogUrl { get; set; } = DefaultCatalogUrl;
    public string UpdateUrl { get; set; } = DefaultUpdateUrl;

    public static HostSettings Load()
    {
        AppPaths.EnsureDirectories();
        try
        {
            if (File.Exists(AppPaths.SettingsPath))
            {
                var json = File.ReadAllText(AppPaths.SettingsPath);
                // A file holding the JSON literal null deserializes to null and falls through to
                // the defaults.
                var s = JsonSerializer.Deserialize<HostSettings>(json);
                if (s is not null)
                {
                    if (string.IsNullOrWhiteSpace(s.CatalogUrl))
                        s.CatalogUrl = DefaultCatalogUrl;
                    if (string.IsNullOrWhiteSpace(s.UpdateUrl))
                        s.UpdateUrl = DefaultUpdateUrl;
                    return s;
                }
            }
        }
        catch
        {
        }

        var defaults = new HostSettings();
        try
        {
            defaults.Save();
        }
        catch
        {
        }

        return defaults;
    }

    public void Save()
    {
        AppPaths.EnsureDirectories();
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(AppPaths.SettingsPath, json);
    }
}
