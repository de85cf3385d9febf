/*
 * Turns an installed plugin entry into a LoadedPlugin. A manifest-only entry gets no code. An
 * embedded entry has its entry assembly loaded into a new PluginLoadContext, and its entry type is
 * created and initialized with the host. Failures come back as a LoadedPlugin that carries an
 * error message rather than as an exception, and a context created before the failure is unloaded.
 */
using System.Reflection;
using PririRel.PluginAbstractions;

namespace PririRel.Host.Services;

public sealed class PluginLoader(IPluginHost host)
{
    public LoadedPlugin Load(LocalPluginEntry entry)
    {
        var manifest = entry.Manifest;
        if (manifest.Kind == PluginKind.ManifestOnly)
            return new LoadedPlugin(entry, null, null, null);

        PluginLoadContext? context = null;
        try
        {
            if (string.IsNullOrWhiteSpace(manifest.EntryAssembly) || string.IsNullOrWhiteSpace(manifest.EntryType))
                return new LoadedPlugin(entry, null, null, "Embedded 插件缺少 entryAssembly / entryType");

            var assemblyPath = Path.GetFullPath(Path.Combine(entry.Directory, manifest.EntryAssembly));
            // An entryAssembly given without an extension, such as "MyTool", is retried as
            // "MyTool.dll".
            if (!File.Exists(assemblyPath) && !assemblyPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                var dll = assemblyPath + ".dll";
                if (File.Exists(dll))
                    assemblyPath = dll;
            }

            if (!File.Exists(assemblyPath))
                return new LoadedPlugin(entry, null, null, $"找不到入口程序集: {manifest.EntryAssembly}");

            context = new PluginLoadContext(assemblyPath);
            var assembly = context.LoadFromAssemblyPath(assemblyPath);
            // The exact lookup runs first. Otherwise all types are scanned for a matching full or
            // simple name, so "MainPlugin" also finds "Tools.MainPlugin". GetTypes can throw
            // ReflectionTypeLoadException, which is caught below.
            var type = assembly.GetType(manifest.EntryType, throwOnError: false)
                       ?? assembly.GetTypes().FirstOrDefault(t =>
                           t.FullName == manifest.EntryType || t.Name == manifest.EntryType);

            if (type is null)
                return Fail(entry, context, $"找不到入口类型: {manifest.EntryType}");

            if (!typeof(IToolPlugin).IsAssignableFrom(type))
                return Fail(entry, context, $"类型未实现 IToolPlugin: {manifest.EntryType}");

            // Activator needs a public parameterless constructor and throws without one; the
            // general catch reports that.
            var instance = Activator.CreateInstance(type) as IToolPlugin;
            if (instance is null)
                return Fail(entry, context, $"无法创建插件实例: {manifest.EntryType}");

            // Initialize runs inside the try, so a plugin that throws here is reported and its
            // context unloaded.
            instance.Initialize(host);
            return new LoadedPlugin(entry, instance, context, null);
        }
        catch (ReflectionTypeLoadException ex)
        {
            // LoaderExceptions can contain nulls, so only non-null messages are joined.
            var details = string.Join("; ", ex.LoaderExceptions.Select(e => e?.Message).Where(m => m != null));
            return Fail(entry, context, $"加载失败: {ex.Message} {details}");
        }
        catch (Exception ex)
        {
            return Fail(entry, context, $"加载失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Unloading is best effort, and its errors are swallowed so the caller sees the original error
    /// message.
    /// </summary>
    private static LoadedPlugin Fail(LocalPluginEntry entry, PluginLoadContext? context, string error)
    {
        try
        {
            context?.Unload();
        }
        catch
        {
        }

        return new LoadedPlugin(entry, null, null, error);
    }
}
