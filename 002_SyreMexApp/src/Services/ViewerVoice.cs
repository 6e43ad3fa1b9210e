namespace SyreMex.App.Services;

/// <summary>
/// One viewer's assigned voice. The handle is stored normalized, without "@".
/// </summary>
public sealed record ViewerVoice(string Handle, string VoiceId);

/// <summary>
/// Contents of viewer-voices.json.
/// </summary>
public sealed record ViewerVoiceFile(IReadOnlyList<ViewerVoice> Voices);
