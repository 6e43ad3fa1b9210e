/*
 * Turns one event request into emulator calls and a response record. It checks the id and key
 * first, then rejects keys the catalog marks as pending. Console reset, map restart and
 * controller-button keys go to their own methods, and any other key is looked up as a counter
 * query in the catalog. Only the counter query path takes the single-permit semaphore, so counter
 * queries run one at a time while the other paths can overlap them. Emulator error codes that are
 * checked come back as rejected responses built through StatusFor and MessageFor.
 */
using SelvaLix.CrashConnector.Contracts;
using SelvaLix.CrashConnector.Emulator;

namespace SelvaLix.CrashConnector.Actions;

public sealed class CrashActionExecutor
{
    private readonly CrashReduxClient _emulator;
    /// <summary>
    /// One permit, held only around a counter query and the handling of its reply.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CrashActionExecutor(CrashReduxClient emulator)
    {
        _emulator = emulator;
    }

    public async Task<CrashEventResponse> ExecuteAsync(CrashEventRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.RequestId))
        {
            return Reject(request, "invalid_parameter", "request_id es obligatorio.");
        }
        if (string.IsNullOrWhiteSpace(request.ActionKey))
        {
            return Reject(request, "invalid_parameter", "action_key es obligatorio.");
        }

        // The pending check runs before any routing, so a pending key is rejected even if it also
        // appears in the pad or query tables.
        if (CrashActionCatalog.Pending.Contains(request.ActionKey))
        {
            return Reject(
                request,
                "pending_memory_research",
                "La memoria de esta acción todavía no está validada: el juego deshace la escritura.");
        }

        // Reinicio duro: entra por su propia vía, sin pasar por el semáforo compartido.
        if (string.Equals(request.ActionKey, CrashActionCatalog.ConsoleResetKey, StringComparison.OrdinalIgnoreCase))
        {
            return await ResetConsoleAsync(request, cancellationToken);
        }
        // La vuelta al inicio del mapa también tiene su propia vía.
        if (string.Equals(request.ActionKey, CrashActionCatalog.MapRestartKey, StringComparison.OrdinalIgnoreCase))
        {
            return await RestartMapAsync(request, cancellationToken);
        }
        // Las órdenes de mando no pasan por las consultas de contadores.
        if (CrashActionCatalog.PadHolds.TryGetValue(request.ActionKey, out var pad))
        {
            return await DrivePadAsync(request, pad, cancellationToken);
        }

        // A key that passed the checks above but is not a query is answered action_not_supported
        // without contacting the emulator.
        if (!CrashActionCatalog.Queries.TryGetValue(request.ActionKey, out var query))
        {
            return Reject(request, "action_not_supported", "La acción no existe en este conector.");
        }

        // The wait sits outside the try, so a wait cancelled before the permit is taken never
        // reaches the Release in finally.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var reply = await _emulator.SendAsync(query, cancellationToken);
            if (!reply.Ok)
            {
                return Reject(request, StatusFor(reply.Error), MessageFor(reply.Error));
            }

            // If before is missing, the no-effect comparison is skipped and the change is reported
            // as executed.
            var before = reply.Number("before");
            var after = reply.Number("value");

            // Si el valor no se movió, el juego ya estaba en su límite: se informa no_effect.
            if (before is not null && before == after)
            {
                // For example, before 99 and value 99 gives Accepted false with status no_effect,
                // and both numbers are still returned.
                return new CrashEventResponse(
                    Accepted: false,
                    Status: "no_effect",
                    Message: $"Sin efecto: el valor ya estaba en {after}, que es el límite del juego.",
                    RequestId: request.RequestId,
                    Before: before,
                    After: after);
            }

            return new CrashEventResponse(
                Accepted: true,
                Status: "executed",
                Message: "Acción confirmada por el conector de Crash Bandicoot.",
                RequestId: request.RequestId,
                Before: before,
                After: after);
        }
        finally
        {
            // Releasing in finally keeps a throwing send or a cancellation from leaving the gate
            // held and blocking every later counter query.
            _gate.Release();
        }
    }

    /// <summary>
    /// Presses the button, then either holds it or toggles it until the time runs out, and releases
    /// it in finally. If the first press fails, it returns before the try, so no release is sent.
    /// </summary>
    private async Task<CrashEventResponse> DrivePadAsync(
        CrashEventRequest request,
        CrashActionCatalog.PadAction pad,
        CancellationToken cancellationToken)
    {
        var pressed = await _emulator.SendAsync($"op=pad-press&button={pad.Button}", cancellationToken);
        if (!pressed.Ok)
        {
            return Reject(request, StatusFor(pressed.Error), MessageFor(pressed.Error));
        }

        try
        {
            if (!pad.Repeat)
            {
                await Task.Delay(pad.Milliseconds, cancellationToken);
            }
            else
            {
                // Pulsaciones cortas repetidas hasta agotar el tiempo total.
                var deadline = DateTimeOffset.UtcNow.AddMilliseconds(pad.Milliseconds);
                // Each round is about 260 ms plus send time. With 1000 ms the presses land near 0,
                // 260, 520 and 780, and at about 1040 the check after the last release ends the
                // loop.
                while (DateTimeOffset.UtcNow < deadline)
                {
                    await Task.Delay(130, cancellationToken);
                    // The replies to these mid-loop release and press sends are not checked.
                    await _emulator.SendAsync($"op=pad-release&button={pad.Button}", cancellationToken);

                    await Task.Delay(130, cancellationToken);
                    if (DateTimeOffset.UtcNow >= deadline)
                    {
                        break;
                    }
                    await _emulator.SendAsync($"op=pad-press&button={pad.Button}", cancellationToken);
                }
            }
        }
        finally
        {
            // CancellationToken.None lets the release go out even after cancellation, so the
            // button is not left held. In repeat mode this can be a second release after the
            // loop's own.
            await _emulator.SendAsync($"op=pad-release&button={pad.Button}", CancellationToken.None);
        }

        // 1500 ms gives 1.5 and the text "1.5 s". With the 0.# format, 2000 ms gives "2 s".
        var seconds = pad.Milliseconds / 1000d;
        var message = pad.Repeat
            ? $"Mando: {pad.Button} repetido durante {seconds:0.#} s."
            : $"Mando: {pad.Button} mantenido durante {seconds:0.#} s.";

        // No counter is read on this path, so Before and After stay null.
        return new CrashEventResponse(true, "executed", message, request.RequestId, null, null);
    }

    /// <summary>
    /// Sends a single restore operation without taking the gate, and turns an error reply into a
    /// rejection.
    /// </summary>
    private async Task<CrashEventResponse> RestartMapAsync(
        CrashEventRequest request,
        CancellationToken cancellationToken)
    {
        var reply = await _emulator.SendAsync("op=restore", cancellationToken);
        if (!reply.Ok)
        {
            return Reject(request, StatusFor(reply.Error), MessageFor(reply.Error));
        }

        return new CrashEventResponse(true, "executed", "De vuelta al inicio del mapa.", request.RequestId, null, null);
    }

    /// <summary>
    /// Sends a single reset operation without taking the gate. Success is reported with no counter
    /// values.
    /// </summary>
    private async Task<CrashEventResponse> ResetConsoleAsync(
        CrashEventRequest request,
        CancellationToken cancellationToken)
    {
        var reply = await _emulator.SendAsync("op=reset", cancellationToken);
        if (!reply.Ok)
        {
            return Reject(request, StatusFor(reply.Error), MessageFor(reply.Error));
        }

        return new CrashEventResponse(
            Accepted: true,
            Status: "executed",
            Message: "La consola se reinició; el juego vuelve a la pantalla de título.",
            RequestId: request.RequestId,
            Before: null,
            After: null);
    }

    /// <summary>
    /// Maps emulator error codes to response statuses. Codes not listed here, such as unknown_op or
    /// pad_unavailable, fall to action_not_supported even though MessageFor has their own text, and
    /// a null code takes the default arm too.
    /// </summary>
    public static string StatusFor(string error) => error switch
    {
        "not_loaded" => "game_not_loaded",
        "not_in_level" => "not_in_level",
        "no_checkpoint" => "no_checkpoint",
        "bootstrap_missing" => "bootstrap_missing",
        "emulator_unreachable" => "emulator_unreachable",
        "emulator_error" => "emulator_error",
        "timeout" => "timeout",
        "write_failed" => "write_validation_failed",
        "invalid_reply" => "invalid_response",
        _ => "action_not_supported",
    };

    /// <summary>
    /// Any code not listed, including null, gets the generic rejection text.
    /// </summary>
    public static string MessageFor(string error) => error switch
    {
        "not_loaded" => "PCSX-Redux está abierto pero no hay un juego cargado en memoria.",
        "not_in_level" => "Crash está fuera del nivel, en el mapa de la isla o en un menú. "
            + "Ahí los contadores no son reales y el juego deshace cualquier cambio.",
        "bootstrap_missing" => "Falta cargar crash_dlg.lua en la consola Lua de PCSX-Redux.",
        "emulator_unreachable" => "No se pudo conectar con PCSX-Redux. Revisa que el servidor web esté habilitado.",
        "emulator_error" => "PCSX-Redux respondió con un error al ejecutar el guion.",
        "timeout" => "PCSX-Redux no respondió antes del límite de tiempo.",
        "write_failed" => "La escritura no quedó confirmada al releer la memoria del juego.",
        "invalid_reply" => "La respuesta del guion Lua no tiene el formato esperado.",
        "unknown_op" => "El guion Lua cargado no reconoce esta operación; actualízalo.",
        "unknown_button" => "El guion Lua no reconoce ese botón del mando.",
        "pad_unavailable" => "PCSX-Redux no expuso el mando; comprueba que haya un control conectado en el puerto 1.",
        "reset_unavailable" => "Esta versión de PCSX-Redux no expone el reinicio desde Lua.",
        "no_checkpoint" => "Todavía no hay punto de retorno de este mapa; se captura al entrar.",
        "restore_unavailable" => "Esta versión de PCSX-Redux no permite recuperar estados desde Lua.",
        "restore_failed" => "El emulador rechazó la vuelta al inicio del mapa.",
        "missing_value" => "La consulta llegó sin valor; el guion Lua no pudo aplicarla.",
        "invalid_value" => "El valor solicitado no es un número válido.",
        _ => "El guion Lua rechazó la acción.",
    };

    /// <summary>
    /// A null request id becomes an empty string, so RequestId is never null. The deduplicator's
    /// Store skips blank ids, so these responses are not remembered.
    /// </summary>
    private static CrashEventResponse Reject(CrashEventRequest request, string status, string message)
        => new(
            Accepted: false,
            Status: status,
            Message: message,
            RequestId: request.RequestId ?? string.Empty,
            Before: null,
            After: null);
}
