using SyreMex.Core.Live;

namespace SyreMex.App.Services;

/// <summary>
/// Picks the event name and image an alert shows for the live event that fired it.
/// </summary>
public static class LiveAlertEventPresentation
{
    /// <summary>
    /// Name and image shown in the alert; ImagePath is null when there is none.
    /// </summary>
    public sealed record Result(string Name, string? ImagePath);

    /// <summary>
    /// A "Gift" alert, or a "Coins" alert fired by a gift inside its coin range, shows the gift the
    /// viewer really sent, found in the catalog by the event's TriggerKey. Anything else, or a gift
    /// missing from the catalog, shows the assignment's own event name and image.
    /// </summary>
    public static Result Resolve(
        string eventType,
        string eventName,
        string? eventImageUrl,
        int minimumCoins,
        int maximumCoins,
        NormalizedLiveEvent liveEvent,
        IReadOnlyList<GiftCatalogItem> gifts)
    {
        var fallback = new Result(eventName, eventImageUrl);
        if (liveEvent.Type != LiveEventType.Gift) return fallback;

        var sentGift = eventType switch
        {
            "Gift" => true,
            "Coins" => liveEvent.Coins >= minimumCoins && liveEvent.Coins <= maximumCoins,
            _ => false
        };
        if (!sentGift) return fallback;

        var gift = gifts.FirstOrDefault(item =>
            string.Equals(item.Id, liveEvent.TriggerKey, StringComparison.OrdinalIgnoreCase));
        // A gift without its own icon keeps the assignment's image.
        return gift is null
            ? fallback
            : new Result(gift.Name, gift.ImageUrl ?? eventImageUrl);
    }
}
