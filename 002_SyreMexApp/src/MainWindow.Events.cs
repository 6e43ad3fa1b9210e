/*
 * Shared static helpers for the window's event handling. They hold a single HTTP client with an
 * 8-second timeout, a Peruvian Spanish culture, phrase fragments that mark a problem message, and
 * two brushes. Race dates and durations are formatted Spanish-style, and records describe queued
 * game deliveries and their outcomes.
 */
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Windows.Media;
using SyreMex.App.Services;
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;
using DrawingColor = System.Drawing.Color;
using Size = System.Windows.Size;
using System.Security.Cryptography;
using System.Text.Json;

namespace SyreMex.App;

public partial class MainWindow
{
    private static readonly HttpClient ProfileHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };

    private static readonly CultureInfo RankingCulture = new("es-PE");
    /// <summary>
    /// Lowercase Spanish fragments; stems such as "no se encontr" and "rechaz" let one entry match
    /// several word endings.
    /// </summary>
    private static readonly string[] ProblemMarkers =
    [
        "no se pudo", "no se pudieron", "no se encontr", "no se ha podido", "no quedó lista", "no está disponible",
        "no hay conexión", "sin conexión", "error", "falló", "fallo", "se descartó", "venció", "rechaz"
    ];
    private static readonly SolidColorBrush ProblemBrush = CreateProblemBrush();
    private static readonly SolidColorBrush RunningBrush = CreateRunningBrush();
    private sealed record GameDeliveryOutcome(bool Success, bool Unknown, string Status, string Message);

    /// <summary>
    /// Converts to local time before taking the day/month/year, and null yields an em dash.
    /// </summary>
    internal static string FormatRaceDate(DateTimeOffset? value)
        => value?.LocalDateTime.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture) ?? "—";

    /// <summary>
    /// For example, 125.34 seconds rounds to 125.3, giving minutes 2 and remainder 5.3, which
    /// renders as "2:05,3".
    /// </summary>
    internal static string FormatRaceDuration(double seconds)
    {
        // Rounding must precede the split: 59.96 becomes 60.0, giving minutes 1 and remainder 0,
        // so "1:00,0" rather than "0:60,0".
        seconds = Math.Round(seconds, 1, MidpointRounding.AwayFromZero);
        var minutes = (int)(seconds / 60);
        var remainder = seconds % 60d;
        return $"{minutes}:{remainder:00.0}".Replace('.', ',');
    }

    private sealed record QueuedGameDelivery(
        GroupListItem Group,
        AssignmentCommandItem Command,
        NormalizedLiveEvent LiveEvent,
        string RequestId,
        DateTimeOffset ScheduledFor,
        CancellationToken? Cancellation = null,
        TaskCompletionSource<GameDeliveryOutcome>? Completion = null,
        int Count = 1);
}
