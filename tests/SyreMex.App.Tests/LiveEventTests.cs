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
        // stand-in with one typed gift line, in the place of a person at its console.
        var script = Path.Combine(Directory.CreateTempSubdirectory().FullName, "helper.sh");
        File.WriteAllText(script, $"#!/bin/sh\nprintf '@ana gift rose 2 5\\n' | exec dotnet \"{Path.Combine(AppContext.BaseDirectory, "TikTokLiveHelper.dll")}\" \"$@\"\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable(ProcessTikTokEventBridge.HelperPathVariable, script);
        await using var bridge = new ProcessTikTokEventBridge();
        var received = new TaskCompletionSource<NormalizedLiveEvent>();
        bridge.EventReceived += (_, liveEvent) => received.TrySetResult(liveEvent);

        await bridge.ConnectAsync("@streamer", default);
        var gift = await received.Task.WaitAsync(TimeSpan.FromSeconds(30));

        var rose = new AssignmentListItem { EventType = "Gift", EventId = "rose" };
        var lion = new AssignmentListItem { EventType = "Gift", EventId = "lion" };
        var coins = new AssignmentListItem { EventType = "Coins", MinimumCoins = 20 };
        Assert.Equal((2, 10, "ana"), (gift.Quantity, gift.Coins, gift.UserHandle));
        Assert.Same(rose, Assert.Single(new LiveEventRouter().Match(gift, [rose, lion, coins])));
    }
}
