/*
 * Code-behind for a window that shows tools as fixed-size tiles in a ListBox and passes user
 * gestures to a MainWindowViewModel. The window registers itself as the view model's HostWindow
 * whenever the DataContext changes and again when it opens. Pointer presses either select the
 * right-clicked tile or clear the selection when they land outside any tile. Resizing recomputes
 * one shared tile width, which is applied to the containers already shown and to each new
 * container as it is prepared, together with a context menu that is built once per container.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PririRel.Host.ViewModels;

namespace PririRel.Host.Views;

public partial class MainWindow : Window
{
    private const double MinTileWidth = 280;
    private const double TileHeight = 88;
    private const double ItemMarginH = 8;
    /// <summary>
    /// Width applied to every tile. It starts at MinTileWidth and is rewritten by
    /// UpdateToolColumns.
    /// </summary>
    private double _tileWidth = MinTileWidth;

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        ToolList.ContainerPrepared += OnToolContainerPrepared;
        Opened += (_, _) =>
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                viewModel.HostWindow = this;
            }
            // Posting at Loaded priority runs the first column pass after layout. If ToolsHost is
            // still 1 pixel wide or less at that point, UpdateToolColumns falls back to the window
            // width.
            Dispatcher.UIThread.Post(() => UpdateToolColumns(), DispatcherPriority.Loaded);
        };
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.HostWindow = this;
        }
    }

    private void OnToolListDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.OpenSelectedCommand.Execute(null);
        }
    }

    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.ClearSearchCommand.Execute(null);
        }
        // Marking Escape handled stops it from reaching other key handlers once the search has
        // been cleared.
        e.Handled = true;
    }

    private void OnToolsHostPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        TryClearSelectionIfEmptyClick(e);
    }

    private void OnToolListPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A right press on a tile makes that tile the selection in both the list and the view
        // model.
        if (e.GetCurrentPoint(ToolList).Properties.IsRightButtonPressed
            && e.Source is Control source
            && source.FindAncestorOfType<ListBoxItem>() is { DataContext: ToolItemViewModel tool })
        {
            if (DataContext is MainWindowViewModel vm)
            {
                ToolList.SelectedItem = tool;
                vm.SelectedTool = tool;
            }
        }

        // After a press on a tile this returns without clearing, because the source has a
        // ListBoxItem ancestor.
        TryClearSelectionIfEmptyClick(e);
    }

    /// <summary>
    /// The selection is cleared only when the press source has no ListBoxItem ancestor. A source
    /// that is not a Control also counts as an empty click.
    /// </summary>
    private void TryClearSelectionIfEmptyClick(PointerPressedEventArgs e)
    {
        var source = e.Source as Control;
        var item = source?.FindAncestorOfType<ListBoxItem>();
        if (item is not null)
        {
            return;
        }

        ToolList.SelectedItem = null;
        if (DataContext is MainWindowViewModel vm)
        {
            vm.ClearSelection();
        }
    }

    private void OnToolsHostSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // A zero width, as seen while the host is collapsed, is ignored, so the tiles keep their
        // last width.
        if (e.NewSize.Width <= 0)
        {
            return;
        }
        UpdateToolColumns(e.NewSize.Width);
    }

    private void OnToolContainerPrepared(object? sender, ContainerPreparedEventArgs e)
    {
        ApplyTileSize(e.Container);
        if (e.Container is ListBoxItem item)
        {
            EnsureToolContextMenu(item);
        }
    }

    private void EnsureToolContextMenu(ListBoxItem item)
    {
        // The menu is built only once per container. Its handlers read item.DataContext at click
        // time, so they act on whatever tool the container currently shows.
        if (item.ContextMenu != null)
        {
            return;
        }

        var open = new MenuItem { Header = "打开" };
        open.Click += (_, _) =>
        {
            if (item.DataContext is ToolItemViewModel tool &&
                DataContext is MainWindowViewModel vm &&
                vm.OpenToolCommand.CanExecute(tool))
            {
                vm.OpenToolCommand.Execute(tool);
            }
        };

        var clear = new MenuItem { Header = "清除数据" };
        clear.Click += async (_, _) =>
        {
            if (item.DataContext is ToolItemViewModel tool &&
                DataContext is MainWindowViewModel vm &&
                vm.ClearPluginDataCommand.CanExecute(tool))
            {
                await vm.ClearPluginDataCommand.ExecuteAsync(tool);
            }
        };

        var uninstall = new MenuItem { Header = "卸载" };
        uninstall.Click += async (_, _) =>
        {
            if (item.DataContext is ToolItemViewModel tool &&
                DataContext is MainWindowViewModel vm &&
                vm.UninstallPluginCommand.CanExecute(tool))
            {
                await vm.UninstallPluginCommand.ExecuteAsync(tool);
            }
        };

        item.ContextMenu = new ContextMenu
        {
            Items =
            {
                open,
                new Separator(),
                clear,
                uninstall
            }
        };

        // Enabled states are recomputed on every opening, because CanExecute results and the
        // container's bound tool can change between openings.
        item.ContextMenu.Opening += (_, _) =>
        {
            var tool = item.DataContext as ToolItemViewModel;
            var vm = DataContext as MainWindowViewModel;
            open.IsEnabled = tool is not null && (vm?.OpenToolCommand.CanExecute(tool) ?? false);
            clear.IsEnabled = tool is not null && (vm?.ClearPluginDataCommand.CanExecute(tool) ?? false);
            uninstall.IsEnabled = tool is not null && (vm?.UninstallPluginCommand.CanExecute(tool) ?? false);
        };
    }

    private void ApplyTileSize(Control container)
    {
        if (container is not ListBoxItem item)
        {
            return;
        }
        // Setting Width, MinWidth and MaxWidth to the same value pins the tile, so the panel
        // cannot stretch or shrink it.
        item.Width = _tileWidth;
        item.MinWidth = _tileWidth;
        item.MaxWidth = _tileWidth;
        item.Height = TileHeight;
        item.MinHeight = TileHeight;
        item.MaxHeight = TileHeight;
        item.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
        item.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
    }

    private void UpdateToolColumns(double? width = null)
    {
        var actualWidth = width ?? ToolsHost.Bounds.Width;
        if (actualWidth <= 1)
        {
            // For example, a 1000-wide window gives max(200, 640) = 640.
            actualWidth = Math.Max(200, Bounds.Width - 360);
        }
        // For example, a width of 900 gives floor(900 / 288) = 3 columns, and the tile width
        // becomes floor(300) - 8 = 292. A width of 250 gives 0 columns, which is raised to 1.
        var columns = Math.Max(1, (int)Math.Floor(actualWidth / (MinTileWidth + ItemMarginH)));
        var tileWidth = Math.Floor(actualWidth / columns) - ItemMarginH;
        if (tileWidth < 200)
        {
            // A width of 150 gives 142, which is raised to 200. The tile is then wider than its
            // space.
            tileWidth = 200;
        }
        _tileWidth = tileWidth;
        foreach (var container in ToolList.GetRealizedContainers())
        {
            ApplyTileSize(container);
        }
        if (DataContext is MainWindowViewModel vm)
        {
            // The view model receives the container width, not the tile width.
            vm.UpdateToolColumns(actualWidth);
        }
    }
}
