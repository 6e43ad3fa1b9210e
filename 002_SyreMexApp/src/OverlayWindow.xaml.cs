/*
 * Shows the active, overlay-enabled assignments of one group, or the active challenges, as a grid
 * of cards, and publishes that grid as a PNG. Both public constructors pass to one private
 * constructor, which filters the items once, restores the last saved design into the controls and
 * builds the first preview. Design_Changed and the colour picker then rebuild the preview from the
 * controls through CurrentDesign and RefreshPreview. Publishing renders the same preview surface
 * to a PNG, so the image matches what is on screen, and only then saves the design as the
 * overlay's last one.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SyreMex.App.Services;
using SyreMex.App.ViewModels;

namespace SyreMex.App;

/// <summary>
/// Overlay designer: lays out the active assignments of a game group, or the active challenges,
/// as a grid of cards, and publishes it as the PNG the overlay web page shows.
/// </summary>
public partial class OverlayWindow : Window
{
    /// <summary>The challenges have no group, so their overlay is stored under this fixed id.</summary>
    private static readonly Guid ChallengesOverlayId = new("5e1f6c0a-7a3d-4c52-9b1e-0c4f2d8a6b13");
    /// <summary>
    /// Also the fallback for ParseColor when a stored colour string cannot be parsed.
    /// </summary>
    private const string DefaultBackgroundColor = "#1F232A";

    /// <summary>
    /// Provides the last saved design per overlay id and the path of the published PNG.
    /// </summary>
    private readonly OverlayDesignService _designs = new();
    private readonly PermanentPublicUrlService _publicUrls;
    /// <summary>
    /// The filtered set is fixed at construction, so adding or removing entries in the source
    /// collection later does not change the preview.
    /// </summary>
    private readonly IReadOnlyList<AssignmentListItem> _items;
    private readonly Guid _overlayId;
    private readonly string _name;
    /// <summary>
    /// Makes BuildCard use the challenge thumbnail and title instead of the entity image and event
    /// name.
    /// </summary>
    private readonly bool _challenges;
    private string _backgroundColor = DefaultBackgroundColor;
    /// <summary>
    /// While true, Design_Changed does nothing. The constructor clears it only after restoring
    /// every control, then builds the preview once.
    /// </summary>
    private bool _loading = true;

    public OverlayWindow(GroupListItem group, ObservableCollection<AssignmentListItem> assignments, PermanentPublicUrlService publicUrls)
        : this(group.Id, group.Name, assignments, publicUrls, false)
    {
    }

    public OverlayWindow(ObservableCollection<AssignmentListItem> challenges, PermanentPublicUrlService publicUrls)
        : this(ChallengesOverlayId, "Retos", challenges, publicUrls, true)
    {
    }

    private OverlayWindow(Guid overlayId, string name, IEnumerable<AssignmentListItem> items, PermanentPublicUrlService publicUrls, bool challenges)
    {
        InitializeComponent();
        _overlayId = overlayId;
        _name = name;
        _publicUrls = publicUrls;
        _challenges = challenges;
        // Only what can fire in the LIVE is shown.
        _items = items.Where(item => item.IsActive && item.ShowInOverlay).ToArray();
        Title = "Overlay · " + name;
        HeaderText.Text = "Overlay de " + name;
        CountText.Text = $"{_items.Count} elemento(s) en el overlay.";

        // LoadLast can return null, so each setting falls back to its own default, such as 4 items
        // per row or an entity size of 96.
        var design = _designs.LoadLast(_overlayId);
        ItemsPerRowSlider.Value = design?.ItemsPerRow ?? 4;
        EntitySizeSlider.Value = design?.EntitySize ?? 96;
        GiftSizeSlider.Value = design?.GiftSize ?? 48;
        ItemGapSlider.Value = design?.ItemGap ?? 12;
        _backgroundColor = design?.BackgroundColor ?? DefaultBackgroundColor;
        TransparentCheckBox.IsChecked = design?.TransparentBackground ?? false;
        BlinkCheckBox.IsChecked = design?.BlinkEnabled ?? false;
        BlinkSecondsSlider.Value = design?.BlinkSeconds ?? 1.0;

        // When the public URL service is not ready, the box stays empty, copying is disabled and
        // the service's status is shown instead.
        var ready = _publicUrls.IsReady;
        UrlTextBox.Text = ready ? _publicUrls.PublicOverlayUrl(_overlayId) : string.Empty;
        CopyUrlButton.IsEnabled = ready;
        StatusText.Text = ready
            ? "Publica el overlay y añade su enlace como fuente de tipo «Enlace» en TikTok LIVE Studio."
            : _publicUrls.Status;
        _loading = false;
        RefreshPreview();
    }

    private void Design_Changed(object sender, RoutedEventArgs e)
    {
        if (!_loading) RefreshPreview();
    }

    private void ChooseBackgroundButton_Click(object sender, RoutedEventArgs e)
    {
        if (!WindowsColorPickerService.TryChooseColor(this, ParseColor(_backgroundColor), out var color)) return;
        // Stored as #RRGGBB with no alpha, so R=31, G=35, B=42 becomes "#1F232A".
        _backgroundColor = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        RefreshPreview();
    }

    /// <summary>
    /// Reads the controls afresh on each call. ItemsPerRow is truncated to an int and BlinkSeconds
    /// is rounded to one decimal, so 1.26 becomes 1.3.
    /// </summary>
    private OverlayDesign CurrentDesign() => new(
        _name,
        _backgroundColor,
        (int)ItemsPerRowSlider.Value,
        EntitySizeSlider.Value,
        GiftSizeSlider.Value,
        ItemGapSlider.Value,
        TransparentBackground: TransparentCheckBox.IsChecked == true,
        BlinkEnabled: BlinkCheckBox.IsChecked == true,
        BlinkSeconds: Math.Round(BlinkSecondsSlider.Value, 1));

    private void RefreshPreview()
    {
        var design = CurrentDesign();
        BackgroundSwatch.Background = new SolidColorBrush(ParseColor(design.BackgroundColor));
        BackgroundColorText.Text = design.BackgroundColor;
        BlinkSecondsText.Text = $"Cada {design.BlinkSeconds:0.0} s";
        // The transparent option overrides the chosen colour here, and so in the published PNG
        // too, because publishing renders this surface.
        PreviewSurface.Background = design.TransparentBackground ? Brushes.Transparent : new SolidColorBrush(ParseColor(design.BackgroundColor));
        // Half the gap here plus each card's half-gap margin gives a full ItemGap both between
        // cards and at the outer edges.
        PreviewSurface.Padding = new Thickness(design.ItemGap / 2);
        // Keeps the columns between 1 and the item count: 4 per row with 2 items gives 2 columns,
        // and 0 items gives 1.
        PreviewGrid.Columns = Math.Max(1, Math.Min(design.ItemsPerRow, Math.Max(1, _items.Count)));
        // The cards are rebuilt from scratch on every refresh.
        PreviewGrid.Children.Clear();
        foreach (var item in _items)
            PreviewGrid.Children.Add(BuildCard(item, design));
    }

    /// <summary>A card: the command image (or the challenge thumbnail), the gift below it and the event name.</summary>
    private UIElement BuildCard(AssignmentListItem item, OverlayDesign design)
    {
        var mainPath = _challenges ? item.ChallengeThumbnailPreviewPath : item.EntityImagePath;
        var mainFallback = _challenges ? item.ChallengeThumbnailIcon : item.EntityDisplayIcon;
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        // The main image uses EntitySize and the event image below it uses GiftSize.
        panel.Children.Add(BuildImage(mainPath, mainFallback, design.EntitySize));
        panel.Children.Add(BuildImage(item.EventImageUrl, item.EventIcon, design.GiftSize));
        // MaxWidth is the larger image plus 24, so sizes 96 and 48 give 120 and long names wrap
        // under the images.
        panel.Children.Add(new TextBlock
        {
            Text = _challenges ? item.ChallengeTitleSummary : item.EventName,
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = Math.Max(design.EntitySize, design.GiftSize) + 24,
            Margin = new Thickness(0, 4, 0, 0)
        });
        // The 0x99 alpha makes each card about 60% black, so the white text stays readable on a
        // transparent background.
        return new Border
        {
            Margin = new Thickness(design.ItemGap / 2),
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromArgb(0x99, 0x00, 0x00, 0x00)),
            Child = panel
        };
    }

    /// <summary>The image at a local path or web address, or the icon text when there is none.</summary>
    private static FrameworkElement BuildImage(string? path, string fallback, double size)
    {
        // When no image loads, the icon text is drawn at 60% of the size in a box of the same
        // size, keeping the card layout the same.
        var source = LoadImage(path);
        if (source is not null)
            return new Image { Source = source, Width = size, Height = size, Stretch = Stretch.Uniform };
        return new TextBlock
        {
            Text = fallback,
            FontSize = size * 0.6,
            Width = size,
            Height = size,
            Foreground = Brushes.White,
            TextAlignment = TextAlignment.Center
        };
    }

    private static ImageSource? LoadImage(string? path)
    {
        // A null or blank path gives null, which makes BuildImage use the icon text.
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            // A local file is checked first. Otherwise only absolute http or https addresses are
            // loaded, and any other scheme gives null.
            if (File.Exists(path))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // Loaded into memory, so the file is not kept locked.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(Path.GetFullPath(path));
                bitmap.EndInit();
                // Freezing makes the bitmap unmodifiable and usable from other threads.
                bitmap.Freeze();
                return bitmap;
            }

            return Uri.TryCreate(path, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"
                ? new BitmapImage(uri)
                : null;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException or UnauthorizedAccessException)
        {
            // Only these exception types become "no image", so a bad path shows the icon; other
            // exceptions propagate.
            return null;
        }
    }

    /// <summary>Renders the preview to the published PNG and stores the design as the overlay's last one.</summary>
    private void PublishButton_Click(object sender, RoutedEventArgs e)
    {
        // With no items nothing is rendered or written, and the saved design is left unchanged.
        if (_items.Count == 0)
        {
            MessageBox.Show(this, "No hay elementos activos para el overlay.", "Overlay vacío", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Forces layout so ActualWidth and ActualHeight reflect the cards just built.
            PreviewSurface.UpdateLayout();
            var width = (int)Math.Ceiling(PreviewSurface.ActualWidth);
            var height = (int)Math.Ceiling(PreviewSurface.ActualHeight);
            // Sizes are rounded up and kept at least 1 because the bitmap needs positive
            // dimensions. At 96 DPI, one pixel equals one layout unit.
            var bitmap = new RenderTargetBitmap(Math.Max(1, width), Math.Max(1, height), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(PreviewSurface);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));

            var path = _designs.PublishedImagePath(_overlayId, null);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Written beside the target and moved over it, so the page never reads half a file.
            var temporaryPath = path + ".tmp";
            using (var stream = File.Create(temporaryPath))
                encoder.Save(stream);
            // Replaces any earlier PNG in one step.
            File.Move(temporaryPath, path, overwrite: true);
            // The design is saved only after the PNG is in place, so a failed write keeps the
            // previous last design.
            _designs.SaveLast(_overlayId, CurrentDesign());
            SaveFeedback.Show(this, "Overlay publicado");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and permission errors are shown to the user; other exceptions propagate.
            MessageBox.Show(this, ex.Message, "No se pudo publicar el overlay", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CopyUrlButton_Click(object sender, RoutedEventArgs e)
    {
        // The box is empty when the public URL service was not ready, so nothing is copied.
        if (string.IsNullOrWhiteSpace(UrlTextBox.Text)) return;
        Clipboard.SetText(UrlTextBox.Text);
        SaveFeedback.Show(this, "Enlace copiado");
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private static Color ParseColor(string value)
    {
        // An unparseable string falls back to the default background colour instead of failing.
        try { return (Color)ColorConverter.ConvertFromString(value); }
        catch (FormatException) { return (Color)ColorConverter.ConvertFromString(DefaultBackgroundColor); }
    }
}
