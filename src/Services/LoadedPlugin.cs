/*
 * Wraps one attempt to load a plugin: the manifest, the plugin instance if one was created, its
 * load context and any error text. It counts as ready only with an instance and no error. Dispose
 * disposes the instance if it is disposable, then unloads the context, and clears both, so a
 * second call does nothing.
 */
using Avalonia.Controls;
using PririRel.PluginAbstractions;

namespace PririRel.Host.Services;

/// <summary>一个已加载（或加载失败）的插件；Dispose 释放插件并卸载它的 PluginLoadContext。</summary>
public sealed class LoadedPlugin(LocalPluginEntry entry, IToolPlugin? plugin, PluginLoadContext? context, string? loadError)
    : IDisposable
{
    private PluginLoadContext? _context = context;

    public PluginManifest Manifest => entry.Manifest;
    public IToolPlugin? Plugin { get; private set; } = plugin;
    public string? LoadError => loadError;
    public bool IsReady => Plugin is not null && LoadError is null;

    public Control? CreateView() => Plugin?.CreateView();

    public void Dispose()
    {
        (Plugin as IDisposable)?.Dispose();
        Plugin = null;
        _context?.Unload();
        _context = null;
    }
}
