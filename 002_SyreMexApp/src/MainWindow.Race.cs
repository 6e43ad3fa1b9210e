using SyreMex.App.Services;

namespace SyreMex.App;

public partial class MainWindow
{
    /// <summary>
    /// One activity-log line for a finished Roblox race, with every finisher in place order. For
    /// example: "Roblox 🏁 Carrera 7 · 1º Ana 1:23,4 · 2º Luis 1:25,0 (+0:01,6) · 3º Invitado sin tiempo".
    /// </summary>
    private static string RaceResultLine(RobloxRaceResult result)
    {
        var places = result.Results.Select(entry =>
        {
            var name = string.IsNullOrWhiteSpace(entry.Name) ? "Invitado" : entry.Name;
            var time = entry.Time is { } seconds ? FormatRaceDuration(seconds) : "sin tiempo";
            var gap = entry.Place > 1 && entry.Gap is { } behind ? $" (+{FormatRaceDuration(behind)})" : string.Empty;
            return $"{entry.Place}º {name} {time}{gap}";
        });
        return $"Roblox 🏁 Carrera {result.Race} · " + string.Join(" · ", places);
    }
}
