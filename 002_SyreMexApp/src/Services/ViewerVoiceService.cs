/*
 * Keeps a registry that maps normalized viewer handles to voice ids, read from and written to a
 * JSON file under the active account's local storage. Reload sets the file path only when an
 * account code is active, and with no account the map is empty and every Update throws. All access
 * to the map happens under _gate. Update applies a change, writes the full sorted list through a
 * temporary file and rolls the map back if writing fails. Changed is raised after Reload and after
 * each successful Update, outside the lock.
 */
using System.IO;
using System.Text.Json;
using SyreMex.Core.Live;

namespace SyreMex.App.Services;

/// <summary>Stores the local viewer-to-voice registry once the host has an authenticated account scope.</summary>
public sealed class ViewerVoiceService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly object _gate = new();
    /// <summary>
    /// An ordinal comparer is enough because keys are lowercased by NormalizeHandle before they are
    /// stored.
    /// </summary>
    private readonly Dictionary<string, ViewerVoice> _voices = new(StringComparer.Ordinal);
    private string? _path;

    public event EventHandler? Changed;
    public static string NormalizeHandle(string? value) => (value ?? string.Empty).Trim().TrimStart('@').Trim().ToLowerInvariant();
    /// <summary>
    /// Accepts 1 to 64 characters with no whitespace anywhere, so "ana maria" is rejected.
    /// </summary>
    public static bool IsValidHandle(string handle) => handle.Length is > 0 and <= 64 && !handle.Any(char.IsWhiteSpace);

    /// <summary>Uses the viewer's handle and otherwise the display name, normalized.</summary>
    public static string? SpeakerHandle(NormalizedLiveEvent liveEvent) =>
        NormalizeHandle(string.IsNullOrWhiteSpace(liveEvent.UserHandle) ? liveEvent.DisplayName : liveEvent.UserHandle);

    public void Reload()
    {
        // With no active account the path stays null, Read returns an empty list and later Update
        // calls throw.
        var path = AccountProfileStorage.ActiveAccountCode is null
            ? null : AccountProfileStorage.LocalPath("tts", "viewer-voices.json");
        // Directory errors are ignored here because Update creates the directory again before
        // writing. The file is read before taking the lock, so file I/O does not hold _gate.
        if (path is not null) try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        var loaded = Read(path);
        lock (_gate)
        {
            _path = path;
            _voices.Clear();
            // Entries that normalize to the same handle collapse into one, for example "Ana" and
            // "@ana", and the later entry wins.
            foreach (var voice in loaded) _voices[voice.Handle] = voice;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Assign(string handle, string voiceId)
    {
        var key = NormalizeHandle(handle);
        if (!IsValidHandle(key)) throw new ArgumentException("El @usuario no es válido.", nameof(handle));
        if (string.IsNullOrWhiteSpace(voiceId)) throw new ArgumentException("Falta la voz.", nameof(voiceId));
        Update(voices => voices[key] = new ViewerVoice(key, voiceId.Trim()));
    }

    public void Remove(string handle)
    {
        var key = NormalizeHandle(handle);
        // Removing a handle that is not present still rewrites the file and raises Changed.
        Update(voices => voices.Remove(key));
    }

    public string? VoiceFor(string handle)
    {
        var key = NormalizeHandle(handle);
        if (key.Length == 0) return null;
        lock (_gate) return _voices.TryGetValue(key, out var voice) ? voice.VoiceId : null;
    }

    public IReadOnlyList<ViewerVoice> Snapshot()
    {
        // The result is copied into a sorted array, so callers can enumerate it without holding
        // the lock.
        lock (_gate) return _voices.Values.OrderBy(voice => voice.Handle, StringComparer.Ordinal).ToArray();
    }

    private void Update(Action<Dictionary<string, ViewerVoice>> change)
    {
        lock (_gate)
        {
            // The check runs before the change is applied, so the map stays untouched when no
            // account is active.
            if (_path is null) throw new InvalidOperationException("Inicia sesión en SelvaLix para guardar voces.");
            var previous = new Dictionary<string, ViewerVoice>(_voices, StringComparer.Ordinal);
            change(_voices);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var temporary = _path + ".tmp";
                var file = new ViewerVoiceFile(_voices.Values.OrderBy(voice => voice.Handle, StringComparer.Ordinal).ToArray());
                File.WriteAllText(temporary, JsonSerializer.Serialize(file, JsonOptions));
                File.Move(temporary, _path, true);
            }
            catch
            {
                // The pre-change copy is restored before rethrowing, so memory keeps matching the
                // last saved file and Changed is not raised.
                _voices.Clear();
                foreach (var pair in previous) _voices[pair.Key] = pair.Value;
                throw;
            }
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static IReadOnlyList<ViewerVoice> Read(string? path)
    {
        try
        {
            // Any read or parse error yields an empty list, so a corrupt file looks like an empty
            // registry until the next Update overwrites it.
            if (path is null || !File.Exists(path)) return Array.Empty<ViewerVoice>();
            var file = JsonSerializer.Deserialize<ViewerVoiceFile>(File.ReadAllText(path), JsonOptions);
            // Entries are dropped when they are null, have a blank voice id, or have a handle that
            // is invalid after normalization.
            return (file?.Voices ?? Array.Empty<ViewerVoice>())
                .Where(voice => voice is not null && !string.IsNullOrWhiteSpace(voice.VoiceId))
                .Select(voice => new ViewerVoice(NormalizeHandle(voice.Handle), voice.VoiceId.Trim()))
                .Where(voice => IsValidHandle(voice.Handle)).ToArray();
        }
        catch { return Array.Empty<ViewerVoice>(); }
    }
}
