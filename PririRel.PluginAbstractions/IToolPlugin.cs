/*
 * Defines the contract for an Embedded plugin's entry type: Initialize receives the host services,
 * and the plugin supplies its own window or a view for a host-made window, with optional preferred
 * sizes.
 */
using Avalonia.Controls;

namespace PririRel.PluginAbstractions;

/// <summary>Embedded 插件的入口类型实现此接口。</summary>
public interface IToolPlugin
{
    void Initialize(IPluginHost host);

    /// <summary>插件自己的窗口；返回 null 时宿主用 CreateView 的界面建一个窗口。</summary>
    Window? CreateWindow();

    Control? CreateView();

    double? PreferredWindowWidth { get; }
    double? PreferredWindowHeight { get; }
}
