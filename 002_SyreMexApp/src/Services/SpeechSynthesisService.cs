
/*
 * Maps a voice id to an engine and a native voice name, using an optional case-insensitive prefix
 * to pick the engine and stripping it for the native name.
 */
namespace SyreMex.App.Services;

public sealed record SynthesizedSpeech(byte[] Audio, string ContentType, string? Warning = null);

public static class SpeechVoiceId
{
    public const string WindowsPrefix = "windows:";
    public const string NeuralPrefix = "neural:";

    /// <summary>
    /// Null, empty or unprefixed ids fall back to Windows, because the null-conditional comparison
    /// matches only true.
    /// </summary>
    public static SpeechEngineKind EngineOf(string voiceId)
        => voiceId?.TrimStart().StartsWith(NeuralPrefix, StringComparison.OrdinalIgnoreCase) == true
            ? SpeechEngineKind.Neural
            : SpeechEngineKind.Windows;

    public static string NativeOf(string voiceId)
    {
        var id = voiceId?.Trim() ?? string.Empty;
        if (id.StartsWith(NeuralPrefix, StringComparison.OrdinalIgnoreCase)) return id[NeuralPrefix.Length..];
        if (id.StartsWith(WindowsPrefix, StringComparison.OrdinalIgnoreCase)) return id[WindowsPrefix.Length..];
        return id;
    }
}
