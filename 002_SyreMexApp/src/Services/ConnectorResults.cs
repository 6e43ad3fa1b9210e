namespace SyreMex.App.Services;

/// <summary>
/// Representa la salud mínima de los conectores de juego locales.
/// </summary>
/// <param name="Ready">Verdadero cuando el conector está listo.</param>
/// <param name="HttpStatus">Código HTTP observado, cuando existe.</param>
/// <param name="Mode">Modo reportado por la plataforma local.</param>
/// <param name="Version">Versión reportada por la plataforma local.</param>
/// <param name="Message">Mensaje listo para mostrar al usuario.</param>
/// <param name="GameReady">Estado del puente interno del juego, cuando esté disponible.</param>
/// <param name="SceneReady">Estado de la escena principal del juego, cuando esté disponible.</param>
public sealed record ConnectorHealth(
    bool Ready,
    int? HttpStatus,
    string? Mode,
    string? Version,
    string Message,
    bool? GameReady = null,
    bool? SceneReady = null);

/// <summary>
/// Resultado de entregar un evento a un conector local.
/// </summary>
/// <param name="Success">Verdadero cuando el conector confirma que ejecutó el evento.</param>
/// <param name="Unknown">Verdadero cuando la decisión del conector no es observable por transporte.</param>
/// <param name="HttpStatus">Código HTTP observado, cuando existe.</param>
/// <param name="Status">Estado canónico para el monitor.</param>
/// <param name="Message">Mensaje breve.</param>
public sealed record GameDeliveryResult(
    bool Success,
    bool Unknown,
    int? HttpStatus,
    string Status,
    string Message);
