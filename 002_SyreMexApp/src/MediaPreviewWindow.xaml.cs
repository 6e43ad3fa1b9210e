/*
 * Shows a preview of one downloaded asset that is held in a temporary file, and deletes that file
 * when the window closes. The constructor picks a surface from the item's media type. Images are
 * decoded at once, and audio and non-WebM video go to the media element. WebM is only flagged, so
 * that Window_Loaded can start a WebView2 page that plays the file through a virtual host.
 * Playback events and the page's posted messages update the status line, and any failure goes to
 * ShowPreviewError, which hides every surface and shows the error panel.
 */
using System.IO;
using System.Windows;
using SyreMex.App.Services;
using Microsoft.Web.WebView2.Core;

namespace SyreMex.App;

public partial class MediaPreviewWindow : Window
{
    /// <summary>
    /// Virtual host name mapped onto the temporary file's folder. The same name builds the video
    /// URL and removes the mapping on close.
    /// </summary>
    private const string PreviewHost = "preview.selvalix.test";
    private readonly string _temporaryPath;
    /// <summary>
    /// Set only on the media element path and cleared by the first MediaOpened, so this auto-play
    /// runs only once.
    /// </summary>
    private bool _playWhenReady;
    /// <summary>
    /// Set by ConfigurePreview for WebM items. Window_Loaded returns at once unless it is true.
    /// </summary>
    private bool _useWebPreview;

    public MediaPreviewWindow(CloudAssetItem item, string temporaryPath)
    {
        InitializeComponent();
        _temporaryPath = temporaryPath;
        AssetNameText.Text = item.DisplayName;
        AssetDetailsText.Text = $"{item.TypeLabel} · {item.SizeLabel} · {item.OriginalFileName}";
        Title = $"Vista previa — {item.DisplayName}";

        // Any exception while configuring ends in the error panel instead of escaping the
        // constructor. One example is a relative path that new Uri rejects as not absolute.
        try
        {
            ConfigurePreview(item);
        }
        catch
        {
            ShowPreviewError("No se pudo preparar la vista previa. Descarga el archivo y ábrelo con una aplicación compatible.");
        }
    }

    private void ConfigurePreview(CloudAssetItem item)
    {
        if (item.MediaType == "image")
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the bitmap keeps no handle on the
            // temporary file and the close handler can delete it. Freeze then makes the bitmap
            // read-only.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(_temporaryPath, UriKind.Absolute);
            image.EndInit();
            image.Freeze();
            PreviewImage.Source = image;
            PreviewImage.Visibility = Visibility.Visible;
            PreviewStatusText.Text = "Imagen cargada desde una copia temporal protegida.";
            return;
        }

        // WebM is tested before the generic audio/video branch, so a WebM video never reaches the
        // media element.
        if (item.IsWebMVideo)
        {
            _useWebPreview = true;
            WebPreview.Visibility = Visibility.Visible;
            PreviewStatusText.Text = "Preparando reproducción WebM con Microsoft Edge…";
            return;
        }

        if (item.MediaType is "audio" or "video")
        {
            PreviewMedia.Source = new Uri(_temporaryPath, UriKind.Absolute);
            PreviewMedia.Visibility = Visibility.Visible;
            // The audio panel is shown only for audio, and the playback buttons are shown for both
            // audio and video.
            AudioPanel.Visibility = item.MediaType == "audio" ? Visibility.Visible : Visibility.Collapsed;
            MediaControls.Visibility = Visibility.Visible;
            PreviewStatusText.Text = "Preparando reproducción…";

            // Playback is requested from two places: ContentRendered, and the first MediaOpened
            // through this flag.
            _playWhenReady = true;
            ContentRendered += (_, _) => PreviewMedia.Play();
            return;
        }

        // Any media type other than image, audio or video ends here.
        ShowPreviewError("Este tipo de archivo no tiene una vista previa disponible.");
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (!_useWebPreview)
        {
            return;
        }

        try
        {
            // WebView2 user data goes in a fixed folder under the user's local application data.
            // CreateDirectory has no effect when the folder already exists.
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SelvaLix",
                "WebView2");
            Directory.CreateDirectory(userDataFolder);
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder);
            await WebPreview.EnsureCoreWebView2Async(environment);

            var core = WebPreview.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.WebMessageReceived += WebPreview_WebMessageReceived;
            core.SetVirtualHostNameToFolderMapping(
                PreviewHost,
                Path.GetDirectoryName(_temporaryPath)!,
                CoreWebView2HostResourceAccessKind.DenyCors);

            // The file name is percent-escaped so that spaces and reserved characters survive in
            // the URL, e.g. "clip 1.webm" becomes "clip%201.webm".
            var fileName = Uri.EscapeDataString(Path.GetFileName(_temporaryPath));
            var videoUrl = $"https://{PreviewHost}/{fileName}";
            // The inline page posts 'ready' once the video metadata loads and 'error' if the video
            // fails. WebPreview_WebMessageReceived turns these into status or error text.
            WebPreview.NavigateToString($$"""
<!doctype html>
<html lang="es">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width,initial-scale=1">
  <style>
    html,body { width:100%; height:100%; margin:0; overflow:hidden; background:#090b0e; }
    body { display:flex; align-items:center; justify-content:center; }
    video { width:100%; height:100%; object-fit:contain; background:#090b0e; }
  </style>
</head>
<body>
  <video id="player" controls playsinline preload="metadata">
    <source src="{{videoUrl}}" type="video/webm">
  </video>
  <script>
    const player = document.getElementById('player');
    player.addEventListener('loadedmetadata', () => chrome.webview.postMessage('ready'));
    player.addEventListener('error', () => chrome.webview.postMessage('error'));
  </script>
</body>
</html>
""");
        }
        catch
        {
            ShowPreviewError("No se pudo iniciar Microsoft Edge WebView2 para la vista previa.");
        }
    }

    private void WebPreview_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Any message other than the two strings the page sends is ignored.
        var message = e.TryGetWebMessageAsString();
        if (message == "ready")
        {
            PreviewStatusText.Text = "WebM listo. Usa los controles del reproductor para iniciar, pausar o avanzar.";
        }
        else if (message == "error")
        {
            ShowPreviewError("Microsoft Edge no pudo reproducir este WebM en la vista previa.");
        }
    }

    private void PreviewMedia_MediaOpened(object sender, RoutedEventArgs e)
    {
        PreviewStatusText.Text = "Reproducción lista. Usa los controles para pausar o reiniciar.";
        if (_playWhenReady)
        {
            _playWhenReady = false;
            PreviewMedia.Play();
        }
    }

    private void PreviewMedia_MediaEnded(object sender, RoutedEventArgs e)
    {
        // Stopping and rewinding to zero leaves the player ready to start again from the beginning
        // on Play.
        PreviewMedia.Stop();
        PreviewMedia.Position = TimeSpan.Zero;
        PreviewStatusText.Text = "Reproducción finalizada.";
    }

    private void PreviewMedia_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        ShowPreviewError("Windows no puede reproducir este formato o códec dentro de SelvaLix.");
    }

    /// <summary>
    /// Called from the constructor, the load handler and the media events. Stopping the media
    /// element is wrapped so that a failure there still lets the error panel appear.
    /// </summary>
    private void ShowPreviewError(string message)
    {
        try
        {
            PreviewMedia.Stop();
            PreviewMedia.Visibility = Visibility.Collapsed;
        }
        catch
        {
        }

        PreviewImage.Visibility = Visibility.Collapsed;
        WebPreview.Visibility = Visibility.Collapsed;
        AudioPanel.Visibility = Visibility.Collapsed;
        MediaControls.Visibility = Visibility.Collapsed;
        PreviewErrorText.Text = message;
        PreviewErrorPanel.Visibility = Visibility.Visible;
        PreviewStatusText.Text = "La descarga continúa disponible.";
    }

    private void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        PreviewMedia.Play();
        PreviewStatusText.Text = "Reproduciendo…";
    }

    private void PauseButton_Click(object sender, RoutedEventArgs e)
    {
        PreviewMedia.Pause();
        PreviewStatusText.Text = "Reproducción en pausa.";
    }

    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
        PreviewMedia.Stop();
        PreviewMedia.Position = TimeSpan.Zero;
        PreviewStatusText.Text = "Reproducción detenida.";
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Releases the media source and blanks the web view before deleting the file. Errors are
    /// swallowed at each stage, so closing never throws.
    /// </summary>
    private async void Window_Closed(object? sender, EventArgs e)
    {
        try
        {
            PreviewMedia.Stop();
            PreviewMedia.Source = null;
            WebPreview.CoreWebView2?.Navigate("about:blank");
            WebPreview.CoreWebView2?.ClearVirtualHostNameToFolderMapping(PreviewHost);
        }
        catch
        {
            // Media errors during close should not prevent temporary cleanup.
        }

        // A short pause after releasing the player and the page, which may still hold the file
        // open, before deleting it.
        await Task.Delay(350);
        try
        {
            if (File.Exists(_temporaryPath))
            {
                // Clearing the attributes first lets File.Delete remove a file that is marked
                // read-only.
                File.SetAttributes(_temporaryPath, FileAttributes.Normal);
                File.Delete(_temporaryPath);
            }
        }
        catch
        {
        }
    }
}
