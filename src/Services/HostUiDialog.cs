/*
 * Builds small dialogs in code, either a message with a single OK button or a confirmation with
 * cancel and confirm buttons. Both go through ShowAsync, which returns true only when the confirm
 * button closed the window; cancel, Escape or the title-bar close give false. With a visible owner
 * the dialog is modal to that owner; otherwise it opens as an ordinary window and the task waits
 * for its Closed event.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace PririRel.Host.Services;

/// <summary>宿主的模态提示框与确认框。</summary>
public static class HostUiDialog
{
    public static Task ShowMessageAsync(Window? owner, string message, string title)
        => ShowAsync(owner, message, title, "确定", null, destructive: false);

    /// <summary>Gives true only when the confirm button is pressed.</summary>
    public static Task<bool> ConfirmAsync(Window? owner, string message, string title,
        string confirmText, string cancelText, bool destructive)
        => ShowAsync(owner, message, title, confirmText, cancelText, destructive);

    private static async Task<bool> ShowAsync(Window? owner, string message, string title,
        string confirmText, string? cancelText, bool destructive)
    {
        // Only the confirm handler sets this, so every other way of closing the dialog leaves it
        // false.
        var confirmed = false;
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // Message boxes pass null here and get only the confirm button.
        if (cancelText is not null)
        {
            var cancel = new Button { Content = cancelText, IsCancel = true };
            cancel.Click += (_, _) => dialog.Close();
            buttons.Children.Add(cancel);
        }

        // A destructive confirm is not the default button, so Enter does not trigger it; it is
        // painted red instead.
        var confirm = new Button { Content = confirmText, IsDefault = !destructive };
        if (destructive)
        {
            confirm.Background = Brushes.Firebrick;
            confirm.Foreground = Brushes.White;
        }
        confirm.Click += (_, _) =>
        {
            confirmed = true;
            dialog.Close();
        };
        buttons.Children.Add(confirm);
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16,
            Children = { new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }, buttons },
        };

        // A hidden or missing owner takes the modeless path below, and a TaskCompletionSource
        // stands in for the awaited ShowDialog.
        if (owner is { IsVisible: true })
        {
            await dialog.ShowDialog(owner);
        }
        else
        {
            var closed = new TaskCompletionSource();
            dialog.Closed += (_, _) => closed.TrySetResult();
            dialog.Show();
            await closed.Task;
        }

        return confirmed;
    }
}
