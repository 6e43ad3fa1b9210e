/*
 * Reads the streamer's team from a --team flag, accepting only 0 or 1 and defaulting to 0; the
 * rival index is the other value.
 */
namespace SelvaLix.StrikersConnector;

/// <summary>Opciones de arranque del conector leídas de la línea de comandos.</summary>
public sealed record StrikersOptions(int StreamerTeamIndex)
{
    /// <summary>Índice del equipo contrario al del transmisor.</summary>
    public int RivalTeamIndex => StreamerTeamIndex == 0 ? 1 : 0;

    public static StrikersOptions Parse(string[] args)
    {
        var team = 0;
        // The last valid occurrence wins, so "--team 1 --team 2" gives 1, and a trailing --team
        // with no value is ignored.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--team" &&
                int.TryParse(args[i + 1], out var parsed) &&
                parsed is 0 or 1)
            {
                team = parsed;
            }
        }

        return new StrikersOptions(team);
    }
}
