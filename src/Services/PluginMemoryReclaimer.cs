/*
 * Forces a full, blocking, compacting collection, waits for pending finalizers, then collects
 * again so that objects released by those finalizers are reclaimed too; any exception is ignored.
 */
namespace PririRel.Host.Services;

/// <summary>关闭插件窗口后触发 GC，帮助释放插件占用的内存。</summary>
public static class PluginMemoryReclaimer
{
    public static void Reclaim()
    {
        try
        {
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
        }
        catch
        {
            // 忽略 GC 异常
        }
    }
}
