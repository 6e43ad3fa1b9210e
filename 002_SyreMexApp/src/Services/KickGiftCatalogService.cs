/*
 * Keeps a list of Kick gifts by merging a read-only catalog shipped beside the executable with a
 * writable catalog of gifts seen at runtime. Load reads both files, keeps the shipped entry when a
 * name appears in both, and sorts the result. AsCatalogItems turns that list into display items.
 * Remember adds or updates writable entries only for names the shipped file lacks, and writes
 * under a lock through a temporary file. Read failures give empty lists instead of exceptions.
 */
using System.IO;
using System.Text.Json;

namespace SyreMex.App.Services;

public sealed class KickGiftCatalogService
{
    private readonly object _gate = new();
    private const int MaximumGifts = 400;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    public string CatalogFilePath => AccountProfileStorage.ProjectPath("SyreMex", "kick-gifts.json");
    private static string ShippedCatalogPath => Path.Combine(AppContext.BaseDirectory, "Catalogs", "kick_gifts.json");

    public static string IconFileName(string giftName)
    {
        // Trims, lowercases, then swaps each non-letter-or-digit for an underscore, so " Hype
        // Train! " becomes "hype_train_.png".
        var slug = new string(giftName.Trim().ToLowerInvariant().Select(character => char.IsLetterOrDigit(character) ? character : '_').ToArray());
        return slug + ".png";
    }

    public static string? IconPath(string giftName)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Catalogs", "kick_gift_icons", IconFileName(giftName));
        return File.Exists(path) ? path : null;
    }

    public static string? KicksIconPath()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Catalogs", "kick_gift_icons", "kicks.png");
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// N0 adds culture group separators, so 1500 gives "1,500 Kicks" in en-US, and only exactly 1
    /// is singular.
    /// </summary>
    public static string AmountLabel(int coins) => coins == 1 ? "1 Kick" : $"{coins:N0} Kicks";


    public IReadOnlyList<GiftCatalogItem> AsCatalogItems()
    {
        // Every item gets the shared kicks icon, not the per-gift icon from IconPath.
        return Load().Select(gift => new GiftCatalogItem(gift.Name, AmountLabel(gift.Coins), gift.Coins, KicksIconPath())).ToArray();
    }

    public IReadOnlyList<KickGift> Load()
    {
        var merged = new List<KickGift>(ReadFile(ShippedCatalogPath));
        // Names compare case-insensitively, so a user entry "Rose" is skipped when the shipped
        // file has "rose".
        var knownNames = new HashSet<string>(merged.Select(gift => gift.Name), StringComparer.CurrentCultureIgnoreCase);
        foreach (var gift in ReadFile(CatalogFilePath))
        {
            if (knownNames.Add(gift.Name)) merged.Add(gift);
        }
        // Highest coin value comes first, and ties are ordered by name.
        return merged
            .OrderByDescending(gift => gift.Coins)
            .ThenBy(gift => gift.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    private static IReadOnlyList<KickGift> ReadFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return Array.Empty<KickGift>();
            var decoded = JsonSerializer.Deserialize<List<KickGift>>(File.ReadAllText(path), JsonOptions);
            // A JSON literal null yields an empty list, and entries with blank names are dropped.
            return decoded?.Where(gift => !string.IsNullOrWhiteSpace(gift.Name)).ToArray() ?? Array.Empty<KickGift>();
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or JsonException)
        {
            return Array.Empty<KickGift>();
        }
    }

    public void Remember(string name, int coins)
    {
        var clean = name.Trim();
        if (clean.Length == 0) return;
        // Shipped names are never stored, since Load would ignore them anyway.
        if (ReadFile(ShippedCatalogPath).Any(gift => string.Equals(gift.Name, clean, StringComparison.CurrentCultureIgnoreCase))) return;
        // The lock covers the whole read-modify-write, so concurrent calls on this instance don't
        // drop each other's updates.
        lock (_gate)
        {
            var gifts = ReadFile(CatalogFilePath).ToList();
            var existing = gifts.FindIndex(gift => string.Equals(gift.Name, clean, StringComparison.CurrentCultureIgnoreCase));
            // An existing entry's coins only grow (stored 100 and new 50 keep 100), new entries
            // clamp negatives to 0, and LastSeenUtc is always refreshed.
            var replacement = new KickGift(clean, existing >= 0 ? Math.Max(gifts[existing].Coins, coins) : Math.Max(0, coins), DateTime.UtcNow);
            if (existing >= 0) gifts[existing] = replacement;
            else gifts.Add(replacement);
            // Past 400 entries, the 400 most recently seen are kept.
            if (gifts.Count > MaximumGifts) gifts = gifts.OrderByDescending(gift => gift.LastSeenUtc).Take(MaximumGifts).ToList();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CatalogFilePath)!);
                // Writing a .tmp file and then moving it over the target means a crash never
                // leaves a half-written catalog.
                var temporaryPath = CatalogFilePath + ".tmp";
                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(gifts, JsonOptions));
                File.Move(temporaryPath, CatalogFilePath, overwrite: true);
            }
            catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
            {
                // A gift catalog should never interrupt studio or gameplay use.
            }
        }
    }
}
