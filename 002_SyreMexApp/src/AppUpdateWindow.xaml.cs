using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SyreMex.App.Services;

namespace SyreMex.App;

/// <summary>
/// Momento único entre encender el programa viejo y entregar el nuevo: baja,
/// instala y se reabre solo. Si algo sale mal, nunca deja al público con el
/// programa apagado.
/// </summary>
public partial class AppUpdateWindow : Window
{
    /// <summary>
    /// Set by the Closed handler so that later steps neither call Close on a closed window nor
    /// install after the person has left.
    /// </summary>
    private bool _closed;
    private readonly CancellationTokenSource _cancellation = new();
    private const string WebDownloadUrl = "https://tienda-descargas.example/#descargar";

    private AppUpdateWindow(AppUpdateManifest manifest)
    {
        InitializeComponent();
        StatusText.Text =
            $"Descargando la versión {manifest.Version} (tienes la {AppUpdateService.CurrentVersion}). " +
            "Al terminar se instala sola y SelvaLix se vuelve a abrir.";
        DetailText.Text = "0 de " + Megabytes(manifest.Bytes);
        // Closing the window by Skip or by the title bar cancels the download token, which makes
        // DownloadAsync end in OperationCanceledException or return early.
        Closed += (_, _) =>
        {
            _closed = true;
            _cancellation.Cancel();
        };
    }

    /// <summary>
    /// Close on an already closed window throws, and every exit path may run after Skip, so each
    /// one goes through this guard.
    /// </summary>
    private void CloseIfOpen()
    {
        if (!_closed)
        {
            Close();
        }
    }

    /// <summary>
    /// Devuelve false si no hubo actualización, si el servidor no se alcanzó o si
    /// la descarga falló: el llamador sigue siendo el programa viejo, intacto.
    /// </summary>
    public static async Task<bool> TryUpdateBeforeStartAsync()
    {
        // Every early false here happens before any window is shown, so the caller goes on with
        // the current version.
        if (!AppUpdateService.IsInstalledCopy())
        {
            return false; // una copia de prueba no se sustituye sola
        }

        AppUpdateManifest? manifest;
        try
        {
            // No token is passed, so this lookup cannot be cancelled; any exception it throws
            // counts as "no update".
            manifest = await AppUpdateService.FindNewerAsync(CancellationToken.None);
        }
        catch (Exception)
        {
            return false; // sin internet el programa viejo sigue funcionando
        }
        if (manifest == null)
        {
            return false;
        }

        var window = new AppUpdateWindow(manifest);
        window.Show();
        try
        {
            // Progress<T> posts back to the UI thread, so the controls can be set directly. The
            // value runs from 0 to 1, matching the bar's Maximum. With a value of 0.5 and 200 MB,
            // the text reads "100 MB de 200 MB".
            var progress = new Progress<double>(value =>
            {
                window.DownloadProgress.Value = value;
                window.DetailText.Text = Megabytes((long)(value * manifest.Bytes)) + " de " + Megabytes(manifest.Bytes);
            });
            var parcial = await AppUpdateService.DownloadAsync(manifest, progress, window._cancellation.Token);
            // A null result with the window closed may only mean the person skipped, so that case
            // returns quietly and only a real failure offers the web download.
            if (parcial == null && window._closed)
            {
                return false; // se salió la persona, el programa viejo sigue intacto
            }
            if (parcial == null)
            {
                // No se puede quedar en silencio cuando la descarga automática
                // se atora. Una cosa es no encontrar actualización y otra que no se
                // descargue; al segundo caso hay que decirle al público de frente.
                window.CloseIfOpen();
                SuggestWebDownload(manifest, "La descarga de la versión nueva no se pudo comprobar.");
                return false;
            }

            // Checked after the download because Skip can arrive after the last byte. Installing
            // at that point would replace the program against the person's choice.
            if (window._closed)
            {
                return false; // se salió la persona, el programa viejo sigue intacto
            }

            window.StatusText.Text = "Instalando la versión nueva…";
            // Once the installer starts, the copy can no longer be skipped.
            window.SkipButton.IsEnabled = false;
            AppUpdateService.StartSilentInstall(parcial);
            window.CloseIfOpen();
            return true; // el instalador cierra este programa y abre el nuevo
        }
        catch (OperationCanceledException)
        {
            // The window is already closed here, and no message is shown because leaving was the
            // person's own choice.
            return false; // la persona se salió, nada se quedó a medias
        }
        catch (HttpRequestException)
        {
            window.CloseIfOpen();
            SuggestWebDownload(manifest, "La descarga de la versión nueva se cortó varias veces.");
            return false;
        }
        catch (Exception)
        {
            window.CloseIfOpen();
            SuggestWebDownload(manifest, "No se pudo descargar la versión nueva.");
            return false;
        }
    }

    /// <summary>
    /// Falló la descarga automática: pregunta en vez de seguir en silencio, para que
    /// la persona pueda actualizarse de todas formas desde la página de descarga.
    /// La actualización sigue siendo un reemplazo encima que conserva las cuentas.
    /// </summary>
    private static void SuggestWebDownload(AppUpdateManifest manifest, string problem)
    {
        var answer = MessageBox.Show(
            $"{problem}\n\n" +
            $"Descarga la versión {manifest.Version} desde la web, tienda-descargas.example, " +
            "e instálala encima: tus cuentas y configuraciones se conservan.\n\n" +
            "¿Abrir ahora la página de descarga? Mientras tanto se abrirá la versión actual.",
            "SelvaLix",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // UseShellExecute is required for a URL, since it lets the shell open it in the
            // default browser rather than run it as a file.
            Process.Start(new ProcessStartInfo(WebDownloadUrl) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(
                "No se pudo abrir el navegador. Entra a https://tienda-descargas.example/#descargar",
                "SelvaLix",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Rounds to whole megabytes, so 1,572,864 bytes reads "2 MB" and anything under 0.5 MB reads
    /// "0 MB".
    /// </summary>
    private static string Megabytes(long bytes) => $"{bytes / 1024.0 / 1024.0:0} MB";

    private void SkipButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
