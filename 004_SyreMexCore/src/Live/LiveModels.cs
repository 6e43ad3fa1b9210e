/*
 * Defines the two streaming platforms, the kinds of audience activity, a streamer profile with an
 * optional room id, and one event record that carries any activity kind with its quantity, coin
 * value, actor details and viewer flags.
 */
namespace SyreMex.Core.Live;

public enum LivePlatform
{
    TikTok = 0,
    Kick = 1
}

public enum LiveEventType
{
    Gift = 0,
    Like = 1,
    Follow = 2,
    Chat = 3,
    TapBatch = 4,
    ViewerJoined = 5,
    Share = 6,
    Subscription = 7,
    SubscriptionGift = 8,
    Reward = 9
}

public sealed record LiveProfile(
    string RequestedHandle,
    string DisplayName,
    Uri AvatarUri,
    string? RoomId = null);

public sealed record NormalizedLiveEvent(
    Guid EventId,
    LiveEventType Type,
    string TriggerKey,
    int Quantity,
    int Coins,
    bool IsFinal,
    string? ActorSessionId,
    string DisplayName,
    Uri AvatarUri,
    string? Message,
    DateTimeOffset ReceivedAt,
    bool IsFollower = false,
    string? UserHandle = null,
    bool IsFriend = false,
    bool IsSuperFan = false,
    bool IsTopDonor = false);
