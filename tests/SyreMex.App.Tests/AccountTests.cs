/*
 * Checks the app's account services against a cloud URL where nothing answers, so only local
 * behaviour is exercised: sign-in failure, session files on disk, entitlement dates and the device
 * id. One test plants a session and an access cache in the secure store's files. It then expects
 * the access client to give no access from them and to need a session before refreshing. Services
 * built later in a test read what earlier ones wrote to TestData.SecureStorePath.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SyreMex.App.Services;

namespace SyreMex.App.Tests;

public class AccountTests
{
    /// <summary>
    /// Only the API base URL is set; the other three settings are empty.
    /// </summary>
    private static readonly CloudIntegrationSettings Settings = new("http://127.0.0.1:9/", "", "", "");

    [Fact]
    public async Task SignInThroughTheStandInIsRefusedAndSignOutLeavesNoSession()
    {
        var authentication = new CloudAuthenticationService(Settings);

        // With nothing answering, sign-in throws a DriveAccountException with code login_failed
        // instead of returning.
        var refused = await Assert.ThrowsAsync<DriveAccountException>(() => authentication.LoginAsync(default));

        Assert.Equal("login_failed", refused.Code);
        Assert.False(authentication.IsAuthenticated);
        Assert.Null(await authentication.GetValidAccessTokenAsync());
        await authentication.LogoutAsync();
        // Logging out after a failed sign-in leaves no session file behind.
        Assert.False(authentication.HasPersistedSession);
    }

    [Fact]
    public async Task AccountAccessNeedsASessionAndAForgedCacheGivesNoAccess()
    {
        var device = new DeviceIdentityService();
        // A second service returns the same id, so the id is kept between instances.
        Assert.Equal(device.DeviceId, new DeviceIdentityService().DeviceId);

        // A session and an access cache planted on disk, signed with a key that is not the server's.
        var claims = JsonSerializer.SerializeToUtf8Bytes(new
        {
            accountCode = "DLG-AB12-CD34", deviceIdHash = (string?)null, role = "admin", plan = "full", status = "active",
            fullAccessUntil = DateTimeOffset.UtcNow.AddDays(30), issuedAt = DateTimeOffset.UtcNow, refreshAfter = DateTimeOffset.UtcNow.AddDays(1)
        });
        // A new P-256 key each run; its SHA-256 signature over the claims is well formed but made
        // with this key.
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var entitlement = new { payload = Base64Url(claims), signature = Base64Url(forger.SignData(claims, HashAlgorithmName.SHA256)) };
        var access = JsonSerializer.Deserialize<JsonElement>(
            """{"accountCode":"DLG-AB12-CD34","role":"admin","plan":"full","effectivePlan":"full","status":"active","fullAccessUntil":null,"graceUntil":null,"inGrace":false,"revision":1,"device":{"bound":true,"name":"pc","boundAt":null,"releaseAfter":null},"validation":{"issuedAt":"2026-01-01T00:00:00Z","refreshAfter":"2099-01-01T00:00:00Z","offlineHours":72},"pricing":{"monthlyUsdCents":0,"graceDays":3},"limits":{"groups":null,"assignmentsPerGroup":null,"mediaPerAlert":null,"personalAssets":null,"rankingEntries":null,"recentEntries":null,"generalAlertChannels":null,"gameAlertChannels":null,"blockedLayers":[]}}""");
        // The path for "x" is only used to find the store's folder so it exists before the files
        // are written.
        Directory.CreateDirectory(Path.GetDirectoryName(TestData.SecureStorePath("x"))!);
        File.WriteAllText(TestData.SecureStorePath("cloud-session.dat"), JsonSerializer.Serialize(new
        {
            AccessToken = "token", RefreshToken = "refresh", ExpiresAt = DateTimeOffset.UtcNow.AddHours(1),
            DisplayName = "Streamer", SecondaryName = "streamer", Permissions = Array.Empty<string>()
        }));
        File.WriteAllText(TestData.SecureStorePath("access-cache.v2.dat"), JsonSerializer.Serialize(new { Access = access, Entitlement = entitlement }));

        var authentication = new CloudAuthenticationService(Settings);
        using var client = new AccountAccessClient(Settings.ApiBaseUrl, authentication, device);

        Assert.True(authentication.HasPersistedSession);
        // The planted cache loads as null and grants no protected access, even though the session
        // file is accepted.
        Assert.Null(client.LoadOfflineCache());
        Assert.False(client.TryUseProtectedOperationalAccess());
        authentication.ClearLocalSession();
        // With the session cleared, refresh fails with session_required.
        var refused = await Assert.ThrowsAsync<DriveAccountException>(() => client.RefreshOrBindAsync());
        Assert.Equal("session_required", refused.Code);
    }

    [Fact]
    public void EntitlementPolicyGivesFullAccessThroughTheGraceDaysOnly()
    {
        var until = new DateTimeOffset(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);

        // An admin gets the full plan even with a limited plan and no end date.
        Assert.Equal("full", AccountEntitlementPolicy.Evaluate("admin", "limited", null, until).EffectivePlan);
        // Three days after the end is still full, in grace; one day before is full, not in grace;
        // one second past three days is limited; full with no end date is limited.
        var inGrace = AccountEntitlementPolicy.Evaluate("user", "full", until, until.AddDays(3));
        Assert.Equal(("full", true), (inGrace.EffectivePlan, inGrace.InGrace));
        var before = AccountEntitlementPolicy.Evaluate("user", "full", until, until.AddDays(-1));
        Assert.Equal(("full", false), (before.EffectivePlan, before.InGrace));
        Assert.Equal("limited", AccountEntitlementPolicy.Evaluate("user", "full", until, until.AddDays(3).AddSeconds(1)).EffectivePlan);
        Assert.Equal("limited", AccountEntitlementPolicy.Evaluate("user", "full", null, until).EffectivePlan);
    }

    [Fact]
    public void DeviceIdentityIsKeptInTheSecureStoreAndAMalformedOneIsReplaced()
    {
        var store = new SecureLocalStore();
        var device = new DeviceIdentityService();
        Assert.Equal(device.DeviceId, store.Read<StoredDevice>("device.dat")?.DeviceId);
        // A device id is 43 characters from the base64url alphabet.
        Assert.Matches("^[A-Za-z0-9_-]{43}$", device.DeviceId);

        // An id with a slash, a plus and a space is malformed, so the next service replaces it and
        // stores the new one.
        store.Write("device.dat", new StoredDevice("not/a+valid id"));
        var replaced = new DeviceIdentityService().DeviceId;

        Assert.Matches("^[A-Za-z0-9_-]{43}$", replaced);
        Assert.NotEqual(device.DeviceId, replaced);
        Assert.Equal(replaced, store.Read<StoredDevice>("device.dat")?.DeviceId);
        Assert.Equal(replaced, new DeviceIdentityService().DeviceId);
    }

    /// <summary>
    /// Mirrors the shape of device.dat so the test can read and overwrite the stored id.
    /// </summary>
    private sealed record StoredDevice(string DeviceId);

    /// <summary>
    /// Standard Base64 with padding dropped and '+' and '/' swapped for '-' and '_'.
    /// </summary>
    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
