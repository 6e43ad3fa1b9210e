/*
 * Starts the overlay web server and checks over HTTP that alerts published to one channel reach
 * that channel's poll in publish order, while alerts for other channels are left out. It also
 * checks that the challenge queue shows its first challenge until the page posts it as complete,
 * and then shows the next one. The static HttpClient points at OverlayWebServer.Url, so every
 * request here needs a server started on that address first.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SyreMex.App.Services;

namespace SyreMex.App.Tests;

public class OverlayTests
{
    /// <summary>
    /// Static and shared by every test in the class; it only works while some OverlayWebServer is
    /// listening at OverlayWebServer.Url.
    /// </summary>
    private static readonly HttpClient Http = new() { BaseAddress = new Uri(OverlayWebServer.Url) };

    [Fact]
    public async Task AlertsAndChallengesAreServedToTheOverlayPagesInOrder()
    {
        await using var server = new OverlayWebServer();
        await server.StartAsync();
        var challenges = new ChallengeQueueService(server);

        Assert.Equal("selvalix-overlay", (await Http.GetFromJsonAsync<JsonElement>("health")).GetProperty("service").GetString());
        // Polling without after returns the current cursor, which marks the point before the three
        // publishes, so the next poll returns only what follows.
        var start = (await Http.GetFromJsonAsync<JsonElement>("alerts/general/2/poll")).GetProperty("cursor").GetInt64();
        server.Publish(Alert("primera", AlertChannel.General2));
        // Published to General1, so the General2 poll must skip it: the expected list holds just
        // the two General2 texts.
        server.Publish(Alert("otro canal", AlertChannel.General1));
        server.Publish(Alert("segunda", AlertChannel.General2));
        var poll = await Http.GetFromJsonAsync<JsonElement>($"alerts/general/2/poll?after={start}");
        // Each message carries its payload as a JSON string, so it is parsed a second time to
        // reach the text field.
        var texts = poll.GetProperty("messages").EnumerateArray()
            .Select(message => JsonDocument.Parse(message.GetProperty("payload").GetString()!).RootElement.GetProperty("text").GetString());
        Assert.Equal(["primera", "segunda"], texts);
        // The general channel route answers 404 for number 4.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("alerts/general/4/poll")).StatusCode);

        var first = Challenge("Baila");
        Assert.True(challenges.Enqueue(first));
        Assert.True(challenges.Enqueue(Challenge("Canta")));
        // The helper polls challenges/state because the shown challenge is read back over HTTP,
        // not from the Enqueue result.
        Assert.Equal("Baila", await ShownChallengeAsync());
        // While Baila is shown, only Canta remains in the pending list.
        Assert.Equal(["Canta"], challenges.Snapshot().Pending);
        // The page reports the challenge as done, and the next one is shown.
        await Http.PostAsync($"challenges/complete/{first.Id}", null);
        // Passing Baila as previous keeps the helper polling until the title changes, so the old
        // challenge is not mistaken for the new one.
        Assert.Equal("Canta", await ShownChallengeAsync("Baila"));
        Assert.Empty(challenges.Snapshot().Pending);
    }

    /// <summary>
    /// Reads challenges/state every 100 ms until a title is present and differs from previous; on
    /// attempt 50, the 51st read, it returns whatever it has, possibly null or still previous, so
    /// the caller's assertion fails instead of looping forever.
    /// </summary>
    private static async Task<string?> ShownChallengeAsync(string? previous = null)
    {
        for (var attempt = 0; ; attempt++)
        {
            var state = await Http.GetFromJsonAsync<JsonElement>("challenges/state");
            // A null or non-object challenge property counts as nothing shown.
            var title = state.GetProperty("challenge") is { ValueKind: JsonValueKind.Object } challenge ? challenge.GetProperty("title").GetString() : null;
            if ((title is not null && title != previous) || attempt == 50) return title;
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Only text and channel vary; every other positional argument is the same for each alert.
    /// </summary>
    private static AlertLiveMessage Alert(string text, AlertChannel channel) =>
        new(Guid.NewGuid(), true, text, 3000, false, "", 1, 0, "", "", channel);

    private static ChallengeRequest Challenge(string title) =>
        new(Guid.NewGuid(), Guid.NewGuid(), title, "Ana", null, null, 60_000, null, false, null, 1, 0, null, null, null, null, null);
}
