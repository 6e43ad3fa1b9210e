using System.Globalization;

namespace SyreMex.App.Services;

/// <summary>Búsqueda por nombre compartida por la galería y los selectores de reto.</summary>
public static class CloudAssetSearch
{
    /// <summary>
    /// True si <paramref name="query"/> aparece en el nombre visible o en el nombre
    /// original del archivo. Búsqueda contenida e insensible a mayúsculas y acentos,
    /// con la cultura actual. Vacía no filtra.
    /// </summary>
    public static bool MatchesName(CloudAssetItem item, string? query)
    {
        var needle = query?.Trim();
        // A null, empty or whitespace-only query matches every item.
        if (string.IsNullOrEmpty(needle)) return true;

        // IgnoreNonSpace ignores accents, so "cafe" matches "Café"; both are compared with the
        // current culture's rules.
        var options = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
        var culture = CultureInfo.CurrentCulture.CompareInfo;
        return culture.IndexOf(item.DisplayName, needle, options) >= 0
            || culture.IndexOf(item.OriginalFileName, needle, options) >= 0;
    }
}
