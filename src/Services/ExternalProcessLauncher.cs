/*
 * Starts a plugin's standalone executable and keeps the started Process per plugin id, matching
 * ids case-insensitively. Launch checks the manifest kind and executable, returns early while an
 * earlier start of the same id is still alive, then starts the file through the shell with its
 * folder as working directory. IsRunning reads the same dictionary; entries stay after exit and
 * are replaced on the next Launch.
 */
using System.Diagnostics;
using PririRel.PluginAbstractions;

namespace PririRel.Host.Services;

public sealed class ExternalProcessLauncher
{
    private readonly Dictionary<string, Process> _running = new(StringComparer.OrdinalIgnoreCase);

    public bool IsRunning(string pluginId)
        => _running.TryGetValue(pluginId, out var p) && !p.HasExited;

    public void Launch(LocalPluginEntry entry)
    {
        var m = entry.Manifest;
        if (m.Kind != PluginKind.ExternalProcess)
            throw new InvalidOperationException("仅 ExternalProcess 插件可启动进程");

        if (string.IsNullOrWhiteSpace(m.Executable))
            throw new InvalidOperationException("缺少 executable");

        if (IsRunning(m.Id))
            return;

        // Example: plugin folder plugins/foo with executable bin/tool.exe resolves to the full
        // path of plugins/foo/bin/tool.exe; a rooted path is used unchanged.
        var exe = Path.IsPathRooted(m.Executable)
            ? m.Executable
            : Path.GetFullPath(Path.Combine(entry.Directory, m.Executable));

        if (!File.Exists(exe))
            throw new FileNotFoundException("找不到可执行文件", exe);

        var psi = new ProcessStartInfo
        {
            FileName = exe,
            Arguments = m.Arguments ?? "",
            WorkingDirectory = Path.GetDirectoryName(exe) ?? entry.Directory,
            UseShellExecute = true
        };

        var proc = Process.Start(psi);
        if (proc == null)
            throw new InvalidOperationException("启动进程失败");

        // Disposes and replaces any earlier, already exited process for the same id.
        if (_running.TryGetValue(m.Id, out var previous))
            previous.Dispose();
        _running[m.Id] = proc;
    }
}
