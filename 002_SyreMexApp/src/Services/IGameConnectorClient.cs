/*
 * Contract each game connector implements: report health, deliver an assigned command with its
 * optional live event, and expose a minimum interval in milliseconds.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;

namespace SyreMex.App.Services;

public interface IGameConnectorClient : IDisposable
{
    int MinimumIntervalMs { get; }

    Task<ConnectorHealth> CheckHealthAsync(CancellationToken cancellationToken = default);

    Task<GameDeliveryResult> DeliverAsync(AssignmentCommandItem command, NormalizedLiveEvent? liveEvent = null, CancellationToken cancellationToken = default);
}
