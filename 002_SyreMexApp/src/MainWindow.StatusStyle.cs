using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SyreMex.App.Services;

namespace SyreMex.App;

public partial class MainWindow
{
    // ----------------------------------------------------------
    // Connection state: a live-game failure must be legible at a glance,
    // apart from the working states. The state line blinks red a few
    // times; after a few seconds it returns to the calm text, the connect
    // controls are enabled again and the calm text goes to the activity log.
    // ----------------------------------------------------------
    private void ShowLiveStateFailure(bool failed, string calmText, string connectLabel)
    {
        // Stopping and dropping any pending timer first means a newer call always wins; without it
        // an earlier failure's Tick could fire later and overwrite a fresh state or re-enable the
        // connect controls.
        _liveStateCalmTimer?.Stop();
        _liveStateCalmTimer = null;

        if (!failed)
        {
            CalmLiveStateText();
            return;
        }

        TikTokStateText.Foreground = ProblemBrush;
        TikTokStateText.FontWeight = FontWeights.SemiBold;

        // One cycle is 0.6 s down plus 0.6 s back, repeated 4 times: 4.8 s of blinking, which ends
        // before the 5.8 s calm timer fires.
        var fade = new DoubleAnimation(1, 0.2, TimeSpan.FromSeconds(0.6))
        {
            AutoReverse = true,
            RepeatBehavior = new(4),
        };
        TikTokStateText.BeginAnimation(OpacityProperty, fade);

        _liveStateCalmTimer = new() { Interval = TimeSpan.FromSeconds(5.8) };
        _liveStateCalmTimer.Tick += (_, _) =>
        {
            // The timer is stopped inside its own Tick, so the restore runs once; otherwise it
            // would repeat every 5.8 s.
            _liveStateCalmTimer?.Stop();
            _liveStateCalmTimer = null;
            CalmLiveStateText();
            TikTokStateText.Text = calmText;
            ConnectButton.Content = connectLabel;
            ConnectButton.ToolTip = connectLabel + " con el usuario indicado.";
            ConnectButton.IsEnabled = true;
            TikTokHandleTextBox.IsEnabled = true;
            TikTokHandleEntryBox.IsEnabled = true;
            _activityLogService.Append(calmText);
        };
        _liveStateCalmTimer.Start();
    }

    private void CalmLiveStateText()
    {
        // A running animation overrides the local Opacity value, so it must be cleared before
        // Opacity = 1 takes effect.
        TikTokStateText.BeginAnimation(OpacityProperty, null);
        TikTokStateText.Opacity = 1;
        // The lookup falls back to Gainsboro when the theme resource is missing or is not a Brush.
        TikTokStateText.Foreground = TryFindResource("MutedTextBrush") as Brush ?? Brushes.Gainsboro;
        TikTokStateText.FontWeight = FontWeights.Normal;
    }

    // A running action is painted green so it stands apart from the idle
    // primary color. Reversal, when an action has one, is the caller's
    // business: this only paints the two states it owns.
    private void PaintActionButton(Button button, bool running)
    {
        button.Background = running
            ? RunningBrush
            : TryFindResource("PrimaryBrush") as Brush ?? RunningBrush;
        // The border follows whichever brush was chosen, so it also matches when PrimaryBrush
        // falls back to RunningBrush.
        button.BorderBrush = button.Background;
        button.Foreground = Brushes.White;
    }

    private static SolidColorBrush CreateRunningBrush()
    {
        var brush = new SolidColorBrush(Color.FromRgb(0x2E, 0xA0, 0x43));
        // Frozen brushes cannot be changed and can be shared by every button and text block that
        // uses them.
        brush.Freeze();
        return brush;
    }

    // Same pattern as CreateRunningBrush: a calm red that separates “something
    // needs the streamer's action” from idle-blue and running-green.
    private static SolidColorBrush CreateProblemBrush()
    {
        var brush = new SolidColorBrush(Color.FromRgb(0xFF, 0x5C, 0x6C));
        brush.Freeze();
        return brush;
    }

    // Heuristic scan over the activity messages for phrases that call for
    // the streamer's action.
    private static bool IsProblemMessage(string message) =>
        ProblemMarkers.Any(marker => message.Contains(marker, StringComparison.CurrentCultureIgnoreCase));

    private void ApplyActivityStatusStyle(bool problem)
    {
        // Nothing to undo when the status is already calm.
        if (!problem && !_activityStatusProblem)
        {
            return;
        }
        // The flag is recorded before styling, so a repeated problem call starts the blink over.
        _activityStatusProblem = problem;

        if (problem)
        {
            LastEventText.Foreground = ProblemBrush;
            LastEventText.FontWeight = FontWeights.SemiBold;
            var fade = new DoubleAnimation(1, 0.2, TimeSpan.FromSeconds(0.6))
            {
                AutoReverse = true,
                RepeatBehavior = new(4),
            };
            LastEventText.BeginAnimation(OpacityProperty, fade);
        }
        else
        {
            LastEventText.BeginAnimation(OpacityProperty, null);
            LastEventText.Opacity = 1;
            LastEventText.Foreground = TryFindResource("MutedTextBrush") as Brush ?? Brushes.Gainsboro;
            LastEventText.FontWeight = FontWeights.Normal;
        }
    }

    internal void ShowSaveConfirmation(string message)
    {
        SaveConfirmationText.Text = message;
        SaveConfirmationBorder.Visibility = Visibility.Visible;
        // Stop before Start restarts the interval, so each new message gets the full display time.
        _saveConfirmationTimer.Stop();
        _saveConfirmationTimer.Start();
    }
}
