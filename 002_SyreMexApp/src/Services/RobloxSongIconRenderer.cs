using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SyreMex.App.Services;

/// <summary>The song-title activity image: the title in upper-case Arial Black, yellow with a dark
/// outline, centred on a transparent 256-px square and fitted into its 92% safe area. Short titles may
/// grow taller than the uniform fit, up to <see cref="MaxStretch"/>. Rendered into a per-user cache.
/// Names wrap at word boundaries before they rasterize.</summary>
// [RC:20260724153000-aa13]
public static class RobloxSongIconRenderer
{
    /// <summary>
    /// Frozen brushes can be shared across renders and threads.
    /// </summary>
    private static readonly Brush Gold = Frozen(new SolidColorBrush(Color.FromRgb(255, 212, 59)));
    private static readonly Brush Outline = Frozen(new SolidColorBrush(Color.FromRgb(24, 27, 36)));

    private const int Size = 256;

    /// <summary>Share of the canvas the text may cover.</summary>
    private const double Fill = 0.92;

    /// <summary>How far the vertical scale may exceed the uniform fit, so short titles grow taller to
    /// fill the safe area.</summary>
    private const double MaxStretch = 2.4;

    private const double OutlineThickness = 12;

    private static readonly Typeface Face = new(new FontFamily("Arial Black"), FontStyles.Normal,
        FontWeights.Black, FontStretches.Normal);

    /// <summary>The per-user cache directory for the renders, inside LocalApplicationData.</summary>
    // [RC:20260724223530-d3fa]
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SelvaLix", "catalog-cache", "roblox_song_icons");

    public static string PathFor(string actionKey) => Path.Combine(Folder, actionKey + ".png");

    /// <summary>Renders an image for every track with an action key and no bundled icon. Only re-renders
    /// when the title changed — an image already produced for the same title is simply reused.</summary>
    public static void EnsureIcons(IEnumerable<RobloxTrack> events, Func<string, bool> hasBundledIcon)
    {
        foreach (var track in events)
        {
            // Tracks with no or an empty action key, or with a bundled icon, get no render.
            if (track.ActionKey is not { Length: > 0 } key || hasBundledIcon(key)) continue;
            var title = track.DisplayName.Trim();
            var path = PathFor(key);
            var stamp = Path.ChangeExtension(path, ".txt");   // the title the rendered image was drawn from
            try
            {
                // An image is reused only when both the image and its stamp exist and the stamp
                // matches the trimmed title exactly.
                if (File.Exists(path) && File.Exists(stamp) && File.ReadAllText(stamp) == title) continue;
                Directory.CreateDirectory(Folder);
                var bytes = Render(title);
                File.WriteAllBytes(path + ".tmp", bytes);         // atomic swap: a reader never sees a half file
                File.Move(path + ".tmp", path, overwrite: true);
                // The stamp is written last, so a failed render or move leaves an old or missing
                // stamp, and the image is redrawn on the next run.
                File.WriteAllText(stamp, title);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // a cache that can't be (re)written costs nothing — the last image stays
            }
        }
    }

    /// <summary>The wrap the image shows: a single word under 7 characters stays one line, a longer one
    /// splits in half with a hyphen; several words up to 8 characters in all stay one line, otherwise they
    /// split at the word boundary that keeps the longer of the two lines shortest.</summary>
    // [RC:20260726161500-ef32]
    public static IReadOnlyList<string> Lines(string title)
    {
        // Upper-casing follows the current culture, so the same title can wrap and render
        // differently under different cultures.
        var words = title.ToUpper(CultureInfo.CurrentCulture)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A blank or all-space title falls back to a fixed label.
        if (words.Length == 0) return new[] { "MÚSICA" };
        if (words.Length == 1)
        {
            // a lone long token (e.g. "HEARTBREAKER") splits with a hyphen: "HEARTB-","REAKER"
            var only = words[0];
            if (only.Length < 7) return new[] { only };
            // The first half gets the extra character on odd lengths, so 7 letters split as 4 plus
            // a hyphen, then 3.
            var cut = (only.Length + 1) / 2;
            return new[] { only[..cut] + "-", only[cut..] };
        }
        var whole = string.Join(' ', words);
        // The 8-character limit counts the joining spaces.
        if (whole.Length <= 8) return new[] { whole };          // short title — one line
        var split = 1;
        var best = int.MaxValue;
        for (var i = 1; i < words.Length; i++)
        {
            var width = Math.Max(string.Join(' ', words[..i]).Length, string.Join(' ', words[i..]).Length);
            // Strict comparison keeps the earliest split when two splits give equal widths.
            if (width < best) { best = width; split = i; }
        }
        return new[] { string.Join(' ', words[..split]), string.Join(' ', words[split..]) };
    }

    /// <summary>Renders the 256x256 PNG: transparent background, yellow upper-case lines with a dark
    /// outline, fitted uniformly into the 92% safe area and stretched vertically up to
    /// <see cref="MaxStretch"/>.</summary>
    public static byte[] Render(string title)
    {
        var lines = Lines(title);
        var text = new GeometryGroup();
        for (var i = 0; i < lines.Count; i++)
        {
            var line = new FormattedText(lines[i], CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                Face, 100, Brushes.Black, 1.0).BuildGeometry(new Point(0, i * 100 * Fill));
            // This centres each line on its own, so lines of different widths share one vertical
            // axis before the group is centred.
            line.Transform = new TranslateTransform(-(line.Bounds.Left + line.Bounds.Width / 2), 0);  // each line centers on x=0
            text.Children.Add(line);
        }
        // Geometry bounds exclude the outline, so the outline's width comes off the safe span.
        var bounds = text.Bounds;
        var span = Size * Fill - OutlineThickness;          // 223.52
        var fit = Math.Min(span / bounds.Width, span / bounds.Height);
        // The vertical scale never drops below the uniform fit and never exceeds either the safe
        // height or 2.4 times the fit. For example, a wide line with fit 1.0 and span/height 3.0
        // gets a vertical scale of 2.4.
        var stretch = Math.Max(fit, Math.Min(span / bounds.Height, fit * MaxStretch));
        var transform = new TransformGroup();
        // The order matters: centre the group on the origin, scale it about that point, then move
        // it to the canvas centre. Any other order would shift the text off-centre.
        transform.Children.Add(new TranslateTransform(-(bounds.Left + bounds.Width / 2),
                                                      -(bounds.Top + bounds.Height / 2)));
        transform.Children.Add(new ScaleTransform(fit, stretch));
        transform.Children.Add(new TranslateTransform(Size / 2.0, Size / 2.0));
        text.Transform = transform;

        // the outline first, then the yellow face over it
        var drawing = new DrawingVisual();
        using (var ctx = drawing.RenderOpen())
        {
            // The stroke extends half its thickness beyond each edge, which is why the full
            // thickness is taken off the span.
            ctx.DrawGeometry(null, new Pen(Outline, OutlineThickness) { LineJoin = PenLineJoin.Round }, text);
            ctx.DrawGeometry(Gold, null, text);
        }
        // At 96 DPI, one drawing unit is one pixel, so the 256-unit layout fills the bitmap
        // exactly.
        var bitmap = new RenderTargetBitmap(Size, Size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>Freezes a brush so it can be shared.</summary>
    private static Brush Frozen(Brush brush) { brush.Freeze(); return brush; }
}
