/*
 * Declares the speech engine choices and the wait, mix or interrupt options for coordinating
 * text-to-speech audio.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace SyreMex.App.Services;

public enum SpeechEngineKind
{
    Windows,
    Neural
}

public enum TtsAudioCoordination
{
    Wait,
    Mix,
    Interrupt
}
