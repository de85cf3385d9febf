/*
 * Implements IPluginHost for plugins: it exposes the host's HttpClient and version, creates and
 * returns a per-plugin data folder on each request, and sends log lines to an optional callback,
 * dropping them when there is none.
 */
using PririRel.PluginAbstractions;

namespace PririRel.Host.Services;

public sealed class PluginHostServices(HttpClient httpClient, Action<string>? log = null) : IPluginHost
{
    public HttpClient HttpClient { get; } = httpClient;
    public string HostVersion => HostInfo.Version;

    public string GetPluginDataDirectory(string pluginId)
    {
        var dir = AppPaths.PluginDataDirectory(pluginId);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public void Log(string message)
        => log?.Invoke(message);
}
