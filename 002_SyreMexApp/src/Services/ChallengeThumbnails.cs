using System.IO;
using SyreMex.App.ViewModels;

namespace SyreMex.App.Services;

public static class ChallengeThumbnails
{
    /// <summary>
    /// Imagen para la fila del juego. Para un vídeo no se mete el archivo
    /// entero como miniatura: se usa la miniatura de la nube.
    /// </summary>
    public static string? ResolveForMenu(AssignmentListItem challenge)
    {
        // With no media, the row has no image.
        var media = challenge.FirstAlertMedia();
        if (media is null) return null;
        // Non-video files, including paths with no extension, are used directly as the image.
        if (!IsVideo(media.Path)) return media.Path;
        return CloudThumbnailService.Shared.ThumbnailFile(media.Reference);
    }

    private static bool IsVideo(string path)
    {
        // The extension check ignores case, so ".MP4" is treated as video.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".webm" or ".mp4" or ".m4v" or ".mov";
    }
}
