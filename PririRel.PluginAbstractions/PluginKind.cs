/*
 * Names the three plugin kinds a manifest can declare; JSON stores them by name.
 */
namespace PririRel.PluginAbstractions;

public enum PluginKind
{
    Embedded,
    ExternalProcess,
    ManifestOnly,
}
