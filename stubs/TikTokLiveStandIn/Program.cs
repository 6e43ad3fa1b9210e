/*
 * Stand-in for the TikTok LIVE helper process that ProcessTikTokEventBridge starts (TikTok LIVE can't
 * be reached here). It takes the handle as its argument, prints {"kind":"status","state":"Connected",
 * "roomId":"..."}, naming one new LIVE room per run, and then one LiveEventJson event line on stdout
 * for each line typed on stdin; it ends when stdin ends. Point the app at its build output with
 * SYREMEX_TIKTOK_HELPER=<path of TikTokLiveHelper>.
 *
 * Input lines, optionally led by @viewer (default "viewer") and by +follower, +friend, +superfan or
 * +topdonor:
 *   gift KEY [COUNT] [COINS_EACH]   like [COUNT]   chat TEXT   follow   share   join   status STATE
 * Unknown or malformed lines are reported on stderr.
 */
using System.Text;
using SyreMex.Core.Live;

Console.OutputEncoding = new UTF8Encoding(false);
var handle = args.Length > 0 ? args[0].Trim().TrimStart('@') : string.Empty;
if (handle.Length == 0)
{
    Console.WriteLine(LiveEventJson.StatusLine(LiveConnectionState.InvalidHandle));
    return 2;
}
Console.Error.WriteLine($"Stand-in of TikTok LIVE for @{handle}: type events, one per line.");
var roomId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
Console.WriteLine(LiveEventJson.StatusLine(LiveConnectionState.Connected, roomId));

string? line;
while ((line = Console.ReadLine()) is not null)
{
    var words = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
    var user = "viewer";
    var flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var index = 0;
    for (; index < words.Length && words[index][0] is '@' or '+'; index++)
    {
        if (words[index][0] == '@') user = words[index][1..];
        else flags.Add(words[index][1..]);
    }
    if (index == words.Length) continue;

    var command = words[index].ToLowerInvariant();
    var rest = words[(index + 1)..];
    if (command == "status")
    {
        if (rest.Length == 1 && Enum.TryParse<LiveConnectionState>(rest[0], true, out var state) && Enum.IsDefined(state))
            Console.WriteLine(LiveEventJson.StatusLine(state, roomId));
        else
            Console.Error.WriteLine($"Unknown state: {line}");
        continue;
    }

    int Number(int at, int fallback) => rest.Length > at && int.TryParse(rest[at], out var value) && value > 0 ? value : rest.Length > at ? -1 : fallback;
    (LiveEventType Type, string Key, int Quantity, int Coins, string? Message)? parsed = command switch
    {
        "gift" when rest.Length > 0 && Number(1, 1) > 0 && Number(2, 1) > 0 => (LiveEventType.Gift, rest[0], Number(1, 1), Number(1, 1) * Number(2, 1), null),
        "like" when Number(0, 1) > 0 => (LiveEventType.Like, "like", Number(0, 1), 0, null),
        "chat" when rest.Length > 0 => (LiveEventType.Chat, "chat", 1, 0, string.Join(' ', rest)),
        "follow" => (LiveEventType.Follow, "follow", 1, 0, null),
        "share" => (LiveEventType.Share, "share", 1, 0, null),
        "join" => (LiveEventType.ViewerJoined, "viewer_joined", 1, 0, null),
        _ => null
    };
    if (parsed is not { } e)
    {
        Console.Error.WriteLine($"Unknown or malformed line: {line}");
        continue;
    }

    Console.WriteLine(LiveEventJson.EventLine(new NormalizedLiveEvent(
        Guid.NewGuid(), e.Type, e.Key, e.Quantity, e.Coins, true, user, user, null!, e.Message, DateTimeOffset.Now,
        IsFollower: flags.Contains("follower") || e.Type == LiveEventType.Follow,
        UserHandle: user,
        IsFriend: flags.Contains("friend"),
        IsSuperFan: flags.Contains("superfan"),
        IsTopDonor: flags.Contains("topdonor"))));
}
return 0;
