/*
 * Finds the running game process, opens a memory accessor for it and resolves its main module. It
 * then fingerprints the executable by SHA-256, size and file version and asks the profile loader
 * for a compatible memory profile. The resulting context is cached, and later Attach calls return
 * it unchanged while its process is still running. Expected exceptions become results carrying a
 * status code, and failure paths dispose the Process and accessor they opened.
 */
using System.Security.Cryptography;
using System.Diagnostics;
using System.ComponentModel;
using SelvaLix.BBR2Connector.Profiles;

namespace SelvaLix.BBR2Connector.Memory;

/// <summary>
/// Owns one attach's Process handle and memory accessor; Dispose releases the accessor first and
/// then the Process.
/// </summary>
public sealed record BBR2ProcessContext(
    Process Process,
    BBR2MemoryAccessor Memory,
    BBR2ModuleInfo MainModule,
    string ExecutableName,
    string Architecture,
    string FileVersion,
    string Sha256,
    long FileSize,
    BBR2MemoryProfile? Profile) : IDisposable
{
    public int ProcessId => Process.Id;
    public void Dispose() { Memory.Dispose(); Process.Dispose(); }
}

public sealed partial record BBR2AttachResult(
    bool Success,
    string Status,
    string Message,
    BBR2ProcessContext? Context = null,
    int? DetectedProcessId = null);

public sealed class BBR2ProcessService(BBR2MemoryProfileLoader profiles) : IDisposable
{
    private BBR2ProcessContext? _context;

    public BBR2AttachResult Attach()
    {
        // A cached context is reused while its process is alive, so a build with no profile keeps
        // reporting unsupported_game_version without searching again.
        if (_context is not null)
        {
            try
            {
                if (!_context.Process.HasExited)
                    return _context.Profile is null
                        ? new BBR2AttachResult(false, "unsupported_game_version",
                            "El build de BBR2 no tiene un perfil compatible.", _context, _context.ProcessId)
                        : new BBR2AttachResult(true, "attached", "Proceso BBR2 ya adjunto.",
                            _context, _context.ProcessId);
            }
            catch (InvalidOperationException) { }
            // An exited process, or a HasExited check that threw InvalidOperationException, ends
            // up here: the stale context is dropped and a new search begins.
            Reset();
        }

        IReadOnlyList<BBR2MemoryProfile> profileList;
        // Only I/O, permission and JSON errors become profile_invalid; any other exception
        // propagates to the caller.
        try { profileList = profiles.LoadAll(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        { return new BBR2AttachResult(false, "profile_invalid", $"No se pudieron cargar los perfiles: {ex.Message}"); }

        // Profile process names are cut to base names without an extension, which is the form
        // GetProcessesByName expects. A name shared by several profiles is searched only once.
        var processNames = profileList
            .Select(profile => Path.GetFileNameWithoutExtension(profile.Game.ProcessName))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        Process? process = null;
        foreach (var processName in processNames)
        {
            // The first candidate that has not exited is kept, and every other returned Process is
            // disposed, including extra copies with the same name.
            foreach (var candidate in Process.GetProcessesByName(processName))
            {
                if (process is null && IsRunning(candidate)) process = candidate;
                else candidate.Dispose();
            }
            if (process is not null) break;
        }
        if (process is null) return new BBR2AttachResult(false, "game_not_running", "Beach Buggy Racing 2 no está abierto.");

        try
        {
            // Reading MainModule can throw Win32Exception when access is denied; the outer catch
            // turns that into process_access_failed.
            var mainPath = process.MainModule?.FileName;
            if (string.IsNullOrWhiteSpace(mainPath) || !File.Exists(mainPath))
                return FailAndDispose(process, "process_access_denied", "No se pudo identificar el ejecutable de BBR2.",
                    process.Id);

            var accessor = BBR2MemoryAccessor.Open(process.Id);
            try
            {
                var executableName = Path.GetFileName(mainPath);
                // The profile's spelling of the module name is used when it matches the executable
                // name case-insensitively; otherwise the file name itself is used.
                var exactModuleName = profileList
                    .Select(profile => profile.Game.ModuleName)
                    .FirstOrDefault(name => string.Equals(name, executableName, StringComparison.OrdinalIgnoreCase))
                    ?? executableName;
                var module = BBR2ModuleResolver.Resolve(process, exactModuleName);
                if (module is null)
                    return FailAndDispose(process, accessor, "module_not_found",
                        "No se encontró el módulo principal esperado de BBR2.", process.Id);

                var fileInfo = new FileInfo(mainPath);
                // The whole executable is read into memory to hash it. The hash, architecture and
                // size together choose the profile.
                var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(mainPath)));
                var version = FileVersionInfo.GetVersionInfo(mainPath).FileVersion;
                var profile = profiles.FindCompatible(
                    executableName, accessor.Architecture, hash, fileInfo.Length);
                // The context is cached even when no profile matched, so the next Attach reports
                // unsupported_game_version straight away.
                _context = new BBR2ProcessContext(process, accessor, module, executableName, accessor.Architecture,
                    version, hash, fileInfo.Length, profile);
                return profile is null
                    ? new BBR2AttachResult(false, "unsupported_game_version",
                        "El juego fue detectado, pero no existe un perfil compatible con este build.",
                        _context, process.Id)
                    : new BBR2AttachResult(true, "attached", "Juego y perfil identificados.", _context, process.Id);
            }
            catch { accessor.Dispose(); throw; }
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // The id is read before the Process is disposed.
            var detectedProcessId = process.Id;
            process.Dispose();
            return new BBR2AttachResult(false, "process_access_failed",
                "BBR2 fue detectado, pero Windows no permitió inspeccionar su memoria.",
                DetectedProcessId: detectedProcessId);
        }
    }

    /// <summary>
    /// Disposing the cached context releases its Process and accessor, so the next Attach starts a
    /// fresh search.
    /// </summary>
    public void Reset() { _context?.Dispose(); _context = null; }
    public void Dispose() => Reset();

    // A process whose exit status cannot be read is treated as running, so the later access check
    // reports process_access_failed for it.
    private static bool IsRunning(Process candidate)
    {
        try { return !candidate.HasExited; }
        catch (Win32Exception) { return true; }
        catch (InvalidOperationException) { return false; }
    }

    private static BBR2AttachResult FailAndDispose(Process process, string status, string message, int processId)
    { process.Dispose(); return new BBR2AttachResult(false, status, message, DetectedProcessId: processId); }

    private static BBR2AttachResult FailAndDispose(
        Process process, BBR2MemoryAccessor memory, string status, string message, int processId)
    { memory.Dispose(); process.Dispose(); return new BBR2AttachResult(false, status, message, DetectedProcessId: processId); }
}
