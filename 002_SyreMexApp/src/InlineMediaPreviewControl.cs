/*
 * Shows one library item in a panel, with a close button and a caption docked at the top and the
 * media area below them. ShowLoading clears the media and shows a loading caption. ShowAsync then
 * shows a bitmap for the media type "image" and a MediaElement for any other type, starting
 * playback at once. The only shared state is the current player. ShowLoading, ShowAsync, the close
 * button and DisposeAsync each stop and close it first, so an earlier player is released before a
 * new item is shown. ShowAsync does all its work synchronously and returns a completed task.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using SyreMex.App.Services;

namespace SyreMex.App;

/// <summary>
/// Inline preview of one library file inside the picker: a loading line first, then the image,
/// or a player for video and audio, read from the local cached copy. Its close button asks the
/// picker to hide it.
/// </summary>
public sealed class InlineMediaPreviewControl : UserControl, IAsyncDisposable
{
    private readonly TextBlock _caption = new() { Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap };
    private readonly ContentControl _media = new() { MinHeight = 120 };
    private MediaElement? _player;

    public event EventHandler? CloseRequested;

    public InlineMediaPreviewControl()
    {
        var panel = new DockPanel();
        var close = new Button { Content = "Cerrar", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 0, 6) };
        close.Click += (_, _) =>
        {
            StopPlayer();
            CloseRequested?.Invoke(this, EventArgs.Empty);
        };
        DockPanel.SetDock(close, Dock.Top);
        DockPanel.SetDock(_caption, Dock.Top);
        panel.Children.Add(close);
        panel.Children.Add(_caption);
        // Added last so that it fills the space left over, because a DockPanel stretches its last
        // child by default.
        panel.Children.Add(_media);
        Content = panel;
    }

    public void ShowLoading(CloudAssetItem item)
    {
        StopPlayer();
        _caption.Text = $"Cargando {item.DisplayName}…";
        _media.Content = null;
    }

    public Task ShowAsync(CloudAssetItem item, string localPath)
    {
        StopPlayer();
        _caption.Text = $"{item.DisplayName} · {item.TypeLabel} · {item.SizeLabel}";
        // Any other value, including video, audio or an unknown type, goes to the player branch.
        if (item.MediaType == "image")
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the bitmap does not keep the cached
            // file open afterward.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(localPath);
            image.EndInit();
            _media.Content = new Image { Source = image, Stretch = System.Windows.Media.Stretch.Uniform };
        }
        else
        {
            // With Manual, playback starts only from the Play call below. Close releases the media
            // when the element is unloaded.
            _player = new MediaElement { Source = new Uri(localPath), LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close };
            _media.Content = _player;
            _player.Play();
        }
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        StopPlayer();
        _media.Content = null;
        return ValueTask.CompletedTask;
    }

    private void StopPlayer()
    {
        _player?.Stop();
        _player?.Close();
        // Cleared so that a second call does nothing, and the close button followed by
        // DisposeAsync does not stop the same player twice.
        _player = null;
    }
}
