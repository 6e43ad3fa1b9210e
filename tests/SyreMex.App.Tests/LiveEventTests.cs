/*
 * Tests the live-event sources and the router that matches events to assignments. The first test
 * runs TikTokLiveHelper behind ProcessTikTokEventBridge through a shell script, waits for the gift
 * and the profile, and routes the gift. The second checks that KickEventBridge will not connect
 * without a working link and that the server's kick/events relay accepts only posts that carry the
 * configured secret. The third drives LiveEventRouter alone with set timestamps to pin down
 * finality, follows, chat cooldowns and like thresholds.
 */
using SyreMex.App.Services;
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;

namespace SyreMex.App.Tests;

public class LiveEventTests
{
    [Fact]
    public async Task AGiftFromTheTikTokStandInReachesItsAssignmentThroughTheRouter()
    {
        // The bridge starts the helper that SYREMEX_TIKTOK_HELPER names; this script runs the
        // stand-in with one typed gift line, in the place of a person at its console, and keeps a copy of what it prints.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var script = Path.Combine(folder, "helper.sh");
        var printed = Path.Combine(folder, "printed.txt");
        // The script pipes the typed line into the helper, passes on the bridge's arguments with
        // "$@", and tee copies the helper's output into printed.txt.
        File.WriteAllText(script, $"#!/bin/sh\nprintf '@ana gift rose 2 5\\n' | dotnet \"{Path.Combine(AppContext.BaseDirectory, "TikTokLiveHelper.dll")}\" \"$@\" | tee \"{printed}\"\n");
        // The bridge runs the script directly, so it needs the user execute bit, which is set with
        // Unix file modes.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The environment variable is process-wide, so every bridge created later in this process
        // starts the script.
        Environment.SetEnvironmentVariable(ProcessTikTokEventBridge.HelperPathVariable, script);
        await using var bridge = new ProcessTikTokEventBridge();
        var received = new TaskCompletionSource<NormalizedLiveEvent>();
        // TrySetResult ignores events after the first, so further events cannot throw.
        bridge.EventReceived += (_, liveEvent) => received.TrySetResult(liveEvent);
        LiveProfile? profile = null;
        // ??= keeps only the first profile reported.
        bridge.ProfileChanged += (_, changed) => profile ??= changed;

        await bridge.ConnectAsync("@streamer", default);
        var gift = await received.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // The profile names the LIVE room of the stand-in's Connected line, so that a new LIVE starts the per-LIVE memories over.
        SpinWait.SpinUntil(() => File.ReadAllText(printed).Contains('\n'), 5000);
        using var connected = System.Text.Json.JsonDocument.Parse(File.ReadLines(printed).First());
        Assert.Equal(connected.RootElement.GetProperty("roomId").GetString(), profile?.RoomId);
        Assert.NotNull(profile?.RoomId);

        var rose = new AssignmentListItem { EventType = "Gift", EventId = "rose" };
        var lion = new AssignmentListItem { EventType = "Gift", EventId = "lion" };
        var coins = new AssignmentListItem { EventType = "Coins", MinimumCoins = 20 };
        // The typed line ends in 2 and 5, and the event carries quantity 2, coins 10 and the
        // handle ana without the @.
        Assert.Equal((2, 10, "ana"), (gift.Quantity, gift.Coins, gift.UserHandle));
        // Only rose matches: lion names another gift, and 10 coins are below the 20 that the coins
        // assignment needs.
        Assert.Same(rose, Assert.Single(new LiveEventRouter().Match(gift, [rose, lion, coins])));
    }

    [Fact]
    public async Task KickNeedsASignInAndItsRelayTakesOnlyPostsWithTheLinkSecret()
    {
        await using var server = new OverlayWebServer();
        await server.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(OverlayWebServer.Url) };
        // The link provider returns null, which means that no account is linked.
        await using var kick = new KickEventBridge(server, () => null);
        var states = new List<LiveConnectionState>();
        kick.StateChanged += (_, state) => states.Add(state);

        await Assert.ThrowsAsync<InvalidOperationException>(() => kick.ConnectAsync("streamer", default));
        // The only state raised is NotLinked, so the failed attempt never reports Connecting.
        Assert.Equal([LiveConnectionState.NotLinked], states);
        // No relay is configured yet, so the endpoint answers 404.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.PostAsync("kick/events", new StringContent("{}"))).StatusCode);

        // A link check that fails while connecting leaves the bridge Faulted, not Connecting.
        using var tokenless = new KickLinkClient("http://localhost/", _ => Task.FromResult(""), () => "device");
        await using var failing = new KickEventBridge(server, () => tokenless);
        await Assert.ThrowsAsync<InvalidOperationException>(() => failing.ConnectAsync("streamer", default));
        Assert.Equal(LiveConnectionState.Faulted, failing.State);

        // Once linked, the bridge hands the server the relay secret that the link returned.
        var lines = new List<string>();
        server.KickEventReceived += (_, line) => lines.Add(line);
        server.ConfigureKickRelay("secret");
        // Once a secret is set, a post without the header answers 401 and raises no event.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await http.PostAsync("kick/events", new StringContent("{}"))).StatusCode);
        using var relayed = new HttpRequestMessage(HttpMethod.Post, "kick/events") { Content = new StringContent("{\"kind\":\"event\"}") };
        relayed.Headers.Add("x-dlg-relay", "secret");
        Assert.Equal(System.Net.HttpStatusCode.OK, (await http.SendAsync(relayed)).StatusCode);
        // The posted body reaches KickEventReceived unchanged.
        Assert.Equal(["{\"kind\":\"event\"}"], lines);
    }

    [Fact]
    public void TheRouterFiresOnlyFinalEventsOnceFollowsOncePerViewerKeepsChatCooldownsAndRanksLikeThresholds()
    {
        var router = new LiveEventRouter();
        var follow = new AssignmentListItem { EventType = "Follow" };
        var chat = new AssignmentListItem { EventType = "Chat", ChatMessage = " HOLA ", CooldownSeconds = 5 };
        var small = new AssignmentListItem { EventType = "Like", LikeThreshold = 10 };
        var big = new AssignmentListItem { EventType = "Like", LikeThreshold = 30 };
        var at = DateTimeOffset.UnixEpoch;
        // Local builder: the actor id is the viewer name, there are no coins, and the time is
        // seconds after the Unix epoch.
        NormalizedLiveEvent Event(LiveEventType type, string viewer, int seconds, int quantity = 1, string? message = null, bool isFinal = true) =>
            new(Guid.NewGuid(), type, "", quantity, 0, isFinal, viewer, viewer, null!, message, at.AddSeconds(seconds));

        // A non-final follow fires nothing and is not remembered, so the final follow right after
        // it still fires.
        Assert.Empty(router.Match(Event(LiveEventType.Follow, "ana", 0, isFinal: false), [follow]));
        Assert.Single(router.Match(Event(LiveEventType.Follow, "ana", 0), [follow]));
        Assert.Empty(router.Match(Event(LiveEventType.Follow, "ana", 1), [follow]));
        Assert.Single(router.Match(Event(LiveEventType.Follow, "beto", 1), [follow]));
        // Forget clears what the router remembers for this assignment, so ana can fire the follow
        // again.
        router.Forget(follow.Id);
        Assert.Single(router.Match(Event(LiveEventType.Follow, "ana", 2), [follow]));

        Assert.Single(router.Match(Event(LiveEventType.Chat, "ana", 0, message: "hola"), [chat]));
        Assert.Empty(router.Match(Event(LiveEventType.Chat, "ana", 4, message: "hola"), [chat]));
        // The cooldown is per viewer, and the configured message is matched after trimming and
        // without regard to case.
        Assert.Single(router.Match(Event(LiveEventType.Chat, "beto", 4, message: "Hola"), [chat]));
        // !hola does not match, so the message must equal the configured text, not merely contain
        // it.
        Assert.Empty(router.Match(Event(LiveEventType.Chat, "ana", 5, message: "!hola"), [chat]));
        // Exactly 5 s after ana's first match the cooldown has run out.
        Assert.Single(router.Match(Event(LiveEventType.Chat, "ana", 5, message: "hola"), [chat]));

        // 35 likes: the bigger threshold first, then the smaller one once per 10; the rest carries over.
        Assert.Equal([big, small, small, small], router.Match(Event(LiveEventType.Like, "ana", 0, 35), [small, big]));
        // 3 more likes bring the 5 left over to 8, below the 10 that the small threshold needs.
        Assert.Empty(router.Match(Event(LiveEventType.Like, "ana", 1, 3), [small, big]));
        Assert.Equal(30, router.LikeTotal(small, "ana", 2, 3));
        router.ResetSession();
        // If the 8 left over had survived, these 5 likes would reach 13 and fire the small
        // threshold; after the reset they fire nothing.
        Assert.Empty(router.Match(Event(LiveEventType.Like, "ana", 2, 5), [small, big]));
        // ResetSession also clears the per-viewer follow memory, so ana's follow fires again.
        Assert.Single(router.Match(Event(LiveEventType.Follow, "ana", 3), [follow]));
    }
}
