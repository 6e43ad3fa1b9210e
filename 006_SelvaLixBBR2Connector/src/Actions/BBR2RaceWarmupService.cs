/*
 * Prepares the streamer's vehicle ahead of the first action: in the background it attaches and
 * looks for the player's vehicle once a second until found, for up to two minutes, so the first
 * power-up doesn't wait for the search.
 */
using SelvaLix.BBR2Connector.Memory;

namespace SelvaLix.BBR2Connector.Actions;

public sealed class BBR2RaceWarmupService(BBR2ProcessService processes, BBR2NaturalPowerUpService players)
{
    private static readonly TimeSpan Limit = TimeSpan.FromMinutes(2);
    private readonly object _sync = new();
    private Task? _running;

    /// <summary>False while an earlier warm-up is still searching.</summary>
    public bool Start()
    {
        lock (_sync)
        {
            if (_running is { IsCompleted: false }) return false;
            _running = Task.Run(RunAsync);
            return true;
        }
    }

    private async Task RunAsync()
    {
        var deadline = DateTime.UtcNow + Limit;
        while (DateTime.UtcNow < deadline)
        {
            var attach = processes.Attach();
            if (attach.Success && attach.Context is not null && players.TryGetPlayer(attach.Context, out _, out _, out _)) return;
            await Task.Delay(TimeSpan.FromSeconds(1));
        }
    }
}
