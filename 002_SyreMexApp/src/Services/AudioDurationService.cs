/*
 * Measures an audio file's length by opening it in a muted WPF MediaPlayer and waiting for either
 * MediaOpened or MediaFailed. Both handlers close the player and complete one shared
 * TaskCompletionSource. A blank or missing path, a URI that cannot be built, or no answer within
 * five seconds yields null.
 */
using System.IO;
using System.Windows.Media;

namespace SyreMex.App.Services;

public static class AudioDurationService
{
    public static async Task<TimeSpan?> MeasureAsync(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;

        // Continuations run asynchronously, so the awaiting caller does not resume inside the
        // player's event handler.
        var completion =
            new TaskCompletionSource<TimeSpan?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        var player = new MediaPlayer { Volume = 0 };
        player.MediaOpened += (_, _) =>
        {
            TimeSpan? duration = player.NaturalDuration.HasTimeSpan
                ? player.NaturalDuration.TimeSpan
                : null;
            player.Close();
            completion.TrySetResult(duration);
        };
        player.MediaFailed += (_, _) =>
        {
            player.Close();
            completion.TrySetResult(null);
        };

        try
        {
            player.Open(new Uri(path));
        }
        catch (Exception ex) when (ex is UriFormatException or InvalidOperationException)
        {
            return null;
        }
        var timeout = Task.Delay(TimeSpan.FromSeconds(5));
        if (await Task.WhenAny(completion.Task, timeout) != completion.Task)
        {
            player.Close();
            return null;
        }
        return await completion.Task;
    }
}
