/*
 * Checks the TTS text filter and the playback queue. The filter tests pin down which words count
 * as repeated and when repeated syllables shrink. The queue test saves settings, builds
 * TtsPlaybackService from them and pauses it. It then enqueues live events and checks which ones
 * are refused and the order of the accepted ones. Next it drives the overlay's TTS routes by hand
 * (publishing audio, fetching it, posting completion), then unpauses and waits for the queue to
 * drain with a voice error.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SyreMex.App.Services;
using SyreMex.Core.Live;

namespace SyreMex.App.Tests;

public class TtsTests
{
    private static readonly HttpClient Http = new() { BaseAddress = new Uri(OverlayWebServer.Url) };

    [Fact]
    public void RepeatedWordsAreFoundAfterStretchedLettersAndLaughterShrink()
    {
        // HOLAAA still matches hola once its stretched letters shrink, whatever the case.
        Assert.True(TtsTextFilter.HasRepeatedWord("hola HOLAAA amigos"));
        // Both words end up as the same laugh, so they count as a repeat.
        Assert.True(TtsTextFilter.HasRepeatedWord("jajajaja jaja"));
        // The repeat must be next to the first word; a word in between means no repeat.
        Assert.False(TtsTextFilter.HasRepeatedWord("hola amigo hola"));
        Assert.False(TtsTextFilter.HasRepeatedWord(""));
        // Five copies of ja shrink to two.
        Assert.Equal("jaja que risa", TtsTextFilter.CollapseRepeatedSyllables("jajajajaja que risa"));
    }

    [Fact]
    public void WordsSplitOnPunctuationAndSyllablesCollapseOnlyFromThreeCopiesOfTwoToFourLetters()
    {
        // The ¡, comma and ! are split off, leaving two equal words.
        Assert.True(TtsTextFilter.HasRepeatedWord("¡Hola, hola!"));
        // Numbers count as words too.
        Assert.True(TtsTextFilter.HasRepeatedWord("gané 10 10 veces"));
        // hola and holas differ, so there is no repeat.
        Assert.False(TtsTextFilter.HasRepeatedWord("hola holas"));
        // Three copies of the four-letter unit hola shrink to two.
        Assert.Equal("holahola", TtsTextFilter.CollapseRepeatedSyllables("holaholahola"));
        // Copies match regardless of case; the result here is JAJA.
        Assert.Equal("JAJA", TtsTextFilter.CollapseRepeatedSyllables("JAjaJA"));
        // Only two copies, so nothing shrinks.
        Assert.Equal("jaja", TtsTextFilter.CollapseRepeatedSyllables("jaja"));
        // A one-letter unit is left alone by this method.
        Assert.Equal("siiiii", TtsTextFilter.CollapseRepeatedSyllables("siiiii"));
        // A five-letter unit is too long, so all three copies stay.
        Assert.Equal("abcdeabcdeabcde", TtsTextFilter.CollapseRepeatedSyllables("abcdeabcdeabcde"));
    }

    [Fact]
    public async Task LiveEventsAreFilteredQueuedByPriorityAndTheOverlayServesTheirAudio()
    {
        await using var server = new OverlayWebServer();
        await server.StartAsync();
        var settingsService = new TtsSettingsService();
        // Blocks the word feo and sets a 30-second per-user cooldown.
        settingsService.Save(TtsSettings.Default with { Enabled = true, BlockedWords = "feo", UserCooldownSeconds = 30 });
        // As MainWindow and its TTS panel: the service starts from the saved settings.
        await using var tts = new TtsPlaybackService(server, settingsService.Load(), null, new ViewerVoiceService());
        // Paused, so accepted items stay pending and can be inspected before any synthesis.
        tts.TogglePause();
        var control = await Http.GetFromJsonAsync<JsonElement>("tts/control");
        Assert.True(control.GetProperty("paused").GetBoolean());

        // Accepted: feo, the link and the emoji are dropped, and the laugh shrinks to jaja. The
        // siiiiii becomes siii through some step other than CollapseRepeatedSyllables, which
        // leaves siiiii unchanged.
        Assert.True(tts.TryEnqueue(LayerTests.Event(LiveEventType.Chat, "ana", message: "hola feo https://x.io siiiiii 😀 jajajajaja")));
        // Refused: the message starts with !.
        Assert.False(tts.TryEnqueue(LayerTests.Event(LiveEventType.Chat, "ana", message: "!comando")));
        // Refused: it contains a repeated word.
        Assert.False(tts.TryEnqueue(LayerTests.Event(LiveEventType.Chat, "ana", message: "hola hola")));
        // A gift with isFinal false is refused; the same gift marked final is accepted below.
        Assert.False(tts.TryEnqueue(LayerTests.Event(LiveEventType.Gift, "beto", quantity: 2, coins: 10, isFinal: false)));
        Assert.True(tts.TryEnqueue(LayerTests.Event(LiveEventType.Follow, "caro")));
        // The same follow from caro a second time is refused.
        Assert.False(tts.TryEnqueue(LayerTests.Event(LiveEventType.Follow, "caro")));
        Assert.False(tts.TryEnqueue(LayerTests.Event(LiveEventType.Like, "caro", quantity: 500)));
        Assert.True(tts.TryEnqueue(LayerTests.Event(LiveEventType.Gift, "beto", quantity: 2, coins: 10)));

        var pending = tts.Snapshot().Pending;
        // The gift and follow come before the chat even though the chat was enqueued first, so
        // priority outranks arrival order.
        Assert.Equal(["Regalo", "Seguidor", "Chat"], pending.Select(entry => entry.Source));
        Assert.StartsWith("beto envió 2 ", pending[0].Text);
        Assert.Equal("ana dice: hola siii jaja", pending[2].Text);

        // What the queue does once a voice is synthesized: the page polls the message, fetches its
        // audio and reports the end of playback.
        var start = (await Http.GetFromJsonAsync<JsonElement>("tts/poll")).GetProperty("cursor").GetInt64();
        var id = Guid.NewGuid();
        var completed = new TaskCompletionSource<Guid>();
        // Subscribed before the completion is posted, so the event cannot be missed.
        server.TtsPlaybackCompleted += (_, finished) => completed.TrySetResult(finished);
        // The server holds the bytes 1, 2, 3 as audio/wav under id and serves them at the
        // message's audioUrl until RemoveTtsAudio is called.
        server.PublishTts(new TtsWebMessage(id, pending[0].Text, true, 90), [1, 2, 3], "audio/wav");
        var message = JsonDocument.Parse((await Http.GetFromJsonAsync<JsonElement>($"tts/poll?after={start}"))
            .GetProperty("messages")[0].GetProperty("payload").GetString()!).RootElement;
        var audio = await Http.GetAsync(message.GetProperty("audioUrl").GetString());
        Assert.Equal("audio/wav", audio.Content.Headers.ContentType?.MediaType);
        Assert.Equal([1, 2, 3], await audio.Content.ReadAsByteArrayAsync());
        await Http.PostAsync($"tts/complete/{id}", null);
        // Posting completion raises TtsPlaybackCompleted with the same id; the wait is bounded at
        // 5 seconds.
        Assert.Equal(id, await completed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        server.RemoveTtsAudio(id);
        // Once removed, the audio route answers 404 for that id.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync($"tts/audio/{id}")).StatusCode);

        // Without Windows voices each item fails to synthesize: the queue still drains and reports it.
        tts.TogglePause();
        // Waits up to 50 times at 100 ms each; the loop ends early only once the state is the
        // voice error and no items are left pending.
        for (var attempt = 0; attempt < 50 && tts.Snapshot() is { State: not "Error de voz" } or { Pending.Count: > 0 }; attempt++)
            await Task.Delay(100);
        Assert.Equal(("Error de voz", 0), (tts.Snapshot().State, tts.Snapshot().Pending.Count));
    }
}
