/*
 * Keeps an in-memory catalog of background tracks and dance events, seeded with built-in official
 * defaults. RobloxMusicLibrary.Load swaps that catalog for a music.json cache from a folder when
 * one can be read. RefreshAsync replaces it with the official and personal lists from the server,
 * writes them back to that same folder and raises Changed. Create, update and delete each call the
 * client first and then refresh, so the catalog shows a change only after that second round trip.
 * Each snapshot merges official and personal tracks per kind, in order, and drops repeated action
 * keys.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyreMex.App.Services;

/// <summary>Uma faixa do som de fundo, ou um evento de dança.</summary>
public sealed record RobloxTrack(
    string Id,
    string Scope,
    string Kind,
    string? ActionKey,
    string DisplayName,
    string AudioId,
    int? DurationSeconds,
    string? EmoteId,
    int SortOrder)
{
    /// <summary>
    /// Kind and Scope are compared with these by ordinal equality, so a track whose Kind matches
    /// neither constant ends up in neither Background nor Events.
    /// </summary>
    public const string BackgroundKind = "background";
    public const string EventKind = "event";
    public const string OfficialScope = "official";
    public const string PersonalScope = "personal";

    [JsonIgnore]
    public bool IsEvent => Kind == EventKind;
    [JsonIgnore]
    public bool IsOfficial => Scope == OfficialScope;
    [JsonIgnore]
    public string Details => IsEvent
        ? $"Audio {AudioId} · Emote {EmoteId} · {DurationSeconds} s"
        : $"Audio {AudioId}";

    [JsonIgnore]
    public string CatalogName => $"Música: {DisplayName} (todos, {DurationSeconds ?? 20} s)";
}

/// <summary>Os campos do formulário, sem a identidade.</summary>
public sealed record RobloxTrackDraft(string DisplayName, string AudioId, int? DurationSeconds, string? EmoteId);

/// <summary>O catálogo inteiro: o oficial puxado do servidor, e o do dono do PC na máquina dele.</summary>
public sealed record RobloxMusicSnapshot(
    IReadOnlyList<RobloxTrack> Official,
    IReadOnlyList<RobloxTrack> Personal)
{
    /// <summary>
    /// Five background tracks and four events, all in the official scope, with no personal entries.
    /// </summary>
    public static RobloxMusicSnapshot Defaults { get; } = new(
        Official:
        [
            Seed("101", RobloxTrack.BackgroundKind, null, "Tema de fondo 1", "122246623388309", null, null, 1),
            Seed("102", RobloxTrack.BackgroundKind, null, "Tema de fondo 2", "114567203046131", null, null, 2),
            Seed("103", RobloxTrack.BackgroundKind, null, "Tema de fondo 3", "122909351945702", null, null, 3),
            Seed("104", RobloxTrack.BackgroundKind, null, "Tema de fondo 4", "72609638916146", null, null, 4),
            Seed("105", RobloxTrack.BackgroundKind, null, "Tema de fondo 5", "1841590316", null, null, 5),
            Seed("201", RobloxTrack.EventKind, "dance_macarena", "Macarena", "74547115940194", 20, "120377619472998", 1),
            Seed("202", RobloxTrack.EventKind, "dance_passo_bem_solto", "Passo Bem Solto", "131921736109635", 20, "136253966736165", 2),
            Seed("203", RobloxTrack.EventKind, "dance_gangnam", "Gangnam Style", "88329784011316", 20, "104142334418357", 3),
            Seed("204", RobloxTrack.EventKind, "dance_rat", "Rat Dance", "108236999118620", 20, "98603994713783", 4)
        ],
        Personal: []);

    /// <summary>
    /// The number is appended to a fixed prefix, so "101" gives an id ending in "000000000101" and
    /// shaped like a GUID.
    /// </summary>
    private static RobloxTrack Seed(string number, string kind, string? key, string name,
                                    string audio, int? seconds, string? emote, int order)
        => new("00000000-0000-4000-8000-000000000" + number, RobloxTrack.OfficialScope,
               kind, key, name, audio, seconds, emote, order);

    [JsonIgnore]
    public IReadOnlyList<RobloxTrack> Background => Ordered(RobloxTrack.BackgroundKind);
    [JsonIgnore]
    public IReadOnlyList<RobloxTrack> Events => Ordered(RobloxTrack.EventKind);

    /// <summary>A assinatura do catálogo inteiro.</summary>
    [JsonIgnore]
    public string Signature
        => string.Join('\n', Background.Select(track =>
               $"b|{track.AudioId}|{track.DisplayName}")
               .Concat(Events.Select(track =>
               $"e|{track.ActionKey}|{track.DisplayName}|{track.AudioId}|{track.EmoteId}|{track.DurationSeconds}")));

    /// <summary>
    /// Recomputed on every access of Background or Events, with a fresh set of seen keys each time.
    /// </summary>
    private IReadOnlyList<RobloxTrack> Ordered(string kind)
    {
        static IEnumerable<RobloxTrack> Sorted(IEnumerable<RobloxTrack> tracks, string wanted)
            => tracks.Where(track => track.Kind == wanted)
                     .OrderBy(track => track.SortOrder)
                     .ThenBy(track => track.DisplayName, StringComparer.CurrentCultureIgnoreCase);

        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Official tracks come first, so an official event keeps its ActionKey over a personal one
        // with the same key. Within one list the lower SortOrder wins. Tracks with a null
        // ActionKey, like every default background, are never dropped.
        return Sorted(Official, kind).Concat(Sorted(Personal, kind))
                               .Where(track => track.ActionKey is null || seen.Add(track.ActionKey))
                               .ToArray();
    }
}

/// <summary>Onde o catálogo mora no PC.</summary>
public static class RobloxMusicStore
{
    public const string FileName = "music.json";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static RobloxMusicSnapshot? Load(string? folder)
    {
        // Null means no usable cache, and the library then falls back to Defaults.
        if (folder is null) return null;
        try
        {
            var file = Path.Combine(folder, FileName);
            if (!File.Exists(file)) return null;
            var snapshot = JsonSerializer.Deserialize<RobloxMusicSnapshot>(File.ReadAllText(file), JsonOptions);
            // Rejects a JSON literal null and a file that lacks either list.
            return snapshot is { Official: not null, Personal: not null } ? snapshot : null;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static void Save(string? folder, RobloxMusicSnapshot snapshot)
    {
        if (folder is null) return;
        try
        {
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, FileName);
            // Grava num arquivo inteiro e só depois troca: nunca deixa o JSON pela metade.
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(snapshot, JsonOptions));
            File.Move(file + ".tmp", file, overwrite: true);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            // Sem disco: o catálogo continua só na memória desta vez.
        }
    }
}

/// <summary>O catálogo, em memória: os padrões na hora, e o que o servidor devolve depois.</summary>
public sealed class RobloxMusicLibrary
{
    public RobloxMusicSnapshot Current { get; private set; } = RobloxMusicSnapshot.Defaults;
    public DateTimeOffset? RefreshedAt { get; private set; }

    /// <summary>Avisa quem estiver na tela para se pintar de novo.</summary>
    public event EventHandler? Changed;

    private string? _folder;

    /// <summary>Mostra o cache do PC, ou os padrões se não houver.</summary>
    public void Load(string? folder)
    {
        _folder = folder;
        // Cached data is not counted as fresh, so the refresh time is cleared.
        RefreshedAt = null;
        Current = RobloxMusicStore.Load(folder) ?? RobloxMusicSnapshot.Defaults;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task RefreshAsync(SelvaLixLibraryClient client, CancellationToken cancellationToken = default)
    {
        // Os dois ao mesmo tempo.
        var officialTask = client.ListRobloxTracksAsync(RobloxTrack.OfficialScope, cancellationToken);
        var personalTask = client.ListRobloxTracksAsync(RobloxTrack.PersonalScope, cancellationToken);
        // If either request fails, the exception propagates before Current changes. The cache is
        // not written and Changed is not raised. The awaits below only read the finished results.
        await Task.WhenAll(officialTask, personalTask);
        var official = await officialTask;
        var personal = await personalTask;

        Current = new RobloxMusicSnapshot(official, personal);
        RefreshedAt = DateTimeOffset.Now;
        // Writes to the folder from the last Load. Before any Load the folder is null, and nothing
        // is saved.
        RobloxMusicStore.Save(_folder, Current);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task CreateAsync(SelvaLixLibraryClient client, string scope, string kind, RobloxTrackDraft draft)
    {
        // The server call cannot be cancelled. If it throws, no refresh follows and Current stays
        // as it was.
        await client.CreateRobloxTrackAsync(scope, kind, draft, CancellationToken.None);
        await RefreshAsync(client);
    }

    public async Task UpdateAsync(SelvaLixLibraryClient client, RobloxTrack track, RobloxTrackDraft draft)
    {
        // The existing track is passed alongside the draft, because the draft has no identity of
        // its own.
        await client.UpdateRobloxTrackAsync(track, draft, CancellationToken.None);
        await RefreshAsync(client);
    }

    public async Task DeleteAsync(SelvaLixLibraryClient client, RobloxTrack track)
    {
        // Same pattern as create: the deletion shows in Current only after the refresh succeeds.
        await client.DeleteRobloxTrackAsync(track, CancellationToken.None);
        await RefreshAsync(client);
    }
}
