// Stand-in: a small third-party Embedded plugin. It shows a view made in code with what it got from
// IPluginHost, writes a file into its data directory and reports through Log.
using Avalonia;
using Avalonia.Controls;
using PririRel.PluginAbstractions;

namespace SamplePlugin;

public sealed class SamplePlugin : IToolPlugin
{
    private IPluginHost? _host;
    private string _dataFile = "";

    public double? PreferredWindowWidth => null;
    public double? PreferredWindowHeight => null;

    public void Initialize(IPluginHost host)
    {
        _host = host;
        _dataFile = Path.Combine(host.GetPluginDataDirectory("sample-plugin"), "opened.txt");
        File.AppendAllText(_dataFile, DateTime.Now.ToString("O") + Environment.NewLine);
        host.Log($"示例插件已启动（宿主 v{host.HostVersion}）");
    }

    public Window? CreateWindow() => null;

    public Control? CreateView() => new StackPanel
    {
        Margin = new Thickness(20),
        Spacing = 8,
        Children =
        {
            new TextBlock { Text = "示例插件", FontSize = 18 },
            new TextBlock { Text = "宿主版本: " + _host?.HostVersion },
            new TextBlock { Text = "数据文件: " + _dataFile },
        },
    };
}
