/*
 * Reports and switches whether the track hands out random power-ups by reading and rewriting seven
 * bytes of game code at a fixed main-module offset. Both public methods attach anew on each call
 * under one lock, refuse any build whose hash differs from the single accepted value, and compare
 * the code against two fixed byte sequences.
 */
using SelvaLix.BBR2Connector.Contracts;
using SelvaLix.BBR2Connector.Memory;

namespace SelvaLix.BBR2Connector.Actions;

/// <summary>
/// Reads and patches, with verification, the instruction that lets the track hand out random power-ups.
/// A change takes effect when a race starts or restarts.
/// </summary>
public sealed class BBR2TrackPowerUpModeService
{
    private const long PowerUpEntityInitializationGateRva = 0xA39D3;
    private const string SupportedSha256 = "D544F42B3298C13DE46A8C467094240AC9E5B03782A526F6CF2AD8B9B38A622B";
    /// <summary>
    /// Both sequences have the same length, so GetMode reads EnabledBytes.Length bytes and can
    /// match either.
    /// </summary>
    private static readonly byte[] EnabledBytes = [0x80, 0xBB, 0xE4, 0x04, 0x00, 0x00, 0x00];
    private static readonly byte[] DisabledBytes = [0x38, 0xC0, 0x90, 0x90, 0x90, 0x90, 0x90];
    private readonly BBR2ProcessService _processes;
    /// <summary>
    /// Serialises GetMode and SetMode, so a read never runs alongside a patch made by this service.
    /// </summary>
    private readonly object _sync = new();

    public BBR2TrackPowerUpModeService(BBR2ProcessService processes) => _processes = processes;

    public BBR2TrackPowerUpModeResponse GetMode()
    {
        lock (_sync)
        {
            var attach = _processes.Attach();
            if (!attach.Success || attach.Context is null) return Reject(attach.Status, attach.Message);
            if (!IsSupportedBuild(attach.Context))
                return Reject("unsupported_game_version", "Este build de BBR2 no admite el control de burbujas.");
            nint address = Address(attach.Context);
            if (!attach.Context.Memory.TryReadBytes(address, EnabledBytes.Length, out var current))
                return Reject("memory_not_ready", "No se pudo comprobar el modo de las burbujas.");
            if (current.AsSpan().SequenceEqual(EnabledBytes)) return Success(true, "Con burbujas: la pista entrega potenciadores aleatorios.");
            if (current.AsSpan().SequenceEqual(DisabledBytes)) return Success(false, "Sin burbujas: la pista NO entrega potenciadores aleatorios.");
            // Bytes matching neither sequence are reported as a failure rather than taken as
            // either mode.
            return Reject("write_validation_failed", "La instrucción de burbujas no coincide con el build validado.");
        }
    }

    public BBR2TrackPowerUpModeResponse SetMode(bool trackBubblesEnabled)
    {
        lock (_sync)
        {
            var attach = _processes.Attach();
            if (!attach.Success || attach.Context is null) return Reject(attach.Status, attach.Message);
            if (!IsSupportedBuild(attach.Context))
                return Reject("unsupported_game_version", "Este build de BBR2 no admite el control de burbujas.");
            nint address = Address(attach.Context);
            // The opposite state's bytes are given as the expected current code: enabling expects
            // the disabled sequence and writes the enabled one.
            var expected = trackBubblesEnabled ? DisabledBytes : EnabledBytes;
            var replacement = trackBubblesEnabled ? EnabledBytes : DisabledBytes;
            if (!attach.Context.Memory.TryPatchCodeBytes(address, expected, replacement))
                return Reject("write_validation_failed", "No se pudo cambiar el modo de burbujas de forma verificada.");
            string message = trackBubblesEnabled
                ? "Con burbujas: la pista entrega potenciadores aleatorios. Inicia o reinicia la carrera para aplicar el cambio."
                : "Sin burbujas: la pista NO entrega potenciadores aleatorios. Inicia o reinicia la carrera para aplicar el cambio.";
            return Success(trackBubblesEnabled, message);
        }
    }

    /// <summary>
    /// Needs both a profile and a case-insensitive match with the one accepted hash; any other
    /// build is refused before memory is touched.
    /// </summary>
    private static bool IsSupportedBuild(BBR2ProcessContext context) =>
        context.Profile is not null &&
        string.Equals(context.Sha256, SupportedSha256, StringComparison.OrdinalIgnoreCase);

    private static nint Address(BBR2ProcessContext context) =>
        (nint)(context.MainModule.BaseAddress.ToInt64() + PowerUpEntityInitializationGateRva);

    private static BBR2TrackPowerUpModeResponse Success(bool enabled, string message) =>
        new(true, "executed", enabled, true, message);

    /// <summary>
    /// Failure responses carry null for the mode, where success carries the state just read or set.
    /// </summary>
    private static BBR2TrackPowerUpModeResponse Reject(string status, string message) =>
        new(false, status, null, true, message);
}
