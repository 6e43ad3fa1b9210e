/*
 * Wraps one chosen alert media file for display, taking a name, type label and video flag from the
 * path. It notifies the UI when its preview image arrives later.
 */
using System.Windows.Media;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.IO;
using SyreMex.App.Services;

namespace SyreMex.App;

public sealed class AlertMediaOptionItem : INotifyPropertyChanged
{
    /// <summary>
    /// With no display name, a name such as "intro--0123456789abcdef" becomes "intro".
    /// </summary>
    private static readonly Regex CacheSuffix=new("--[0-9a-f]{16}$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
    private ImageSource? _previewSource;
    public AlertMediaOptionItem(string path,CloudMediaReference? reference=null,string? displayName=null,ImageSource? previewSource=null)
    {
        // Video is judged only by extension, so ".webm", ".mp4", ".m4v" and ".mov" count, and
        // every other extension gets the image icon.
        Path=path;Reference=reference;var raw=System.IO.Path.GetFileNameWithoutExtension(path);DisplayName=string.IsNullOrWhiteSpace(displayName)?CacheSuffix.Replace(raw,string.Empty):displayName;ExtensionLabel=System.IO.Path.GetExtension(path).TrimStart('.').ToUpperInvariant();IsVideo=System.IO.Path.GetExtension(path).ToLowerInvariant() is ".webm" or ".mp4" or ".m4v" or ".mov";_previewSource=previewSource;
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    public string Path{get;}public CloudMediaReference? Reference{get;set;}public string DisplayName{get;}public string ExtensionLabel{get;}public bool IsVideo{get;}public string Icon=>IsVideo?"▶":"▧";
    /// <summary>
    /// Raises the change only for a different instance, so an asynchronously loaded preview
    /// refreshes the bound thumbnail.
    /// </summary>
    public ImageSource? PreviewSource{get=>_previewSource;set{if(ReferenceEquals(_previewSource,value))return;_previewSource=value;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(PreviewSource)));}}
}
