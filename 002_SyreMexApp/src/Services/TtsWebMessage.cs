/*
 * A message that carries text to speak, with an id, a subtitles flag, a volume and an optional
 * audio URL.
 */
using System;

namespace SyreMex.App.Services;

public sealed record TtsWebMessage(Guid Id, string Text, bool ShowSubtitles, int Volume, string? AudioUrl = null);
