/*
 * Starts the desktop app: builds the main window around a new view model, closes all plugin
 * windows when the main window closes, and begins the view model's loading.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using PririRel.Host.ViewModels;
using PririRel.Host.Views;

namespace PririRel.Host;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var viewModel = new MainWindowViewModel();
            desktop.MainWindow = new MainWindow { DataContext = viewModel };
            desktop.MainWindow.Closed += (_, _) => viewModel.CloseAllPluginWindows();
            // Not awaited, so the window can show while loading continues.
            _ = viewModel.InitializeAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
