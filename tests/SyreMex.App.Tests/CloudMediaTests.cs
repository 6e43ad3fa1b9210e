/*
 * Exercises the cloud media services while signed out against an address where nothing listens, so
 * every path that needs the library or the tunnel must stop at the session gate with its message.
 * It also checks the rules that work locally: which picked files an upload plan keeps, how the
 * cache names, matches and serves kept copies, and how name search ignores case and accents. A
 * further test follows the states PermanentPublicUrlService reports as it is started, given a
 * hostname and stopped. SignedOut clears any kept session before the services are built. Library,
 * Asset and TempFile build the client, asset records and files the tests use.
 */
using SyreMex.App.Services;
using SyreMex.App.Services.Cloud;
using SyreMex.App.ViewModels;

namespace SyreMex.App.Tests;

public class CloudMediaTests
{
    // Nothing listens there: a request that got past the session gate would fail with another message.
    private static readonly CloudIntegrationSettings Settings = new("http://127.0.0.1:9/", "", "", "");
    /// <summary>
    /// The message every library call throws when there is no session.
    /// </summary>
    private const string LibraryNeedsSession = "Inicia sesión para usar la biblioteca en la nube.";

    [Fact]
    public void UploadPlanKeepsAllowedFilesWithinSizeAndQuota()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        string File(string name, int bytes)
        {
            var path = Path.Combine(folder, name);
            System.IO.File.WriteAllBytes(path, new byte[bytes]);
            return path;
        }
        // Limits in bytes: images up to 100, video up to 1000, audio up to 50, with a 1000-byte
        // personal quota.
        var policy = new CloudMediaPolicy(new CloudMediaSizeLimits(Image: 100, Video: 1000, Audio: 50), PersonalQuotaBytes: 1000);

        // Only image and video are allowed. After a.png (60) and b.webm (900) are kept, c.mp4's
        // 500 would bring the total to 1460, past the quota; big.png is over 100; empty.mp3,
        // text.txt, missing.png and song.mp3 are refused too, six in all.
        var plan = CloudMediaUploadPolicy.CreatePlan(
            [File("a.png", 60), File("b.webm", 900), File("c.mp4", 500), File("big.png", 101), File("empty.mp3", 0),
             File("text.txt", 10), Path.Combine(folder, "missing.png"), File("song.mp3", 40)],
            policy, new HashSet<string> { "image", "video" }, personalBytesInUse: 0, enforcePersonalQuota: true);

        Assert.Equal(["a.png", "b.webm"], plan.Candidates.Select(candidate => Path.GetFileName(candidate.FilePath)));
        // The display name is the file name without its extension.
        Assert.Equal(["a", "b"], plan.Candidates.Select(candidate => candidate.DisplayName));
        Assert.Equal(6, plan.Rejected.Count);
        Assert.Contains(plan.Rejected, reason => reason.StartsWith("c.mp4: la carga superaría la cuota"));
        Assert.Contains(plan.Rejected, reason => reason.StartsWith("big.png:") && reason.Contains("supera el límite"));
        Assert.Contains(plan.Rejected, reason => reason == "song.mp3: el formato no está permitido en este selector.");
    }

    [Fact]
    public async Task CacheServesAKeptCopyAndAMissGoesToTheLibraryWhichNeedsASession()
    {
        var (authentication, device) = SignedOut();
        using var library = Library(authentication, device);
        var cache = new CloudMediaCacheService();
        // A new GUID so no earlier copy in the shared cache matches this asset.
        var id = Guid.NewGuid().ToString("N");
        // CloudAssetItem holds a WPF image, so its records are built anew here rather than copied with 'with'.
        var asset = Asset(id, "Intro/día 1", ".PNG", 5);
        await cache.StoreLocalCopyAsync(asset, TempFile("intro.png", 5));

        // The copy stored just before is served, so the library is never called.
        var path = await cache.GetOrDownloadAsync(library, asset);
        // The slash in the name becomes an underscore, the name is followed by "--", and the
        // extension ".PNG" is kept in lower case.
        Assert.StartsWith("Intro_día 1--", Path.GetFileName(path));
        Assert.EndsWith(".png", path);
        Assert.Equal(5, new FileInfo(path).Length);
        // The same id with the extension spelled without a dot and a size of 0 still resolves to
        // the kept file.
        Assert.Equal(path, await cache.GetOrDownloadAsync(library, Asset(id, "Intro/día 1", "png", 0)));
        // [11..] drops "Intro_día 1", which is 11 characters, so the match goes by what follows
        // the name and ignores the folder and the prefix.
        Assert.True(cache.MatchesCachedPath(asset, Path.Combine("old", "Otro nombre" + Path.GetFileName(path)[11..])));
        Assert.False(cache.MatchesCachedPath(Asset("other", "Intro/día 1", "png", 5), path));

        // A missing copy, or one of another size, is downloaded: without a session no request is sent.
        foreach (var miss in new[] { Asset("other", "Intro/día 1", "png", 5), Asset(id, "Intro/día 1", "png", 6) })
            Assert.Equal(LibraryNeedsSession, (await Assert.ThrowsAsync<InvalidOperationException>(() => cache.GetOrDownloadAsync(library, miss))).Message);
        // Failed downloads leave no .partial files, and the kept 5-byte copy is not touched.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!, "*.partial"));
        Assert.Equal(5, new FileInfo(path).Length);
    }

    [Fact]
    public async Task RestoreOfALegacyPathStopsAtTheSessionGate()
    {
        var (authentication, device) = SignedOut();
        using var library = Library(authentication, device);
        var restore = new CloudMediaRestoreService(library, new CloudMediaCacheService());
        // A path saved without a cloud reference is looked up in the library listing, which needs a session.
        var legacy = new AssignmentListItem { AlertMediaPath = Path.Combine("elsewhere", "old.png") };

        Assert.Equal(LibraryNeedsSession, (await Assert.ThrowsAsync<InvalidOperationException>(() => restore.RestoreAsync([legacy]))).Message);
        // The failed restore leaves the item's path as it was.
        Assert.Equal(Path.Combine("elsewhere", "old.png"), legacy.AlertMediaPath);
        // An empty path with no reference gives an empty result without reaching the session gate.
        Assert.Equal(new CloudMediaItemRestoreResult("", null, false, false), await restore.RestoreItemAsync("", null));
    }

    [Fact]
    public async Task PickerSearchIgnoresCaseAndAccentsButItsListNeedsASession()
    {
        var asset = new CloudAssetItem("1", "official", "Café Feliz", "intro_FINAL.png", "image", "image/png", "png", 1, DateTimeOffset.UnixEpoch, "");

        // "  cafe " matches "Café" after trimming and dropping accents; "final" matches the file
        // name; a query of only spaces matches anything.
        Assert.True(CloudAssetSearch.MatchesName(asset, "  cafe "));
        Assert.True(CloudAssetSearch.MatchesName(asset, "FELIZ"));
        Assert.True(CloudAssetSearch.MatchesName(asset, "final"));
        Assert.True(CloudAssetSearch.MatchesName(asset, " "));
        Assert.False(CloudAssetSearch.MatchesName(asset, "triste"));

        var (authentication, device) = SignedOut();
        using var library = Library(authentication, device);
        Assert.Equal(LibraryNeedsSession, (await Assert.ThrowsAsync<InvalidOperationException>(() => library.ListAsync("official", "image"))).Message);
    }

    [Fact]
    public async Task PublicUrlWaitsForTheTunnelWhichNeedsASessionAndThenFollowsItsHostname()
    {
        var (authentication, device) = SignedOut();
        await using var publicUrls = new PermanentPublicUrlService();
        publicUrls.Configure(Settings.ApiBaseUrl);
        await using var tunnel = new ManagedTunnelService(
            Settings.ApiBaseUrl, token => authentication.GetValidAccessTokenAsync(token), () => device.DeviceId);
        var states = new List<PublicSourceState>();
        // Every state change is collected and compared in order at the end.
        publicUrls.StateChanged += (_, state) => states.Add(state);

        Assert.Equal(new PublicSourceState(false, "La dirección pública se prepara al iniciar sesión."), new PublicSourceState(publicUrls.IsReady, publicUrls.Status));
        Assert.Equal("", publicUrls.PublicChallengeUrl());
        // Preparing the tunnel without a session fails before any request and leaves Hostname
        // unset.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => tunnel.EnsureAsync(default));
        Assert.Equal("Inicia sesión para preparar la dirección permanente.", refused.Message);
        Assert.Null(tunnel.Hostname);

        // After sign-in the app starts the service and hands it the tunnel's hostname.
        publicUrls.Start();
        publicUrls.AdoptAutomaticHostname("127.0.0.1:9");
        Assert.True(publicUrls.IsReady);
        Assert.Equal("http://127.0.0.1:9/alerts/challenge", publicUrls.PublicChallengeUrl());
        Assert.Equal("http://127.0.0.1:9/alerts/general/2", publicUrls.PublicGeneralAlertUrl(2));
        await publicUrls.StopAsync();
        // After stopping, URLs come back empty.
        Assert.Equal("", publicUrls.PublicOverlayUrl(Guid.Empty));
        // Three events are raised: preparing on Start, ready on adopting the hostname, stopped on
        // StopAsync; the state before Start raises none.
        Assert.Equal(
            [new(false, "Preparando la dirección pública…"), new(true, "Dirección pública lista: http://127.0.0.1:9/"), new PublicSourceState(false, "La dirección pública está detenida.")],
            states);
    }

    /// <summary>The cloud services as MainWindow wires them, with no session kept on this PC.</summary>
    private static (CloudAuthenticationService, DeviceIdentityService) SignedOut()
    {
        var authentication = new CloudAuthenticationService(Settings);
        // Clears any session another test left in the shared store.
        authentication.ClearLocalSession();
        return (authentication, new DeviceIdentityService());
    }

    private static SelvaLixLibraryClient Library(CloudAuthenticationService authentication, DeviceIdentityService device) =>
        new(Settings.ApiBaseUrl, token => authentication.GetValidAccessTokenAsync(token), () => device.DeviceId);

    /// <summary>
    /// The file name is the name followed by the extension as given, so the tests can vary its
    /// spelling.
    /// </summary>
    private static CloudAssetItem Asset(string id, string name, string extension, long size) =>
        new(id, "personal", name, name + extension, "image", "image/png", extension, size, DateTimeOffset.UnixEpoch, "");

    private static string TempFile(string name, int bytes)
    {
        // A new temp folder for each file, so names never clash.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }
}
