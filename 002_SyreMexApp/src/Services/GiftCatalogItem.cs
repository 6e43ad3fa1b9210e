/*
 * Gift catalog entry with a fixed icon and a formatted coin summary.
 */
namespace SyreMex.App.Services;

public sealed record GiftCatalogItem(
    string Id,
    string Name,
    int Coins,
    string? ImageUrl)
{
    public string Icon => "🎁";
    public string Summary => $"{Coins:N0} monedas · ID {Id}";
};
