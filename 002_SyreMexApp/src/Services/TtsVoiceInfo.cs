namespace SyreMex.App.Services;

/// <summary>
/// A voice offered for speech. Id carries the engine prefix ("windows:" or "neural:"), see
/// SpeechVoiceId; Culture is a language tag such as "es-MX", or empty when unknown.
/// </summary>
public sealed record TtsVoiceInfo(string Id, string Name, string Culture);
