/*
 * Presents the Roblox bridge as a game connector, forwarding health checks and deliveries straight
 * to it and wrapping the synchronous results in completed tasks.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;

namespace SyreMex.App.Services;

/// <summary>
/// Adapts the Roblox bridge to the studio's command router.
/// </summary>
public sealed class RobloxGameClient : IGameConnectorClient
{
    private readonly RobloxBridge bridge;
    public RobloxGameClient(RobloxBridge bridge) => this.bridge = bridge;
    /// <summary>
    /// Sets the minimum spacing in milliseconds between deliveries through this connector.
    /// </summary>
    public int MinimumIntervalMs => 150;
    public Task<ConnectorHealth> CheckHealthAsync(CancellationToken cancellationToken = default) => Task.FromResult(bridge.GetConnectorHealth());

    /// <summary>
    /// A single delivery is sent as a count of 1, while DeliverCombo passes its count through.
    /// </summary>
    public Task<GameDeliveryResult> DeliverAsync(
        AssignmentCommandItem command,
        NormalizedLiveEvent? liveEvent = null,
        CancellationToken cancellationToken = default)
        => Task.FromResult(bridge.DeliverAction(command, liveEvent, 1));

    public GameDeliveryResult DeliverCombo(
        AssignmentCommandItem command,
        NormalizedLiveEvent liveEvent,
        int count)
        => bridge.DeliverAction(command, liveEvent, count);

    /// <summary>
    /// Left empty because the bridge is passed in and not disposed here.
    /// </summary>
    public void Dispose()
    {
    }
}
