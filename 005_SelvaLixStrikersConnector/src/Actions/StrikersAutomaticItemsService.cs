/*
 * Turns the game's own item handouts on or off by rewriting one 32-bit word at 0x80065CF4: writing
 * 0x48000014 switches them off, and writing back a value remembered earlier switches them on.
 * TryRead remembers every value it sees other than 0x48000014, so turning handouts back on works
 * only if some earlier read saw them on. Restore writes that remembered value back when the word
 * is currently 0x48000014.
 */
using SelvaLix.StrikersConnector.Memory;

namespace SelvaLix.StrikersConnector.Actions;

/// <summary>
/// AutomaticItems is null when the word could not be read.
/// </summary>
public sealed record StrikersItemModeResult(bool Ok, string Status, string Message, bool? AutomaticItems);

public sealed class StrikersAutomaticItemsService
{
    readonly object _sync = new();
    /// <summary>
    /// Null until a read sees the word unmodified, then refreshed by each such read.
    /// </summary>
    int? _original;

    // Si el conector arranca cuando el automático ya está apagado, el valor reescrito
    // no es el original: recordarlo supondría dejarlo desactivado para siempre.
    public bool TryRead(DolphinMemory memory, out bool automaticItems)
    {
        // Defaults to true on a failed read; callers must check the return value first.
        automaticItems = true;
        if (!memory.TryReadInt32(0x80065CF4u, out int value)) return false;

        // Only this exact value counts as handouts off; any other value is treated as on and
        // remembered.
        bool modified = value == 0x48000014;
        if (!modified)
        {
            lock (_sync)
            {
                _original = value;
            }
        }

        automaticItems = !modified;
        return true;
    }

    public StrikersItemModeResult Set(DolphinMemory memory, bool automaticItems)
    {
        if (!TryRead(memory, out bool current))
            return new StrikersItemModeResult(false, "pointer_unavailable",
                "No se pudo leer la rutina de reparto de objetos del juego.", null);

        // Already in the requested state: ok, unchanged, and nothing is written.
        if (current == automaticItems)
            return new StrikersItemModeResult(true, "unchanged", Describe(automaticItems), automaticItems);

        int target;
        if (automaticItems)
        {
            lock (_sync)
            {
                // A null original becomes 0, and 0 is then treated as unknown.
                target = _original ?? 0;
            }

            if (target == 0)
                return new StrikersItemModeResult(false, "original_unknown",
                    "El reparto automático está desactivado desde antes de iniciarse este conector, " +
                    "así que no se conoce la instrucción original. Reinicia el juego en Dolphin para recuperarlo.",
                    false);
        }
        else
        {
            target = 0x48000014;
        }

        if (!memory.TryWriteInt32(0x80065CF4u, target) ||
            !memory.TryReadInt32(0x80065CF4u, out int confirmed) ||
            confirmed != target)
        {
            // On failure it reports the state read before the write.
            return new StrikersItemModeResult(false, "write_validation_failed",
                "El cambio no quedó confirmado al releer la memoria del juego.", current);
        }

        return new StrikersItemModeResult(true, "applied", Describe(automaticItems), automaticItems);
    }

    public void Restore(DolphinMemory memory)
    {
        int original;
        lock (_sync)
        {
            original = _original ?? 0;
        }

        // Does nothing when no original is known, the read fails or the handouts are already on;
        // the result of the write is not checked.
        if (original == 0) return;
        if (!TryRead(memory, out bool automaticItemsOn) || automaticItemsOn) return;

        memory.TryWriteInt32(0x80065CF4u, original);
    }

    static string Describe(bool automaticItems) => automaticItems
        ? "El juego reparte objetos por su cuenta, además de los que entran por regalos."
        : "Sin reparto automático: los únicos objetos son los que entran por regalos.";
}
