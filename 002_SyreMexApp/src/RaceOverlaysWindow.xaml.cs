using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SyreMex.App.Services;

namespace SyreMex.App;

/// <summary>
/// Ventana «Overlays de la Carrera»: lista los overlays para TikTok LIVE Studio, cada uno
/// con su tamaño recomendado y su enlace para copiar, y una vista previa dentro de un
/// WebView2 de la capa seleccionada.
/// </summary>
public partial class RaceOverlaysWindow : Window
{
    /// <summary>Ancho máximo de la previa; el overlay se reduce si lo supera (nunca se amplía por encima de su tamaño real).</summary>
    private const double PreviewWidth = 780;
    private const double PreviewHeight = 620;

    private static readonly Brush SelectedBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xCF, 0x33));

    private readonly IReadOnlyList<(RobloxRaceLayer Layer, string Url)> _layers;
    private readonly string _layerFolder;
    private readonly List<Border> _cards = new();
    private bool _previewReady;
    private int _selected;

    /// <param name="layers">
    /// Overlays a ofrecer, cada uno con su propio enlace. Un enlace vacío quiere decir que
    /// aún no hay dirección pública y su botón de copiar se deja desactivado.
    /// </param>
    /// <param name="game">Etiqueta del juego para el título de la ventana.</param>
    /// <param name="layerFolder">Carpeta del host con las capas (<c>race</c> o <c>sopa</c>).</param>
    /// <param name="players">Cómo llama a los participantes la vista previa.</param>
    public RaceOverlaysWindow(IReadOnlyList<(RobloxRaceLayer Layer, string Url)> layers,
        string game = "Carrera", string layerFolder = "race", string players = "pilotos")
    {
        InitializeComponent();
        _layers = layers;
        _layerFolder = layerFolder;
        Title = "Overlays · " + game + " DLG";
        HeaderText.Text = "Overlays de la " + game;
        PreviewHint.Text = "Vista previa con datos de ejemplo. En el LIVE se ven los "
            + players + " y regalos reales.";

        // Whitespace-only links count as missing, which matches how each card's copy button is
        // enabled.
        var anyLink = layers.Any(item => !string.IsNullOrWhiteSpace(item.Url));
        StatusText.Text = anyLink
            ? "Cada overlay es una fuente de tipo «Enlace» en TikTok LIVE Studio: copia su " +
              "enlace y pégalo en Añadir fuente → Enlace. Muestran los nombres sin los " +
              "«###» del filtro de Roblox y la foto de los " + players + ". " +
              "Pulsa una tarjeta para ver su vista previa."
            : "La dirección pública de esta PC todavía no está lista: espera unos segundos " +
              "y vuelve a abrir esta ventana para copiar los enlaces.";

        for (var index = 0; index < layers.Count; index++)
        {
            LayersPanel.Children.Add(BuildCard(index));
        }

        Loaded += Window_Loaded;
        // The WebView2 is disposed only when the window closes. Switching cards reuses the same
        // browser instance.
        Closed += (_, _) => PreviewView.Dispose();
    }

    /// <summary>Una tarjeta por overlay: descripción, tamaño recomendado y su propio enlace para copiar.</summary>
    private Border BuildCard(int index)
    {
        var (layer, url) = _layers[index];
        var muted = (Brush)FindResource("MutedTextBrush");

        var header = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var icon = new Border
        {
            Width = 38, Height = 38,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(9),
            Background = (Brush)FindResource("SurfaceRaisedBrush"),
            Child = new TextBlock
            {
                Text = layer.Icon, FontSize = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        header.Children.Add(icon);

        var texts = new StackPanel();
        texts.Children.Add(new TextBlock { Text = layer.Name, FontSize = 15, FontWeight = FontWeights.SemiBold });
        texts.Children.Add(new TextBlock
        {
            Text = $"{layer.Description} Tamaño recomendado: {layer.Width} × {layer.Height}.",
            Foreground = muted,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        });
        Grid.SetColumn(texts, 1);
        header.Children.Add(texts);

        var field = new Grid();
        field.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        field.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var box = new TextBox { Text = url, IsReadOnly = true, Margin = new Thickness(0, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center };
        field.Children.Add(box);

        var copy = new Button { Content = "Copiar", Tag = url, IsEnabled = !string.IsNullOrWhiteSpace(url) };
        copy.Click += CopyButton_Click;
        Grid.SetColumn(copy, 1);
        field.Children.Add(copy);

        var panel = new StackPanel();
        panel.Children.Add(header);
        panel.Children.Add(field);

        // Pulsar la tarjeta muestra la vista previa de su capa.
        var card = new Border { Style = (Style)FindResource("OverlayCard"), Child = panel, Tag = index };
        card.MouseLeftButtonUp += Card_MouseLeftButtonUp;
        _cards.Add(card);
        return card;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Primero marca la primera tarjeta y dimensiona la previa; la navegación llega
        // cuando WebView2 esté listo.
        Select(0);

        try
        {
            var userData = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "SelvaLix", "WebView2");
            // The user-data folder must exist before the WebView2 environment is created in it.
            // The same per-user folder is reused every time a window is opened.
            Directory.CreateDirectory(userData);
            var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, userData);
            await PreviewView.EnsureCoreWebView2Async(environment);
            var settings = PreviewView.CoreWebView2.Settings;
            settings.AreDevToolsEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = false;
            // The flag is set only once every setting is applied, so nothing navigates before
            // then.
            _previewReady = true;
            // This re-selects whatever card is current now rather than card 0. The user may have
            // clicked another card while the await was running.
            Select(_selected);
        }
        catch
        {
            // The window may have closed while the await was pending. In that case its controls
            // are no longer touched.
            if (IsLoaded)
            {
                PreviewView.Visibility = Visibility.Collapsed;
                PreviewError.Text = "No se pudo mostrar la vista previa (Microsoft Edge WebView2). Los enlaces funcionan igual.";
                PreviewError.Visibility = Visibility.Visible;
            }
        }
    }

    private void Card_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The Tag holds the card's position in _layers, which BuildCard assigns.
        if (sender is Border { Tag: int index })
        {
            Select(index);
        }
    }

    private void Select(int index)
    {
        // With an empty layer list, Select(0) from Window_Loaded returns here. The preview then
        // stays unsized and blank.
        if (index < 0 || index >= _layers.Count)
        {
            return;
        }

        _selected = index;
        for (var i = 0; i < _cards.Count; i++)
        {
            // Unselected cards go back to the themed brush from the OverlayCard style, so a
            // previous highlight is cleared.
            _cards[i].BorderBrush = i == index ? SelectedBrush : (Brush)FindResource("BorderBrush");
            _cards[i].BorderThickness = new Thickness(i == index ? 2 : 1);
        }

        var layer = _layers[index].Layer;
        PreviewTitle.Text = layer.Icon + " " + layer.Name;

        // La previa conserva la proporción de la capa y se reduce para caber, sin ampliarse.
        var zoom = Math.Min(1, Math.Min(PreviewWidth / layer.Width, PreviewHeight / layer.Height));
        PreviewView.Width = Math.Round(layer.Width * zoom);
        PreviewView.Height = Math.Round(layer.Height * zoom);

        // Until WebView2 is ready, only the highlight and the size are updated. Window_Loaded
        // calls Select again to navigate.
        if (!_previewReady)
        {
            return;
        }

        // The zoom is passed to the page so it can scale its own content to the reduced box.
        // Invariant culture keeps a decimal point, for example "0.406", instead of a comma under a
        // Spanish locale.
        PreviewView.CoreWebView2.Navigate(
            $"http://127.0.0.1:5015/layers/{_layerFolder}/{layer.Key}?preview&zoom="
            + zoom.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        // An empty link is ignored here as well, even though its button is already disabled.
        if (sender is not Button { Tag: string url } || url.Length == 0)
        {
            return;
        }

        Clipboard.SetText(url);
        StatusText.Text = "Enlace copiado. En TikTok LIVE Studio: Añadir fuente → Enlace → " +
                          "pégalo y ajusta el tamaño al recomendado.";
    }
}
