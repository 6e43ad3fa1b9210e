using System.Diagnostics;
using System.IO;

namespace SyreMex.App.Services;


/// <summary>
/// Abre cada juego con su programa oficial. Era la pata que faltaba tras la
/// descarga (v1.0.6): bajábamos el juego pero, en vez de abrirlo, había que ir a
/// buscar el .exe o los directos de Roblox a mano, perdiéndose en carpetas. Un
/// botón debe llevar a jugar.
/// </summary>
public static class GameLauncherService
{
    /// <summary>Ejecutable esperado dentro de la carpeta configurada, por juego.</summary>
    private static string ExpectedExecutable(string gameKey) => gameKey switch
    {
        "crash_bandicoot" => "pcsx-redux.exe",
        "mario_strikers" or "mario_kart" => "Dolphin.exe",
        "bbr2" => "Game_x64.exe",
        "camionlive" => "CamionLive.exe",
        "asediolive" => "AsedioLive.exe",
        _ => "PlantsVsZombiesRH.exe",
    };

    /// <summary>Busca el ejecutable del juego: en la raíz de la carpeta y también en
    /// su subcarpeta <c>Game Files</c>.
    /// 1.0.42: además, si se configuró la RAÍZ de descargas (o la carpeta sigue
    /// vacía), busca donde lo puso la descarga asistida — la subcarpeta que elige
    /// <see cref="GameDownloadService.InstalledDirectory"/> — para que «Abrir el
    /// juego» funcione aunque `directory` apunte a la raíz.</summary>
    public static GameLaunchResult Launch(string gameKey, string directory)
    {
        var hasDir = !string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory);
        // A missing or blank directory is not an error yet; the download folder below still gets a
        // chance.
        var exe = hasDir ? ResolveExecutable(gameKey, directory!) : null;
        if (exe is null)
        {
            // Fallback to the assisted-download location, used when the configured folder is
            // empty, missing or just the downloads root.
            var downloaded = GameDownloadService.InstalledDirectory(gameKey);
            if (downloaded is not null)
                exe = ResolveExecutable(gameKey, downloaded);
        }
        // The message depends only on whether a usable directory was configured, even when the
        // download folder was also searched.
        if (exe is null)
            return new GameLaunchResult(false, hasDir
                ? $"No se encontró {ExpectedDescription(gameKey)} en la carpeta configurada. Revísala en «Configurar juego»."
                : "Todavía no hay carpeta configurada para este juego. Ábrela en «Configurar juego».");

        try
        {
            // Shell execution lets a .bat run, and the working directory is the executable's own
            // folder so the game finds files beside it.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
            return new GameLaunchResult(true, $"Abriendo {Path.GetFileName(exe)}…");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return new GameLaunchResult(false, $"No se pudo abrir {Path.GetFileName(exe)}: {ex.Message}");
        }
    }

    /// <summary>¿Hay ya algo que abrir en esa carpeta? Sirve para dejar el botón del
    /// lanzador con el texto que toque («Abrir el juego» vs «primero instálalo»).</summary>
    public static bool HasExecutable(string gameKey, string directory)
        => !string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory)
           && ResolveExecutable(gameKey, directory) is not null;

    /// <summary>
    /// The error text names both pvz_fusion launch options, because either one would have been
    /// accepted.
    /// </summary>
    private static string ExpectedDescription(string gameKey) => gameKey == "pvz_fusion"
        ? "ningún «Launch Game (…).bat» ni PlantsVsZombiesRH.exe"
        : ExpectedExecutable(gameKey);

    private static string? ResolveExecutable(string gameKey, string directory)
    {
        // Both roots are probed in order, so an executable at the top of the folder wins over one
        // under "Game Files".
        var roots = new[] { directory, Path.Combine(directory, "Game Files") };
        // For pvz_fusion the .bat launchers are tried first, in PvZLaunchers order, and only then
        // the plain executable, so a folder holding both opens the batch file.
        if (gameKey == "pvz_fusion")
        {
            foreach (var root in roots)
                foreach (var launcher in PvZLaunchers)
                {
                    var candidate = Path.Combine(root, launcher);
                    if (File.Exists(candidate)) return candidate;
                }
        }
        var expected = ExpectedExecutable(gameKey);
        foreach (var root in roots)
        {
            var candidate = Path.Combine(root, expected);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Order matters: the no-console launcher is preferred over the one with a console.
    /// </summary>
    private static readonly string[] PvZLaunchers = { "Launch Game (Multilang No Console).bat", "Launch Game (Multilang).bat" };

    /// <summary>Texto del botón según el juego (lo usa el lanzador).</summary>
    public static string ButtonLabel(string gameKey) => gameKey switch
    {
        "crash_bandicoot" => "Abrir PCSX-Redux",
        "mario_strikers" or "mario_kart" => "Abrir Dolphin",
        "roblox_carrera" or "roblox_batalla" or "roblox_parque" or "roblox_bolera" => "Abrir Roblox",
        "camionlive" => "Abrir CamionLive",
        "asediolive" => "Abrir AsedioLive",
        _ => "Abrir el juego",
    };

    /// <summary>Roblox no es un programa que tengamos: hay que abrir la experiencia en el
    /// cliente. Roblox registra el protocolo <c>roblox://</c>, así que basta con lanzar el
    /// enlace:
    ///   • con servidor privado → el enlace que da <see cref="RobloxPrivateServerLink"/>;
    ///   • si no → <c>roblox://experiences/start?placeId=…</c>, con el código de
    ///     emparejamiento como <c>launchData</c> si lo hay.</summary>
    public static GameLaunchResult LaunchRoblox(long? placeId, string? pairingCode = null, RobloxPrivateServerLink? privateServer = null)
    {
        // Rejects null, zero and negative ids alike.
        if (placeId is not (> 0))
            return new GameLaunchResult(false, "Falta el número de la experiencia de Roblox. Escríbelo en «Configurar juego».");

        // The private-server link takes precedence; a null from DeepLink falls back to the public
        // start URL.
        string? url = privateServer?.DeepLink(placeId.Value, pairingCode)
                      ?? $"roblox://experiences/start?placeId={placeId}" +
                         (string.IsNullOrWhiteSpace(pairingCode) ? string.Empty : "&launchData=" + Uri.EscapeDataString(pairingCode));

        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return new GameLaunchResult(true, "Abriendo la experiencia en Roblox…");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return new GameLaunchResult(false, "No se pudo abrir Roblox: " + ex.Message + ". Comprueba que Roblox esté instalado.");
        }
    }
}
