/*
 * Checks each event request, attaches to the game and looks up the action in the active memory
 * profile. Every failed check returns a rejected response with a status code instead of throwing.
 * The operation type picks a resource key, and the work runs under that key's semaphore. It then
 * goes to a checked direct write or to the power-up services. BBR2RequestDeduplicator stands apart
 * and keeps recent responses by request id, evicting the oldest past 256.
 */
using System.Collections.Concurrent;
using SelvaLix.BBR2Connector.Contracts;
using SelvaLix.BBR2Connector.Memory;
using SelvaLix.BBR2Connector.Profiles;

namespace SelvaLix.BBR2Connector.Actions;

public sealed class BBR2ActionExecutor
{
    /// <summary>
    /// Keys compare case-insensitively, and each key gets one semaphore of count 1 on first use,
    /// kept for the executor's lifetime.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(StringComparer.OrdinalIgnoreCase);
    private readonly BBR2ProcessService _processes;
    private readonly BBR2AddressResolver _addresses;
    private readonly BBR2NaturalPowerUpService _naturalPowerUps;
    private readonly BBR2RivalEffectService _rivalEffects;

    public BBR2ActionExecutor(BBR2ProcessService processes, BBR2AddressResolver addresses, BBR2NaturalPowerUpService naturalPowerUps, BBR2RivalEffectService rivalEffects)
    {
        _processes = processes;
        _addresses = addresses;
        _naturalPowerUps = naturalPowerUps;
        _rivalEffects = rivalEffects;
    }

    public async Task<BBR2EventResponse> ExecuteAsync(BBR2EventRequest request, CancellationToken cancellationToken)
    {
        // Field checks run before attaching, so a malformed request is rejected without touching
        // the game process.
        if (string.IsNullOrWhiteSpace(request.RequestId))
        {
            return Reject(request, "invalid_parameter", "request_id es obligatorio.");
        }
        if (string.IsNullOrWhiteSpace(request.ActionKey))
        {
            return Reject(request, "invalid_parameter", "action_key es obligatorio.");
        }
        if (request.Player is < 1 or > 4)
        {
            return Reject(request, "invalid_parameter", "player debe estar entre 1 y 4.");
        }
        // The inclusive bounds allow durations from zero up to ten minutes.
        if (request.DurationMs is < 0 or > 600000)
        {
            return Reject(request, "invalid_parameter", "duration_ms está fuera del rango permitido.");
        }

        var attach = _processes.Attach();
        if (attach.Context is null)
        {
            // The attach result's own status and message are passed through unchanged.
            return Reject(request, attach.Status, attach.Message);
        }
        if (attach.Context.Profile is null)
        {
            return Reject(request, "unsupported_game_version", "No existe un perfil de memoria compatible con este build.");
        }
        if (!attach.Context.Profile.Actions.TryGetValue(request.ActionKey, out var action))
        {
            return Reject(request, "action_not_supported", "La acción no existe en el perfil activo.");
        }
        if (!string.Equals(action.Status, "supported", StringComparison.OrdinalIgnoreCase))
        {
            return Reject(request, "pending_memory_research", "La memoria de esta acción todavía no ha sido validada.");
        }
        // A null profile player means the action is valid for any player.
        if (action.Player is not null && action.Player != request.Player)
        {
            return Reject(request, "player_not_found", "La acción no está validada para el jugador solicitado.");
        }
        // Lowercasing lets operation names match case-insensitively. Address and value type are
        // checked here, before locking, which is why ExecuteDirectWrite can use the null-forgiving
        // operator on them.
        var operation = action.Operation.ToLowerInvariant();
        if (operation == "direct_write" && (action.Address is null || string.IsNullOrWhiteSpace(action.ValueType)))
        {
            return Reject(request, "address_not_resolved", "El perfil no contiene una dirección validada para la acción.");
        }
        // Filling and clearing natural slots for player 2 both map to "natural-powerup-slots:2",
        // so they never interleave for that player. Rival deliveries share one key across all
        // players. Any other action locks per action and player, e.g. key "x" for player 3 gives
        // "x:3".
        var resourceKey = operation switch
        {
            "natural_powerup_slot" or "clear_powerup_slot" => $"natural-powerup-slots:{request.Player}",
            "rival_powerup_slot" => "rival-powerup-slots",
            _ => $"{request.ActionKey}:{request.Player}"
        };
        var gate = _locks.GetOrAdd(resourceKey, _ => new SemaphoreSlim(1, 1));
        // The try begins after the wait, so a cancelled wait throws without releasing a semaphore
        // it never took.
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Pulse and temporary effects are still rejected, but only after taking the lock.
            return operation switch
            {
                "direct_write" => ExecuteDirectWrite(attach.Context, request, action),
                "natural_powerup_slot" => _naturalPowerUps.FillPowerUpSlot(attach.Context, request, action),
                "rival_powerup_slot" => _rivalEffects.DeliverToRivals(attach.Context, request, action),
                "clear_powerup_slot" => _naturalPowerUps.ClearPowerUpSlot(attach.Context, request),
                "pulse" => Reject(request, "pending_memory_research", "La operación de pulso aún no está validada."),
                "temporary_effect" => Reject(request, "pending_memory_research", "El efecto temporal aún no está validado."),
                _ => Reject(request, "action_not_supported", "El tipo de operación no está soportado.")
            };
        }
        finally
        {
            gate.Release();
        }
    }

    private BBR2EventResponse ExecuteDirectWrite(BBR2ProcessContext context, BBR2EventRequest request, BBR2ActionProfile action)
    {
        // A request value overrides the profile default, and the profile must define both bounds.
        var value = request.Value ?? action.DefaultValue;
        if (value is null || action.MinimumValue is null || action.MaximumValue is null)
        {
            return Reject(request, "invalid_parameter", "La acción todavía no define un valor y rango seguros.");
        }
        // NaN fails every comparison, so without IsFinite it would slip past the range checks.
        if (!double.IsFinite(value.Value) || value < action.MinimumValue || value > action.MaximumValue)
        {
            return Reject(request, "invalid_parameter", "El valor solicitado está fuera del rango validado.");
        }
        if (!_addresses.TryResolve(context, request.ActionKey, action.Address!, out var address))
        {
            return Reject(request, "address_not_resolved", "No se pudo resolver una dirección única y válida.");
        }
        // The current value must already lie in the validated range, which checks that the address
        // holds the expected data before anything is written.
        if (!context.Memory.TryReadNumber(address, action.ValueType!, out var before) ||
            !double.IsFinite(before) ||
            before < action.MinimumValue ||
            before > action.MaximumValue)
        {
            return Reject(request, "write_validation_failed", "El valor actual no superó la validación previa.");
        }
        if (!context.Memory.TryWriteNumber(address, action.ValueType!, value.Value))
        {
            return Reject(request, "write_validation_failed", "Windows rechazó la escritura en la región validada.");
        }
        // Reading back confirms the write, using a tolerance so float conversions still match.
        if (!context.Memory.TryReadNumber(address, action.ValueType!, out var after) || !Approximately(after, value.Value))
        {
            return Reject(request, "write_validation_failed", "La verificación posterior no confirmó el valor escrito.");
        }
        return new BBR2EventResponse(
            Ok: true,
            Status: "executed",
            Message: "Acción confirmada por el conector BBR2.",
            RequestId: request.RequestId);
    }

    /// <summary>
    /// The tolerance is 0.0001 absolute for |expected| up to 1, and 0.01% above that. For example,
    /// 500 allows 0.05 and 0.5 allows 0.0001.
    /// </summary>
    private static bool Approximately(double actual, double expected) =>
        Math.Abs(actual - expected) <= Math.Max(0.0001, Math.Abs(expected) * 0.0001);

    private static BBR2EventResponse Reject(BBR2EventRequest request, string status, string message) =>
        new(Ok: false, Status: status, Message: message, RequestId: request.RequestId ?? string.Empty);
}

/// <summary>
/// Bounded first-in-first-out cache of responses by request id, guarded by one lock.
/// </summary>
public sealed class BBR2RequestDeduplicator
{
    private const int MaximumEntries = 256;
    private readonly object _sync = new();
    private readonly Dictionary<string, BBR2EventResponse> _responses = new(StringComparer.Ordinal);
    private readonly Queue<string> _order = new();

    public bool TryGet(string requestId, out BBR2EventResponse response)
    {
        lock (_sync)
        {
            return _responses.TryGetValue(requestId, out response!);
        }
    }

    public void Store(BBR2EventResponse response)
    {
        // Responses with a blank id are never cached.
        if (string.IsNullOrWhiteSpace(response.RequestId))
        {
            return;
        }
        lock (_sync)
        {
            // The first response stored for an id wins, and later stores neither replace it nor
            // refresh its position.
            if (_responses.ContainsKey(response.RequestId))
            {
                return;
            }
            _responses[response.RequestId] = response;
            _order.Enqueue(response.RequestId);
            // The 257th distinct id evicts the oldest one by insertion order, whether or not it
            // was read recently.
            while (_order.Count > MaximumEntries)
            {
                _responses.Remove(_order.Dequeue());
            }
        }
    }
}
