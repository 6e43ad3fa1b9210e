/*
 * Describes the speech queue: each entry pairs a source with its text and displays as "Source:
 * Text", and a snapshot captures the state, pause flag, current text, pending entries and error.
 */
using System.Collections.Generic;

namespace SyreMex.App.Services;

public sealed record TtsQueueEntry(string Source, string Text)
{
    public string DisplayText => $"{Source}: {Text}";
}

public sealed record TtsRuntimeSnapshot(
    string State,
    bool Paused,
    string CurrentText,
    IReadOnlyList<TtsQueueEntry> Pending,
    string Error);
