/*
 * Gives each plugin its own collectible assembly load context so that it can later be unloaded.
 * Shared host assemblies are left to the default context, Windows runtime builds under the
 * plugin's runtimes/win folder are probed next, and the remaining managed and native dependencies
 * are resolved through AssemblyDependencyResolver from the plugin's main assembly.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace PririRel.Host.Services;

public sealed class PluginLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;
    private readonly string _pluginDirectory;

    public PluginLoadContext(string pluginMainAssemblyPath)
        : base(isCollectible: true)
    {
        _resolver = new AssemblyDependencyResolver(pluginMainAssemblyPath);
        _pluginDirectory = Path.GetDirectoryName(pluginMainAssemblyPath) ?? AppContext.BaseDirectory;
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        switch (assemblyName.Name)
        {
            // Returning null lets the default context supply these, so plugin and host see the
            // same IToolPlugin and Avalonia types. A private copy would make type checks and casts
            // across the boundary fail.
            case "PririRel.PluginAbstractions":
            case "Avalonia":
            case "Avalonia.Base":
            case "Avalonia.Controls":
            case "Avalonia.Markup":
            case "Avalonia.Desktop":
            case "Avalonia.Themes.Fluent":
            case "CommunityToolkit.Mvvm":
                return null;
        }

        if (OperatingSystem.IsWindows())
        {
            var windowsRuntimePath = ProbeWindowsRuntimeAssembly(assemblyName.Name);
            if (windowsRuntimePath is not null)
                return LoadFromAssemblyPath(windowsRuntimePath);
        }

        var path = _resolver.ResolveAssemblyToPath(assemblyName);
        return path is null ? null : LoadFromAssemblyPath(path);
    }

    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
        var path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        // Returning IntPtr.Zero falls back to the runtime's default native library probing.
        return path is null ? IntPtr.Zero : LoadUnmanagedDllFromPath(path);
    }

    private string? ProbeWindowsRuntimeAssembly(string? assemblyName)
    {
        if (string.IsNullOrEmpty(assemblyName))
            return null;

        var fileName = assemblyName + ".dll";
        // The newest target framework is checked first, so net8.0 wins over net6.0 when both
        // exist.
        foreach (var tfm in new[] { "net8.0", "net7.0", "net6.0" })
        {
            var candidate = Path.Combine(_pluginDirectory, "runtimes", "win", "lib", tfm, fileName);
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }
}
