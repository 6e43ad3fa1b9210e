using System.Globalization;
using System.IO;
using System.Media;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.Json;

namespace SyreMex.App.Services;

/// <summary>
/// Turns text into WAV audio with the installed Windows voices (SAPI, through COM) or with the
/// neural voices of the Azure Speech service, chosen by the voice id's prefix. The neural engine
/// reads its key and region from the SPEECH_KEY and SPEECH_REGION environment variables.
/// </summary>
public sealed class SpeechService : IAsyncDisposable
{
    /// <summary>SpeechAudioFormatType.SAFT22kHz16BitMono.</summary>
    private const int SapiFormat22kHz16BitMono = 22;
    private const int SapiSampleRate = 22050;
    private const int SapiPutRefFlags = (int)BindingFlags.PutRefDispProperty;

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly string? _neuralKey = Environment.GetEnvironmentVariable("SPEECH_KEY")?.Trim();
    private readonly string? _neuralRegion = Environment.GetEnvironmentVariable("SPEECH_REGION")?.Trim();
    private string _neuralStatus;

    public SpeechService()
    {
        _neuralStatus = NeuralConfigured
            ? $"Voces neuronales de Azure ({_neuralRegion}) sin comprobar."
            : "Voces neuronales sin configurar: define SPEECH_KEY y SPEECH_REGION (Azure Speech).";
    }

    /// <summary>What the last look at the neural engine found, for display.</summary>
    public string NeuralStatus => Volatile.Read(ref _neuralStatus);

    private bool NeuralConfigured => !string.IsNullOrWhiteSpace(_neuralKey) && !string.IsNullOrWhiteSpace(_neuralRegion);

    /// <summary>
    /// Windows voices first, then neural ones. An engine that cannot list its voices adds none;
    /// for the neural engine the reason goes to NeuralStatus.
    /// </summary>
    public async Task<IReadOnlyList<TtsVoiceInfo>> GetVoicesAsync(CancellationToken cancellationToken = default)
    {
        var voices = new List<TtsVoiceInfo>();
        try { voices.AddRange(await Task.Run(WindowsVoices, cancellationToken)); }
        catch (Exception exception) when (exception is not OperationCanceledException) { }
        if (!NeuralConfigured) return voices;
        try
        {
            var neural = await NeuralVoicesAsync(cancellationToken);
            voices.AddRange(neural);
            Volatile.Write(ref _neuralStatus, $"Voces neuronales de Azure ({_neuralRegion}): {neural.Count} disponibles.");
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            Volatile.Write(ref _neuralStatus, "Voces neuronales no disponibles: " + exception.Message);
        }
        return voices;
    }

    /// <summary>
    /// Rate runs from -10 to 10 and volume from 0 to 100. When a neural voice fails, the text is
    /// spoken with the default Windows voice and the failure is returned as the warning.
    /// </summary>
    public async Task<SynthesizedSpeech> SynthesizeAsync(string text, string voiceId, int rate, int volume, CancellationToken cancellationToken = default)
    {
        if (SpeechVoiceId.EngineOf(voiceId) == SpeechEngineKind.Neural)
        {
            try
            {
                return new SynthesizedSpeech(await SynthesizeNeuralAsync(text, SpeechVoiceId.NativeOf(voiceId), rate, volume, cancellationToken), "audio/wav");
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                Volatile.Write(ref _neuralStatus, "Voces neuronales no disponibles: " + exception.Message);
                var fallback = await Task.Run(() => SynthesizeWindows(text, string.Empty, rate, volume), cancellationToken);
                return new SynthesizedSpeech(fallback, "audio/wav", $"La voz neuronal falló ({exception.Message}); se usó la voz de Windows.");
            }
        }
        return new SynthesizedSpeech(await Task.Run(() => SynthesizeWindows(text, SpeechVoiceId.NativeOf(voiceId), rate, volume), cancellationToken), "audio/wav");
    }

    /// <summary>Plays the text on this PC's speakers and completes when it has been heard or is cancelled.</summary>
    public async Task SpeakLocallyAsync(string text, string voiceId, int rate, int volume, CancellationToken cancellationToken = default)
    {
        var speech = await SynthesizeAsync(text, voiceId, rate, volume, cancellationToken);
        using var player = new SoundPlayer(new MemoryStream(speech.Audio));
        player.Load();
        player.Play();
        try { await Task.Delay(WavDuration(speech.Audio), cancellationToken); }
        finally { player.Stop(); }
    }

    public ValueTask DisposeAsync()
    {
        _http.Dispose();
        return ValueTask.CompletedTask;
    }

    private static IReadOnlyList<TtsVoiceInfo> WindowsVoices()
    {
        dynamic voice = CreateSapi("SAPI.SpVoice");
        try
        {
            dynamic tokens = voice.GetVoices(string.Empty, string.Empty);
            var voices = new List<TtsVoiceInfo>();
            for (int index = 0; index < (int)tokens.Count; index++)
            {
                dynamic token = tokens.Item(index);
                voices.Add(new TtsVoiceInfo(SpeechVoiceId.WindowsPrefix + (string)token.Id, (string)token.GetDescription(0), CultureOf((string)token.GetAttribute("Language"))));
            }
            return voices;
        }
        finally { Marshal.FinalReleaseComObject(voice); }
    }

    /// <summary>
    /// The voice is found by token id or by name; an empty or unknown one leaves the system's
    /// default voice.
    /// </summary>
    private static byte[] SynthesizeWindows(string text, string nativeVoiceId, int rate, int volume)
    {
        dynamic voice = CreateSapi("SAPI.SpVoice");
        dynamic stream = CreateSapi("SAPI.SpMemoryStream");
        dynamic format = CreateSapi("SAPI.SpAudioFormat");
        try
        {
            format.Type = SapiFormat22kHz16BitMono;
            PutRef(stream, "Format", format);
            if (nativeVoiceId.Length > 0)
            {
                dynamic tokens = voice.GetVoices(string.Empty, string.Empty);
                for (int index = 0; index < (int)tokens.Count; index++)
                {
                    dynamic token = tokens.Item(index);
                    if (string.Equals((string)token.Id, nativeVoiceId, StringComparison.OrdinalIgnoreCase)
                        || string.Equals((string)token.GetDescription(0), nativeVoiceId, StringComparison.OrdinalIgnoreCase))
                    {
                        PutRef(voice, "Voice", token);
                        break;
                    }
                }
            }
            PutRef(voice, "AudioOutputStream", stream);
            voice.Rate = Math.Clamp(rate, -10, 10);
            voice.Volume = Math.Clamp(volume, 0, 100);
            voice.Speak(text, 0);
            return Wav((byte[])stream.GetData(), SapiSampleRate);
        }
        finally
        {
            Marshal.FinalReleaseComObject(format);
            Marshal.FinalReleaseComObject(stream);
            Marshal.FinalReleaseComObject(voice);
        }
    }

    private async Task<IReadOnlyList<TtsVoiceInfo>> NeuralVoicesAsync(CancellationToken cancellationToken)
    {
        using var request = NeuralRequest(HttpMethod.Get, "cognitiveservices/voices/list");
        using var response = await _http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        return document.RootElement.EnumerateArray()
            .Select(voice => new TtsVoiceInfo(
                SpeechVoiceId.NeuralPrefix + voice.GetProperty("ShortName").GetString(),
                (voice.TryGetProperty("LocalName", out var name) ? name.GetString() : null) ?? voice.GetProperty("ShortName").GetString()!,
                voice.TryGetProperty("Locale", out var locale) ? locale.GetString() ?? string.Empty : string.Empty))
            .ToArray();
    }

    /// <summary>
    /// Rate -10..10 becomes a speed multiplier of 0.5..2, the range the service accepts; volume is
    /// the absolute prosody volume.
    /// </summary>
    private async Task<byte[]> SynthesizeNeuralAsync(string text, string voiceName, int rate, int volume, CancellationToken cancellationToken)
    {
        if (!NeuralConfigured) throw new InvalidOperationException("faltan SPEECH_KEY y SPEECH_REGION");
        // Neural voice names start with their locale, as in "es-MX-DaliaNeural".
        var parts = voiceName.Split('-');
        var language = parts.Length >= 3 ? $"{parts[0]}-{parts[1]}" : "es-MX";
        var speed = Math.Pow(2, Math.Clamp(rate, -10, 10) / 10.0).ToString("0.###", CultureInfo.InvariantCulture);
        var ssml = $"<speak version='1.0' xmlns='http://www.w3.org/2001/10/synthesis' xml:lang='{SecurityElement.Escape(language)}'>"
            + $"<voice name='{SecurityElement.Escape(voiceName)}'><prosody rate='{speed}' volume='{Math.Clamp(volume, 0, 100)}'>"
            + $"{SecurityElement.Escape(text)}</prosody></voice></speak>";
        using var request = NeuralRequest(HttpMethod.Post, "cognitiveservices/v1");
        request.Headers.Add("X-Microsoft-OutputFormat", "riff-24khz-16bit-mono-pcm");
        request.Content = new StringContent(ssml, Encoding.UTF8, "application/ssml+xml");
        using var response = await _http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    private HttpRequestMessage NeuralRequest(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, $"https://{_neuralRegion}.tts.speech.microsoft.com/{path}");
        request.Headers.Add("Ocp-Apim-Subscription-Key", _neuralKey);
        request.Headers.UserAgent.ParseAdd("SelvaLix");
        return request;
    }

    private static dynamic CreateSapi(string progId) =>
        Activator.CreateInstance(Type.GetTypeFromProgID(progId)
            ?? throw new PlatformNotSupportedException("Las voces de Windows no están disponibles en este equipo."))!;

    /// <summary>SAPI sets its object-valued properties by reference, which plain assignment does not do.</summary>
    private static void PutRef(object target, string property, object value) =>
        target.GetType().InvokeMember(property, (BindingFlags)SapiPutRefFlags, null, target, [value]);

    /// <summary>SAPI lists a voice's languages as hexadecimal LCIDs such as "80a" or "409;9"; the first one is used.</summary>
    private static string CultureOf(string? lcids)
    {
        try { return CultureInfo.GetCultureInfo(int.Parse((lcids ?? string.Empty).Split(';')[0], NumberStyles.HexNumber)).Name; }
        catch (Exception exception) when (exception is FormatException or OverflowException or CultureNotFoundException) { return string.Empty; }
    }

    private static byte[] Wav(byte[] pcm, int sampleRate)
    {
        // 16-bit mono PCM: two bytes per sample.
        using var output = new MemoryStream(44 + pcm.Length);
        using var writer = new BinaryWriter(output);
        writer.Write("RIFF"u8); writer.Write(36 + pcm.Length); writer.Write("WAVE"u8);
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
        writer.Write(sampleRate); writer.Write(sampleRate * 2); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(pcm.Length); writer.Write(pcm);
        writer.Flush();
        return output.ToArray();
    }

    /// <summary>Length of a PCM WAV from its byte rate (header offset 28), past its 44-byte header.</summary>
    private static TimeSpan WavDuration(byte[] wav)
    {
        if (wav.Length <= 44) return TimeSpan.Zero;
        var byteRate = BitConverter.ToInt32(wav, 28);
        return byteRate <= 0 ? TimeSpan.Zero : TimeSpan.FromSeconds((wav.Length - 44) / (double)byteRate);
    }
}
