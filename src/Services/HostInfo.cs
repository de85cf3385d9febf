/*
 * Supplies the product name and a three-part host version from the assembly version; e.g. 2.3 with
 * no build gives 2.3.0, and no version gives 1.0.0.
 */
namespace PririRel.Host.Services;

public static class HostInfo
{
    public const string ProductDisplayName = "ZENNEMEX Tools Box";

    /// <summary>与当前运行的 Host 程序集版本一致，用于连接带工具的插件更新源。</summary>
    public static string Version
    {
        get
        {
            var v = typeof(HostInfo).Assembly.GetName().Version;
            if (v is null) return "1.0.0";
            if (v.Build < 0) return $"{v.Major}.{v.Minor}.0";
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }
}
