/*
 * Checks a remote JSON endpoint for a newer host version and can open the advertised download
 * link. CheckAsync limits silent checks to one per day with a date stamp file, fetches the
 * payload, and extracts version, notes and link through TryParsePayload and FirstString. It stores
 * them in the public properties and compares the version with HostInfo.Version. OpenDownload uses
 * the DownloadUrl left by an earlier successful check, so it does nothing until one has stored a
 * non-blank link.
 */
using System.Diagnostics;
using System.Text.Json;

namespace PririRel.Host.Services;

public sealed class SelfUpdateService
{
    private readonly HttpClient _http;
    private readonly string _versionUrl;

    public SelfUpdateService(HttpClient http, string versionUrl)
    {
        _http = http;
        _versionUrl = versionUrl;
    }

    public string? RemoteVersion { get; private set; }
    public string? UpdateInfo { get; private set; }
    public string? DownloadUrl { get; private set; }
    public bool HasUpdate { get; private set; }

    /// <summary>
    /// Returns false when the stamp holds today or a later date. Otherwise it writes today's stamp
    /// before any fetch, so the day's check is used up even if the request then fails. Any file
    /// error lets the check go ahead.
    /// </summary>
    private bool CheckEnable()
    {
        try
        {
            var stamp = AppPaths.UpdateStampPath;
            if (File.Exists(stamp))
            {
                var last = File.ReadAllText(stamp).Trim();
                if (DateTime.TryParse(last, out var d) && d.Date >= DateTime.Today)
                    return false;
            }

            MarkCheckedToday();
            return true;
        }
        catch { return true; }
    }

    private void MarkCheckedToday()
    {
        try { File.WriteAllText(AppPaths.UpdateStampPath, DateTime.Today.ToString("yyyy-MM-dd")); }
        catch { }
    }

    /// <param name="force">手动「检查更新」时忽略每日限流；启动静默检查传 false</param>
    public async Task<CheckResult> CheckAsync(bool force = false)
    {
        try
        {
            if (!force && !CheckEnable())
                return CheckResult.Skipped;
            // A manual check also stamps today, so a silent startup check later that day is
            // skipped.
            if (force)
                MarkCheckedToday();

            var json = await _http.GetStringAsync(_versionUrl).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(json))
                return CheckResult.Failed;

            if (!TryParsePayload(json, out var ver, out var info, out var url) || string.IsNullOrWhiteSpace(ver))
                return CheckResult.Failed;

            // The properties change only after a successful parse. On Failed or Skipped, earlier
            // values and HasUpdate are left as they were.
            RemoteVersion = ver.Trim();
            UpdateInfo = info?.Trim() ?? "";
            DownloadUrl = url?.Trim() ?? "";

            if (!IsRemoteNewer(RemoteVersion, HostInfo.Version))
            {
                HasUpdate = false;
                return CheckResult.UpToDate;
            }

            HasUpdate = true;
            return CheckResult.HasUpdate;
        }
        catch (Exception ex)
        {
            Console.WriteLine("SelfUpdate: " + ex.Message);
            return CheckResult.Failed;
        }
    }

    public void OpenDownload()
    {
        if (string.IsNullOrWhiteSpace(DownloadUrl))
            return;
        // Only absolute http or https links are passed to the shell; any other scheme is refused
        // before Process.Start.
        if (!Uri.TryCreate(DownloadUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            Console.WriteLine("OpenDownload: unsupported download link");
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Console.WriteLine("OpenDownload: " + ex.Message);
        }
    }

    private static bool TryParsePayload(string json, out string version, out string info, out string url)
    {
        version = info = url = "";
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var obj = root;
            // The fields may be wrapped in a "data" object, then a "result" object, or sit at the
            // root. For example, {"data":{"ver":"1.2"}} is read from the inner object.
            if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
                obj = data;
            else if (root.TryGetProperty("result", out var res) && res.ValueKind == JsonValueKind.Object)
                obj = res;

            // Each alias is tried in order, and the first non-blank value wins.
            version = FirstString(obj, "version", "Ver", "ver", "Version") ?? "";
            info = FirstString(obj, "info", "NewInfo", "content", "changelog", "message", "desc") ?? "";
            url = FirstString(obj, "url", "downloadUrl", "download", "DownloadUrl", "link") ?? "";
            return !string.IsNullOrWhiteSpace(version);
        }
        catch
        {
            return false;
        }
    }

    private static string? FirstString(JsonElement obj, params string[] names)
    {
        foreach (var n in names)
        {
            if (!obj.TryGetProperty(n, out var el) || el.ValueKind == JsonValueKind.Null)
                continue;
            // Non-string values fall back to their raw JSON text, so a numeric version 2 becomes
            // "2".
            var s = el.ValueKind == JsonValueKind.String ? el.GetString() : el.ToString();
            if (!string.IsNullOrWhiteSpace(s))
                return s;
        }
        return null;
    }

    private static bool IsRemoteNewer(string remote, string local)
    {
        // Both sides must parse to use numeric order. Otherwise a case-insensitive ordinal string
        // compare decides, so "beta2" counts as newer than "beta10".
        if (TryParseVersion(remote, out var r) && TryParseVersion(local, out var l))
            return r > l;
        return string.Compare(remote.Trim(), local.Trim(), StringComparison.OrdinalIgnoreCase) > 0;
    }

    /// <summary>解析 4.5.8_20260502 / v1.0.0.0 等为 Version 便于比较。</summary>
    private static bool TryParseVersion(string text, out Version version)
    {
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var s = text.Trim().TrimStart('v', 'V');
        // Everything from the first underscore on is dropped, so "v4.5.8_20260502" becomes
        // "4.5.8".
        if (s.Contains('_'))
            s = s.Split('_')[0];
        if (Version.TryParse(s, out var v))
        {
            version = v;
            return true;
        }

        var parts = s.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2 && int.TryParse(parts[0], out var major) && int.TryParse(parts[1], out var minor))
        {
            var build = parts.Length >= 3 && int.TryParse(parts[2], out var b) ? b : 0;
            var rev = parts.Length >= 4 && int.TryParse(parts[3], out var r) ? r : 0;
            version = new Version(major, minor, build, rev);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Skipped means the daily limit stopped the check with no request sent. Failed covers
    /// exceptions and empty or unusable payloads.
    /// </summary>
    public enum CheckResult
    {
        Skipped,
        HasUpdate,
        UpToDate,
        Failed,
    }
}
