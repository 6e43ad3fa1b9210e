/*
 * Holds a Kick channel link's state, identity, relay secret and subscription time.
 */
namespace SyreMex.App.Services;

public sealed record KickLinkStatus(bool Linked, string ChannelSlug, string DisplayName, string RelaySecret, DateTimeOffset? SubscribedAt);
