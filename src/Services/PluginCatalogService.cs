/*
 * Downloads, verifies and installs plugin packages, either from a catalog entry or from a local
 * .zip, and compares plugin versions. FetchCatalogAsync reads a catalog from a local path or over
 * HTTP and makes its relative download URLs absolute. InstallAsync downloads the package, checks
 * its SHA256 when one is given, writes it to a temp file, and hands it to the same core routine
 * that TryInstallFromPackageAsync uses. That routine extracts the package, finds plugin.json,
 * merges in catalog metadata when there is any, checks the id, and replaces the store's folder for
 * that id. Catalog installs throw on failure, while local-package installs return a
 * PackageInstallResult.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using PririRel.PluginAbstractions;

namespace PririRel.Host.Services;

public sealed class PluginCatalogService(HttpClient http, LocalPluginStore store)
{
    /// <summary>
    /// Parses the fetched text and throws if the parser yields null, then resolves relative
    /// download URLs so that InstallAsync can fetch each entry by its own URL.
    /// </summary>
    public async Task<CatalogDocument> FetchCatalogAsync(string catalogUrl, CancellationToken ct = default)
    {
        var json = await ReadTextAsync(catalogUrl, ct).ConfigureAwait(false);
        var doc = ManifestSerializer.ReadCatalog(json) ?? throw new InvalidOperationException("无法解析 catalog.json");
        ResolveRelativeUrls(doc, catalogUrl);
        return doc;
    }

    public async Task InstallAsync(
        PluginManifest remote,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // A catalog entry without a download URL cannot be fetched, so this fails before any I/O.
        if (string.IsNullOrWhiteSpace(remote.DownloadUrl))
            throw new InvalidOperationException($"插件 {remote.Id} 缺少 downloadUrl");

        progress?.Report($"下载 {remote.Name}...");
        var zipBytes = await ReadBytesAsync(remote.DownloadUrl, ct).ConfigureAwait(false);

        // The hash check runs only when the catalog supplies a hash; an entry without one is
        // installed without a check.
        if (!string.IsNullOrWhiteSpace(remote.Sha256))
        {
            progress?.Report("校验 SHA256...");
            var actual = Convert.ToHexString(SHA256.HashData(zipBytes)).ToLowerInvariant();
            // The expected hash has its dashes removed and is lowercased, so "AB-CD…" and "abcd…"
            // both match the lowercased output of Convert.ToHexString.
            var expected = remote.Sha256.Replace("-", "", StringComparison.Ordinal).Trim().ToLowerInvariant();
            if (!string.Equals(actual, expected, StringComparison.Ordinal))
                throw new InvalidOperationException($"SHA256 不匹配: 期望 {expected}, 实际 {actual}");
        }

        // The bytes are written to disk because the shared install path works from a zip file; the
        // GUID keeps concurrent installs of the same id apart.
        var tempZip = Path.Combine(Path.GetTempPath(), $"jytb-{remote.Id}-{Guid.NewGuid():N}.zip");
        try
        {
            await File.WriteAllBytesAsync(tempZip, zipBytes, ct).ConfigureAwait(false);
            var result = await InstallFromZipCoreAsync(tempZip, remote, progress, ct).ConfigureAwait(false);
            // The core routine reports package problems as results; here they become exceptions,
            // so catalog installs throw while TryInstallFromPackageAsync returns the result.
            if (!result.Success)
                throw new InvalidOperationException(result.Message);
        }
        finally
        {
            // Deleting the temp file is best effort, and a failure here is swallowed so it cannot
            // replace the install outcome.
            try
            {
                if (File.Exists(tempZip))
                    File.Delete(tempZip);
            }
            catch
            {
            }
        }
    }

    /// <summary>从本地插件包（.zip，包含 plugin.json）安装或覆盖。</summary>
    public Task<PackageInstallResult> TryInstallFromPackageAsync(
        string zipPath,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
        => InstallFromZipCoreAsync(zipPath, remote: null, progress, ct);

    /// <summary>
    /// Expected problems return PackageInstallResult.Invalid. Other exceptions, including
    /// cancellation, propagate. The temp extract folder is removed in every case.
    /// </summary>
    private async Task<PackageInstallResult> InstallFromZipCoreAsync(
        string zipPath,
        PluginManifest? remote,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        if (!File.Exists(zipPath))
            return PackageInstallResult.Invalid("所选文件不存在或无法访问。");

        if (!IsLikelyZipPackage(zipPath))
            return PackageInstallResult.Invalid("所选文件不是插件安装包，请选择含 plugin.json 的 .zip 文件。");

        var tempExtract = Path.Combine(Path.GetTempPath(), $"jytb-extract-{Guid.NewGuid():N}");
        try
        {
            // Any leftover folder is cleared so that ExtractToDirectory, which does not overwrite,
            // does not fail on existing files.
            if (Directory.Exists(tempExtract))
                Directory.Delete(tempExtract, recursive: true);

            Directory.CreateDirectory(tempExtract);
            progress?.Report("解压安装包...");
            try
            {
                // Extraction runs on the thread pool; the token only keeps it from starting and
                // does not stop it partway.
                await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, tempExtract), ct).ConfigureAwait(false);
            }
            catch (InvalidDataException)
            {
                return PackageInstallResult.Invalid("所选文件不是有效的插件安装包。");
            }
            catch (IOException)
            {
                return PackageInstallResult.Invalid("无法读取所选文件，请确认是有效的插件安装包。");
            }

            // A package whose plugin.json sits inside a top-level folder still installs, because
            // only the folder holding plugin.json is copied.
            var pluginRoot = FindPluginContentRoot(tempExtract);
            if (pluginRoot is null)
                return PackageInstallResult.Invalid("所选文件不是插件安装包（未找到 plugin.json）。");

            var manifestPath = Path.Combine(pluginRoot, "plugin.json");
            var manifest = ManifestSerializer.ReadManifest(manifestPath);
            if (manifest is null)
                return PackageInstallResult.Invalid("无法读取插件清单 plugin.json，请确认安装包正确。");

            // For catalog installs, the catalog decides the version, URL, hash, description (if
            // not blank), models (if not empty) and release notes, while the package keeps its own
            // id and name unless they are blank. The merged manifest is written back so the
            // installed copy carries it.
            if (remote is not null)
            {
                manifest.Id = string.IsNullOrWhiteSpace(manifest.Id) ? remote.Id : manifest.Id;
                manifest.Name = string.IsNullOrWhiteSpace(manifest.Name) ? remote.Name : manifest.Name;
                manifest.Version = remote.Version;
                manifest.Description = string.IsNullOrWhiteSpace(remote.Description)
                    ? manifest.Description
                    : remote.Description;
                manifest.DownloadUrl = remote.DownloadUrl;
                manifest.Sha256 = remote.Sha256;
                if (remote.ApplicableModels is { Length: > 0 })
                    manifest.ApplicableModels = remote.ApplicableModels;
                if (!string.IsNullOrWhiteSpace(remote.ReleaseNotes))
                    manifest.ReleaseNotes = remote.ReleaseNotes;
                ManifestSerializer.WriteManifest(manifestPath, manifest);
            }

            // The id checks come after the merge so that a package without an id can still take
            // one from its catalog entry.
            if (string.IsNullOrWhiteSpace(manifest.Id))
                return PackageInstallResult.Invalid("插件清单无效：缺少 id。");

            // The id becomes a folder name under the store, so it must be a single plain file-name
            // segment.
            if (!IsValidPluginId(manifest.Id))
                return PackageInstallResult.Invalid("插件清单无效：id 不能包含路径。");

            // The existing install is deleted first, so files dropped from a newer package do not
            // survive an upgrade.
            var installDir = store.GetInstallDirectory(manifest.Id);
            if (Directory.Exists(installDir))
                Directory.Delete(installDir, recursive: true);

            Directory.CreateDirectory(Path.GetDirectoryName(installDir)!);
            CopyDirectory(pluginRoot, installDir);
            var message = $"已安装 {manifest.Name} {manifest.Version}";
            progress?.Report(message);
            return PackageInstallResult.Ok(message);
        }
        finally
        {
            try
            {
                if (Directory.Exists(tempExtract))
                    Directory.Delete(tempExtract, recursive: true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Examples: "tool" passes; "." and ".." fail; "a/b" fails because GetFileName returns "b"; any
    /// character from GetInvalidFileNameChars fails.
    /// </summary>
    private static bool IsValidPluginId(string id)
        => id is not ("." or "..")
           && id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
           && string.Equals(Path.GetFileName(id), id, StringComparison.Ordinal);

    /// <summary>
    /// A cheap check before extraction: the file needs a .zip extension in any case and "PK" as its
    /// first two bytes, and a file that cannot be read counts as not a package.
    /// </summary>
    private static bool IsLikelyZipPackage(string path)
    {
        if (!string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase))
            return false;

        try
        {
            using var fs = File.OpenRead(path);
            if (fs.Length < 4)
                return false;
            Span<byte> sig = stackalloc byte[4];
            if (fs.Read(sig) < 4)
                return false;
            return sig[0] == 0x50 && sig[1] == 0x4B; // PK\x03\x04 or PK\x05\x06 (empty archive)
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Version.TryParse needs at least two parts, so both sides are padded first. An unparseable
    /// remote version is never newer; an unparseable local one makes any valid remote version
    /// newer. Example: "1.2" against "1.1.9" compares 1.2.0 &gt; 1.1.9, which is true.
    /// </summary>
    public static bool IsNewer(string remoteVersion, string localVersion)
    {
        if (!Version.TryParse(Normalize(remoteVersion), out var remote))
            return false;
        if (!Version.TryParse(Normalize(localVersion), out var local))
            return true;
        return remote > local;
    }

    /// <summary>
    /// A blank value becomes "0.0.0", "N" becomes "N.0.0" and "N.M" becomes "N.M.0"; three or more
    /// parts pass through unchanged for TryParse to judge.
    /// </summary>
    private static string Normalize(string v)
    {
        if (string.IsNullOrWhiteSpace(v))
            return "0.0.0";
        var parts = v.Split('.');
        return parts.Length switch
        {
            1 => $"{parts[0]}.0.0",
            2 => $"{parts[0]}.{parts[1]}.0",
            _ => v,
        };
    }

    /// <summary>
    /// Searches in widening order: the extract root, then each direct subfolder, then any depth.
    /// The first plugin.json found wins, and null means there is none.
    /// </summary>
    private static string? FindPluginContentRoot(string extractRoot)
    {
        if (File.Exists(Path.Combine(extractRoot, "plugin.json")))
            return extractRoot;

        foreach (var dir in Directory.EnumerateDirectories(extractRoot))
        {
            if (File.Exists(Path.Combine(dir, "plugin.json")))
                return dir;
        }

        return Directory.EnumerateFiles(extractRoot, "plugin.json", SearchOption.AllDirectories)
            .Select(Path.GetDirectoryName)
            .FirstOrDefault();
    }

    /// <summary>
    /// Rebuilds the tree under dest by relative path and overwrites existing files; only folders
    /// that contain files are recreated.
    /// </summary>
    private static void CopyDirectory(string source, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(source, file);
            var target = Path.Combine(dest, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    /// <summary>
    /// Relative download URLs are resolved against the folder that holds the catalog, so a catalog
    /// at …/repo/catalog.json with downloadUrl "pkg/a.zip" gives …/repo/pkg/a.zip. If the catalog
    /// location is not an absolute URI, the entries are left as they are.
    /// </summary>
    private static void ResolveRelativeUrls(CatalogDocument doc, string catalogUrl)
    {
        if (!Uri.TryCreate(catalogUrl, UriKind.Absolute, out var baseUri))
            return;

        var baseDir = baseUri;
        // Without a trailing slash, the last segment is the catalog's file name, and resolving "."
        // strips it down to the folder.
        if (!baseUri.AbsolutePath.EndsWith('/'))
            baseDir = new Uri(baseUri, ".");

        foreach (var plugin in doc.Plugins)
        {
            if (!string.IsNullOrWhiteSpace(plugin.DownloadUrl)
                && !Uri.TryCreate(plugin.DownloadUrl, UriKind.Absolute, out _))
            {
                plugin.DownloadUrl = new Uri(baseDir, plugin.DownloadUrl).ToString();
            }
        }
    }

    /// <summary>
    /// Local paths are read from disk and anything else goes through the shared HttpClient, where a
    /// non-success status throws before the body is read.
    /// </summary>
    private async Task<string> ReadTextAsync(string urlOrPath, CancellationToken ct)
    {
        if (IsLocalPath(urlOrPath))
            return await File.ReadAllTextAsync(NormalizeLocalPath(urlOrPath), ct).ConfigureAwait(false);

        using var response = await http.GetAsync(urlOrPath, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the same local-or-HTTP split as ReadTextAsync but returns raw bytes for hashing and
    /// extraction.
    /// </summary>
    private async Task<byte[]> ReadBytesAsync(string urlOrPath, CancellationToken ct)
    {
        if (IsLocalPath(urlOrPath))
            return await File.ReadAllBytesAsync(NormalizeLocalPath(urlOrPath), ct).ConfigureAwait(false);

        using var response = await http.GetAsync(urlOrPath, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Counts as local: file: URIs, rooted paths, and strings containing ":\" such as Windows drive
    /// paths; everything else is fetched over HTTP.
    /// </summary>
    private static bool IsLocalPath(string urlOrPath)
        => urlOrPath.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
           || Path.IsPathRooted(urlOrPath)
           || urlOrPath.Contains(":\\", StringComparison.Ordinal);

    private static string NormalizeLocalPath(string urlOrPath)
    {
        // A file: URI is turned into an OS path through Uri.LocalPath, and a plain path is
        // returned as it is.
        if (urlOrPath.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            return new Uri(urlOrPath).LocalPath;
        return urlOrPath;
    }
}
