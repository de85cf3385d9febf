/*
 * Reads and writes plugin manifests and catalogs as camel-case JSON, with enums stored by name and
 * property names matched case-insensitively on read. A catalog read returns null on malformed
 * text, and a manifest read returns null on a missing, malformed or unreadable file; writes let
 * their errors through.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PririRel.PluginAbstractions;

public static class ManifestSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Returns null when the text is not a catalog.</summary>
    public static CatalogDocument? ReadCatalog(string json)
    {
        try
        {
            var doc = JsonSerializer.Deserialize<CatalogDocument>(json, Options);
            // The list initializer turns {} into an empty catalog, so only a JSON null or an
            // explicit null plugins value is rejected here.
            return doc?.Plugins is null ? null : doc;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Returns null when the file is missing or unreadable.</summary>
    public static PluginManifest? ReadManifest(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<PluginManifest>(File.ReadAllText(path), Options)
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static void WriteManifest(string path, PluginManifest manifest)
        => File.WriteAllText(path, JsonSerializer.Serialize(manifest, Options));
}
