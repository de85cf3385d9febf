/*
 * Declares the services a host gives each plugin: an HTTP client, the host version string, a
 * per-plugin data folder and a status log.
 */
namespace PririRel.PluginAbstractions;

/// <summary>宿主提供给插件的服务。</summary>
public interface IPluginHost
{
    HttpClient HttpClient { get; }
    string HostVersion { get; }

    /// <summary>data/&lt;id&gt;，不存在时创建。</summary>
    string GetPluginDataDirectory(string pluginId);

    /// <summary>显示在宿主状态栏。</summary>
    void Log(string message);
}
