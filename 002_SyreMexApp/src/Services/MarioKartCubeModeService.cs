using System.IO;
using System.Text.Json;

namespace SyreMex.App.Services;

public sealed record MarioKartCubeModeResult(bool Success, string Message);

/// <summary>
/// Writes the item-box mode into the portable connector's folder inside the Dolphin folder
/// (SelvaLix\MarioKartConnector\cube_mode.json); the connector reads it when it starts.
/// </summary>
public sealed class MarioKartCubeModeService
{
    public const string FileName = "cube_mode.json";

    public MarioKartCubeModeResult Configure(string? gameDirectory, bool playWithoutItemBoxes)
    {
        if (string.IsNullOrWhiteSpace(gameDirectory) || !File.Exists(Path.Combine(gameDirectory, "Dolphin.exe")))
            return new(false, "Selecciona la carpeta que contiene Dolphin.exe en Configurar juego.");

        var connectorDirectory = MarioKartConnectorProcessService.ConnectorDirectory(gameDirectory);
        try
        {
            Directory.CreateDirectory(connectorDirectory);
            File.WriteAllText(Path.Combine(connectorDirectory, FileName),
                JsonSerializer.Serialize(new { playWithoutItemBoxes }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(false, $"No se pudo guardar el modo de cubos: {ex.Message}");
        }

        return new(true, playWithoutItemBoxes
            ? "Mario Kart: modo sin cubos guardado."
            : "Mario Kart: modo con cubos guardado.");
    }
}
