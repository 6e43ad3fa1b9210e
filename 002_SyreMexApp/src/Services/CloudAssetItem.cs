/*
 * Describes one cloud media asset and derives its display labels and icon from the stored
 * metadata. It also holds a thumbnail image that raises PropertyChanged when assigned, so bound
 * views refresh.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace SyreMex.App.Services;

public sealed record CloudAssetItem(
    string Id,
    string Scope,
    string DisplayName,
    string OriginalFileName,
    string MediaType,
    string MimeType,
    string Extension,
    long SizeBytes,
    DateTimeOffset CreatedAt,
    string ContentUrl) : INotifyPropertyChanged
{
    /// <summary>
    /// A media type other than image, video or audio is shown as its raw string.
    /// </summary>
    public string TypeLabel => MediaType switch
    {
        "image" => "Imagen",
        "video" => "Video",
        "audio" => "Audio",
        _ => MediaType
    };

    /// <summary>
    /// Below 1 MiB the size is shown in KB with a floor of 1, so 300 bytes shows "1 KB". Larger
    /// sizes are shown in MB with one decimal, so 5,242,880 bytes shows "5.0 MB".
    /// </summary>
    public string SizeLabel => SizeBytes < 1024 * 1024
        ? $"{Math.Max(1, SizeBytes / 1024d):N0} KB"
        : $"{SizeBytes / 1024d / 1024d:N1} MB";

    /// <summary>
    /// The instant is converted to the machine's local time before formatting with a fixed
    /// day-first pattern.
    /// </summary>
    public string DateLabel => CreatedAt.LocalDateTime.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture);
    public string Icon => MediaType switch { "image" => "▧", "video" => "▶", "audio" => "♫", _ => "◆" };
    /// <summary>
    /// Any scope value other than "official" is labelled as the user's own library.
    /// </summary>
    public string ScopeLabel => Scope == "official" ? "Biblioteca oficial" : "Mi biblioteca";
    /// <summary>WPF's MediaElement can't play WebM; previews play it through WebView2.</summary>
    public bool IsWebMVideo => MediaType == "video" && Extension.Equals("webm", StringComparison.OrdinalIgnoreCase);
    public event PropertyChangedEventHandler? PropertyChanged;

    private ImageSource? _thumbnailSource;
    [JsonIgnore]
    public ImageSource? ThumbnailSource
    {
        get => _thumbnailSource;
        set
        {
            // Reassigning the same image instance raises no event, which avoids redundant binding
            // refreshes.
            if (ReferenceEquals(_thumbnailSource, value))
                return;
            _thumbnailSource = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ThumbnailSource)));
        }
    }
}
