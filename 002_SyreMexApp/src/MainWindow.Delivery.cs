using SyreMex.App.Services;

namespace SyreMex.App;

public partial class MainWindow
{
    /// <summary>
    /// Pause before a kept delivery is sent again under the same request id.
    /// </summary>
    private static readonly TimeSpan KeptDeliveryRetryDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Runs one delivery read from a game queue through a client built for this call. PvZ and BBR2
    /// send it under the delivery's own request id; while ShouldKeepQueued accepts the status, the
    /// same id is sent again, so the delivery holds the head of the queue until it settles or is
    /// cancelled. BBR2 deliveries keep the client's minimum interval from the previous one, and a
    /// Roblox packet worth several copies goes as one combo. Cancellation is left to the queue
    /// worker; any other exception becomes a failed outcome with unknown state and status
    /// "client_exception".
    /// </summary>
    private async Task<GameDeliveryOutcome> ExecuteQueuedGameDeliveryAsync(
        QueuedGameDelivery delivery,
        CancellationToken cancellationToken)
    {
        var group = delivery.Group;
        var command = delivery.Command;
        try
        {
            using var client = GameConnectorClientFactory.Create(group.GameKey, group.ConnectorBaseUrl);
            while (true)
            {
                if (client is BBR2GameClient)
                {
                    var wait = _lastBBR2DeliveryAt.AddMilliseconds(client.MinimumIntervalMs) - DateTimeOffset.UtcNow;
                    if (wait > TimeSpan.Zero)
                        await Task.Delay(wait, cancellationToken);
                }

                var result = client switch
                {
                    PvZGameClient pvz => await pvz.DeliverQueuedAsync(command, delivery.RequestId, delivery.LiveEvent, cancellationToken),
                    BBR2GameClient bbr2 => await bbr2.DeliverQueuedAsync(command, delivery.RequestId, delivery.LiveEvent, cancellationToken),
                    RobloxGameClient roblox when delivery.Count > 1 => roblox.DeliverCombo(command, delivery.LiveEvent, delivery.Count),
                    _ => await client.DeliverAsync(command, delivery.LiveEvent, cancellationToken)
                };
                if (client is BBR2GameClient)
                    _lastBBR2DeliveryAt = DateTimeOffset.UtcNow;

                if (!result.Success && ShouldKeepQueued(group.GameKey, result))
                {
                    // Only a change of status is logged, so a long wait does not flood the log.
                    if (RememberDeliveryOutcome(group.GameKey, command.Key, result.Status))
                        _activityLogService.Append($"{group.GameDisplayName} FIFO … {delivery.RequestId} · {command.Key} · {result.Status ?? "sin estado"} · en espera · {result.Message}");
                    await Task.Delay(KeptDeliveryRetryDelay, cancellationToken);
                    continue;
                }

                _activityLogService.Append(result.Success
                    ? $"{group.GameDisplayName} FIFO - {delivery.RequestId} · {command.Key} · {result.Message}"
                    : $"{group.GameDisplayName} FIFO ! {delivery.RequestId} · {command.Key} · {result.Status ?? "sin estado"} · {result.Message}");
                return new GameDeliveryOutcome(result.Success, result.Unknown, result.Status, result.Message);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _activityLogService.Append($"{group.GameDisplayName} FIFO ! {delivery.RequestId} · {command.Key} · {exception.GetType().Name}: {exception.Message}");
            return new GameDeliveryOutcome(false, true, "client_exception", exception.Message);
        }
        finally
        {
            // A settled or dropped delivery clears its remembered status, so the next one that has
            // to wait logs its status again.
            ForgetDeliveryOutcome(group.GameKey, command.Key);
        }
    }
}
