/*
 * Shows a borderless, click-through, topmost toast with a check mark and the message, never taking
 * focus. It is centred over the source's window, or the screen when there is no visible window,
 * and a one-shot timer closes it after Duration.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace SyreMex.App.Services;

/// <summary>
/// A short confirmation toast centred over the window of the given element. It is owned by that
/// window's owner, so it stays visible when a dialog closes right after showing it.
/// </summary>
public static class SaveFeedback
{
    private static readonly TimeSpan Duration = TimeSpan.FromSeconds(1.6);

    public static void Show(DependencyObject source, string message)
    {
        var window = source as Window ?? Window.GetWindow(source);
        var toast = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            Focusable = false,
            IsHitTestVisible = false,
            Content = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x1F, 0x23, 0x2A)),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18, 10, 18, 10),
                Child = new TextBlock
                {
                    Text = "✓ " + message,
                    Foreground = Brushes.White,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold
                }
            }
        };

        // Prefers the window's owner so the toast outlives a closing dialog; WPF rejects an owner
        // that has never been shown, hence the visibility check.
        var owner = window?.Owner ?? window;
        if (owner is not null && owner.IsVisible)
            toast.Owner = owner;

        if (window is not null && window.IsVisible)
        {
            // Centred once its size is known.
            toast.WindowStartupLocation = WindowStartupLocation.Manual;
            toast.Loaded += (_, _) =>
            {
                // Runs on Loaded, when ActualWidth is measured: a window at Left 100 and 800 wide
                // with a 200-wide toast gives Left 100 + 300 = 400.
                toast.Left = window.Left + (window.ActualWidth - toast.ActualWidth) / 2;
                toast.Top = window.Top + (window.ActualHeight - toast.ActualHeight) / 2;
            };
        }
        else
        {
            toast.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        var timer = new DispatcherTimer { Interval = Duration };
        // Stopping first makes the timer fire only once.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            toast.Close();
        };
        // The timer starts after Show, so the 1.6 seconds count from display.
        toast.Show();
        timer.Start();
    }
}
