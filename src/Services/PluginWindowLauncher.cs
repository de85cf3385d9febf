/*
 * Keeps at most one window per plugin id, with ids compared case-insensitively. Open either brings
 * an existing visible window to the front or builds a window from the plugin's own window or view,
 * attaches a Closed handler, and shows it. That handler does all the cleanup: it removes the
 * entry, clears the window's references, disposes the LoadedPlugin and forces a collection.
 * CloseIfOpen and CloseAll only close windows and rely on it.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace PririRel.Host.Services;

public sealed class PluginWindowLauncher
{
    private const double DefaultWidth = 1200;
    private const double DefaultHeight = 800;

    private readonly Dictionary<string, Window> _openWindows = new(StringComparer.OrdinalIgnoreCase);

    public bool IsOpen(string pluginId)
    {
        // An entry whose window is not visible counts as not open.
        return _openWindows.TryGetValue(pluginId, out var window) && window.IsVisible;
    }

    public void CloseIfOpen(string pluginId)
    {
        if (!_openWindows.TryGetValue(pluginId, out var window))
            return;
        try
        {
            window.Close();
        }
        catch
        {
            // ignore
        }
    }

    public void Open(LoadedPlugin loaded)
    {
        var pluginId = loaded.Manifest.Id;
        if (_openWindows.TryGetValue(pluginId, out var existing) && existing.IsVisible)
        {
            // The copy loaded for this second open is not needed: it is released, not leaked.
            loaded.Dispose();
            existing.Activate();
            existing.BringIntoView();
            return;
        }

        if (loaded.LoadError is { } loadError)
            throw new InvalidOperationException(loadError);
        if (loaded.Plugin is null || !loaded.IsReady)
            throw new InvalidOperationException("插件未就绪");

        var window = loaded.Plugin.CreateWindow();
        if (window is null)
        {
            var view = loaded.CreateView() ?? throw new InvalidOperationException("插件未返回界面");
            // Size precedence is the plugin's preferred size, then the manifest, then the default,
            // skipping null, zero and negative values. Example: a null preferred width and a
            // manifest width of 0 give 1200.
            var width = loaded.Plugin.PreferredWindowWidth is { } pw && pw > 0
                ? pw
                : loaded.Manifest.WindowWidth is { } mw && mw > 0 ? mw : DefaultWidth;
            var height = loaded.Plugin.PreferredWindowHeight is { } ph && ph > 0
                ? ph
                : loaded.Manifest.WindowHeight is { } mh && mh > 0 ? mh : DefaultHeight;
            window = new Window
            {
                Title = string.IsNullOrWhiteSpace(loaded.Manifest.Name) ? loaded.Manifest.Id : loaded.Manifest.Name,
                Width = width,
                Height = height,
                Content = view,
                Background = Brushes.White,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            window.Opened += (_, _) => EnsureWindowFitsContent(window);
        }
        else
        {
            // A plugin window that asks for manual placement is centered on its owner instead.
            if (window.WindowStartupLocation == WindowStartupLocation.Manual)
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.Opened += (_, _) => EnsureWindowFitsContent(window);
        }

        // The entry is removed and the window's content and DataContext cleared before the plugin
        // is disposed and the collection forced, so nothing the launcher holds keeps plugin
        // objects alive during reclaim.
        window.Closed += (_, _) =>
        {
            _openWindows.Remove(pluginId);
            ReleaseWindow(window);
            try
            {
                loaded.Dispose();
            }
            catch
            {
                // 忽略卸载错误
            }

            PluginMemoryReclaimer.Reclaim();
        };

        _openWindows[pluginId] = window;
        window.Show();
        // Runs right after Show as well as on Opened, so the content's minimum size is applied at
        // both points.
        EnsureWindowFitsContent(window);
    }

    /// <summary>关闭时解除窗口内容与 DataContext 上的强引用，
    /// 配合 PluginMemoryReclaimer.Reclaim 回收插件占用的内存。</summary>
    private static void ReleaseWindow(Window window)
    {
        try
        {
            window.Content = null;
            window.DataContext = null;
        }
        catch
        {
            // 忽略
        }
    }

    /// <summary>
    /// Raises the window's minimum size to the content's MinWidth and MinHeight when those are
    /// larger, then grows the current size to at least the minimum; it never shrinks anything.
    /// </summary>
    private static void EnsureWindowFitsContent(Window window)
    {
        if (window.Content is Control content)
        {
            if (content.MinWidth > 0 && window.MinWidth < content.MinWidth)
                window.MinWidth = content.MinWidth;
            if (content.MinHeight > 0 && window.MinHeight < content.MinHeight)
                window.MinHeight = content.MinHeight;
        }

        if (window.Width < window.MinWidth)
            window.Width = window.MinWidth;
        if (window.Height < window.MinHeight)
            window.Height = window.MinHeight;
    }

    public void CloseAll()
    {
        // Iterates over a copy because each Close fires the Closed handler, which removes entries
        // from the dictionary.
        foreach (var window in _openWindows.Values.ToList())
        {
            try
            {
                window.Close();
            }
            catch
            {
                // ignore
            }
        }

        // Drops any entries whose Closed handler did not run, for example when Close threw.
        _openWindows.Clear();
    }
}
