/*
 * Tests the overlay web server's ranking, latest-activity and score layers, each fed the way the
 * main window feeds them. A service folds in events or counter changes, the server receives a
 * snapshot, and the test reads the JSON back over HTTP. Settings and counters go through their
 * save and load services, so trimming, fallbacks and limits are checked as they look after
 * persistence. Event builds live events on a shared clock that only moves forward, which fixes
 * their arrival order.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SyreMex.App.Services;
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;

namespace SyreMex.App.Tests;

public class LayerTests
{
    /// <summary>
    /// One client for the whole class at the fixed overlay address, so each test starts its own
    /// server on that same address.
    /// </summary>
    private static readonly HttpClient Http = new() { BaseAddress = new Uri(OverlayWebServer.Url) };

    [Fact]
    public async Task LiveGiftsAndLikesReachTheRankingLayersAndMarkTheTopDonor()
    {
        await using var server = new OverlayWebServer();
        await server.StartAsync();
        var settingsService = new LeaderboardSettingsService();
        // Two visible rows, avatars off and right alignment for donors; the likes board keeps its
        // default settings.
        settingsService.Save(new LeaderboardSettings(new("Top", 2, false, "Right"), LeaderboardConfiguration.LikesDefault));
        var settings = settingsService.Load();
        var boards = new LiveLeaderboardService();
        var audience = new LiveAudienceTracker();
        var router = new LiveEventRouter();
        // Only a chat from a viewer currently among the top donors may fire this assignment.
        var forTopDonors = new AssignmentListItem { EventType = "Chat", ChatMessage = "", CooldownSeconds = 0, AllowedAudience = "TopDonors" };

        // As MainWindow.HandleLiveEvent: audience, boards (then the layers), then the top-donor flag for the router.
        NormalizedLiveEvent Handle(NormalizedLiveEvent liveEvent)
        {
            liveEvent = audience.Apply(liveEvent);
            // The layers are refreshed only when Apply reports that a board changed.
            if (boards.Apply(liveEvent))
                foreach (var (kind, configuration) in new[] { (LeaderboardKind.Donors, settings.Donors), (LeaderboardKind.Likes, settings.Likes) })
                    server.UpdateLeaderboard(kind, configuration, boards.Snapshot(kind, configuration.VisibleCount));
            // An event with no actor session id is never flagged as a top donor.
            return liveEvent with { IsTopDonor = liveEvent.ActorSessionId is { } actor && boards.IsTopDonor(actor, settings.Donors.VisibleCount) };
        }

        // Trace: ana's 100 is not final and is ignored, so ana has 50, beto 80 and caro 50; caro
        // reaches 50 after ana.
        Handle(Event(LiveEventType.Gift, "ana", coins: 100, isFinal: false));
        Handle(Event(LiveEventType.Gift, "ana", coins: 50));
        Handle(Event(LiveEventType.Gift, "beto", coins: 80));
        Handle(Event(LiveEventType.Gift, "caro", coins: 50));
        Handle(Event(LiveEventType.Like, "caro", quantity: 15));
        Handle(Event(LiveEventType.Like, "ana", quantity: 20));

        var donors = await Http.GetFromJsonAsync<JsonElement>("ranking/donors");
        Assert.Equal(("Top", "Right", false), (donors.GetProperty("title").GetString(), donors.GetProperty("alignment").GetString(), donors.GetProperty("showAvatars").GetBoolean()));
        // The unfinished gift does not count; on equal totals the first to reach it keeps the place.
        Assert.Equal(["beto:80", "ana:50"], Rows(donors));
        Assert.Equal(["ana:20", "caro:15"], Rows(await Http.GetFromJsonAsync<JsonElement>("ranking/likes")));
        Assert.Contains("const kind='likes'", await Http.GetStringAsync("layers/likes"));
        // A ranking kind other than donors or likes answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("ranking/other")).StatusCode);

        // ana is second of two visible donors, so the assignment matches; caro is third and so
        // does not count as a top donor.
        Assert.Single(router.Match(Handle(Event(LiveEventType.Chat, "ana", message: "hola")), [forTopDonors]));
        Assert.Empty(router.Match(Handle(Event(LiveEventType.Chat, "caro", message: "hola")), [forTopDonors]));
    }

    [Fact]
    public async Task TheLatestViewerOfEachKindIsServedWithItsSavedTitle()
    {
        await using var server = new OverlayWebServer();
        await server.StartAsync();
        var settingsService = new LastActivitySettingsService();
        // The gifter title has surrounding spaces and the chatter title is blank; the reads below
        // show the first trimmed and the second replaced by its fallback.
        settingsService.Save(LastActivitySettings.Default with { GifterTitle = "  Último regalo  ", ChatterTitle = " " });
        var settings = settingsService.Load();
        var activities = new LastActivityService();
        // Seeds every kind before any event arrives, so a kind with no events still answers, with
        // a null displayName.
        foreach (var kind in LastActivityKinds.All)
            server.UpdateLastActivity(kind, settings.Title(kind), activities.Snapshot(kind));

        // As MainWindow.HandleLiveEvent: each accepted event refreshes the layer of its kind.
        foreach (var liveEvent in new[]
        {
            Event(LiveEventType.Gift, "ana", coins: 5), Event(LiveEventType.Gift, "beto", coins: 5, isFinal: false),
            Event(LiveEventType.Chat, "caro", message: "hola"), Event(LiveEventType.Reward, "dani")
        })
            if (activities.Apply(liveEvent, out var kind))
                server.UpdateLastActivity(kind, settings.Title(kind), activities.Snapshot(kind));

        // The kind in the path is matched without regard to case, as GIFTER, chatter and Share
        // show.
        var gifter = await Http.GetFromJsonAsync<JsonElement>("latest/GIFTER");
        Assert.Equal(("Último regalo", "ana"), (gifter.GetProperty("title").GetString(), gifter.GetProperty("displayName").GetString()));
        var chatter = await Http.GetFromJsonAsync<JsonElement>("latest/chatter");
        Assert.Equal(("Último comentario", "caro"), (chatter.GetProperty("title").GetString(), chatter.GetProperty("displayName").GetString()));
        Assert.Equal(JsonValueKind.Null, (await Http.GetFromJsonAsync<JsonElement>("latest/follower")).GetProperty("displayName").ValueKind);
        Assert.Contains("const kind='share'", await Http.GetStringAsync("layers/latest/Share"));
        // Reward is not one of the latest-activity kinds, so its layer answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("layers/latest/reward")).StatusCode);
    }

    [Fact]
    public async Task VictoryDefeatAndWinGoalCountersArePublishedAndKeptAcrossRestarts()
    {
        await using var server = new OverlayWebServer();
        await server.StartAsync();
        var score = new VictoryDefeatService();
        var win = new WinGoalService();
        // As MainWindow's counter buttons: adjust, then refresh the layer.
        score.Reset();
        score.AdjustVictories(3);
        score.AdjustDefeats(-2);
        // Defeats end at 1, not -1: the -2 from zero stops at 0 and the +1 then gives 1.
        score.AdjustDefeats(1);
        // The display mode is lowercased, the blank description falls back to DERROTAS, the padded
        // color is trimmed and uppercased, and #FFF is not kept: the victory color comes back as
        // #25E532.
        score.SetAppearance(new VictoryDefeatAppearance("SEMICIRCLE", "  ", "GANADAS", " #00ff00 ", "#FFF"));
        server.UpdateVictoryDefeat(score.Victories, score.Defeats, score.DefeatEntity, score.VictoryEntity, score.Appearance);
        win.Reset();
        // The goal ends at 1, so -10 stops there; the current value may go negative and stays at
        // -2.
        win.AdjustGoal(-10);
        win.AdjustCurrent(-2);
        // The stored title is the first 20 characters of the trimmed text, which gives Meta de
        // victorias de.
        win.SetTitle("  Meta de victorias del directo  ");
        server.UpdateWinGoal(win.Title, win.Current, win.Goal);

        var victories = await Http.GetFromJsonAsync<JsonElement>("score/victories");
        Assert.Equal((3, 1, "semicircle", "DERROTAS", "GANADAS", "#25E532"),
            (victories.GetProperty("victories").GetInt32(), victories.GetProperty("defeats").GetInt32(),
             victories.GetProperty("displayMode").GetString(), victories.GetProperty("defeatDescription").GetString(),
             victories.GetProperty("victoryDescription").GetString(), victories.GetProperty("victoryColor").GetString()));
        Assert.Equal("#00FF00", victories.GetProperty("defeatColor").GetString());
        Assert.Contains("defeatSector", await Http.GetStringAsync("layers/victories"));
        var goal = await Http.GetFromJsonAsync<JsonElement>("score/win");
        Assert.Equal(("Meta de victorias de", -2, 1), (goal.GetProperty("title").GetString(), goal.GetProperty("current").GetInt32(), goal.GetProperty("goal").GetInt32()));

        // A new start of the app reads the saved counters back.
        var (reloadedScore, reloadedWin) = (new VictoryDefeatService(), new WinGoalService());
        Assert.Equal((3, 1, "semicircle"), (reloadedScore.Victories, reloadedScore.Defeats, reloadedScore.Appearance.DisplayMode));
        Assert.Equal(("Meta de victorias de", -2, 1), (reloadedWin.Title, reloadedWin.Current, reloadedWin.Goal));
    }

    /// <summary>
    /// Turns each ranking entry into name:value so that whole boards compare as lists of strings.
    /// </summary>
    private static IEnumerable<string> Rows(JsonElement board) => board.GetProperty("entries").EnumerateArray()
        .Select(entry => $"{entry.GetProperty("displayName").GetString()}:{entry.GetProperty("value").GetInt64()}");

    /// <summary>
    /// Static and shared by every test in the class; each Event call moves it forward one second.
    /// </summary>
    private static int _clock;

    /// <summary>
    /// Gifts get the rose trigger and all other types an empty one; the actor session id is id-
    /// followed by the viewer name and there is no avatar.
    /// </summary>
    internal static NormalizedLiveEvent Event(LiveEventType type, string viewer, int quantity = 1, int coins = 0, bool isFinal = true, string? message = null) =>
        new(Guid.NewGuid(), type, type == LiveEventType.Gift ? "rose" : "", quantity, coins, isFinal, "id-" + viewer, viewer, null!, message,
            DateTimeOffset.UnixEpoch.AddSeconds(++_clock), UserHandle: viewer);
}
