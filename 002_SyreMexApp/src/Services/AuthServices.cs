/*
 * Signs the streamer in to the cloud through an Auth0 OIDC client configured from
 * cloud-settings.json beside the executable. The resulting session (tokens, expiry, names and
 * permissions) is saved in SecureLocalStore and read back on construction. Login and refresh both
 * go through Accept, which decodes the permissions claim and persists the session.
 * GetValidAccessTokenAsync lets one caller at a time check or refresh the token, and a refresh
 * that cannot or does not succeed ends the local session. The file also embeds a public key
 * constant in SPKI text form.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Auth0.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;

namespace SyreMex.App.Services;

public static class AccessSigningKey
{
    public const string PublicKeySpki = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE9hKL3f7mCtCcd/5gfVcPtBFG2dvYJlZtw4iUn09yU6qPDQMCRA3tEji+SdxgNbvdEpDC9JbzT8LyFQCWyZNpCg==";
}

public enum CloudSessionRestoreResult
{
    NoSession,
    Online,
    Offline
}

/// <summary>
/// Cloud endpoints of this install, read from cloud-settings.json next to the program.
/// </summary>
public sealed record CloudIntegrationSettings(string ApiBaseUrl, string Auth0Domain, string Auth0ClientId, string Auth0Audience)
{
    public static CloudIntegrationSettings Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "cloud-settings.json");
        // Property names match case-insensitively. A missing file throws from File.ReadAllText,
        // and a JSON literal null throws InvalidOperationException.
        return JsonSerializer.Deserialize<CloudIntegrationSettings>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("cloud-settings.json no contiene la configuración de la nube.");
    }
}

/// <summary>
/// The streamer's cloud sign-in: the identity provider's tokens kept in the secure local store,
/// refreshed before they expire, with the names and permissions they carry.
/// </summary>
public sealed class CloudAuthenticationService
{
    private const string SessionFileName = "cloud-session.dat";
    private readonly Auth0Client _client;
    private readonly string _audience;
    private readonly SecureLocalStore _store = new();
    /// <summary>
    /// This one-slot gate makes concurrent callers wait, so only one refresh request runs for a
    /// given token.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private SavedCloudSession? _session;

    public CloudAuthenticationService(CloudIntegrationSettings settings)
    {
        _client = new Auth0Client(new Auth0ClientOptions
        {
            Domain = settings.Auth0Domain,
            ClientId = settings.Auth0ClientId,
            Scope = "openid profile email offline_access"
        });
        _audience = settings.Auth0Audience;
        // A null result from the store leaves the service signed out.
        _session = _store.Read<SavedCloudSession>(SessionFileName);
    }

    public bool IsAuthenticated => _session is not null;
    /// <summary>
    /// A session without a refresh token counts as signed in but not as persisted, because it
    /// cannot be renewed once the access token expires.
    /// </summary>
    public bool HasPersistedSession => !string.IsNullOrEmpty(_session?.RefreshToken);
    public string DisplayName => _session?.DisplayName ?? string.Empty;
    public string SecondaryName => _session?.SecondaryName ?? string.Empty;

    /// <summary>
    /// Comparing with true turns a missing session into false.
    /// </summary>
    public bool HasPermission(string permission) => _session?.Permissions.Contains(permission) == true;

    public async Task LoginAsync(CancellationToken cancellationToken)
    {
        // The audience goes as an extra authorize parameter, so the access token is issued for the
        // API rather than only for the user info endpoint.
        var result = await _client.LoginAsync(new { audience = _audience }, cancellationToken);
        if (result.IsError)
            throw new DriveAccountException("login_failed", result.ErrorDescription ?? result.Error);
        Accept(result.AccessToken, result.RefreshToken, result.AccessTokenExpiration,
            result.User?.FindFirst("name")?.Value, result.User?.FindFirst("nickname")?.Value ?? result.User?.FindFirst("email")?.Value);
    }

    /// <summary>
    /// The current access token, refreshed when it expires within a minute; null when signed out
    /// or when the refresh is refused, which also ends the local session.
    /// </summary>
    public async Task<string?> GetValidAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        await _refreshGate.WaitAsync(cancellationToken);
        try
        {
            var session = _session;
            if (session is null) return null;
            // The one-minute margin means a token with 30 seconds left is refreshed now instead of
            // expiring in flight.
            if (session.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1)) return session.AccessToken;
            if (string.IsNullOrEmpty(session.RefreshToken)) { ClearLocalSession(); return null; }
            var refreshed = await _client.RefreshTokenAsync(session.RefreshToken, cancellationToken);
            if (refreshed.IsError) { ClearLocalSession(); return null; }
            // The old refresh token is kept when the response carries no new one. The names are
            // carried over because only Accept stores them.
            Accept(refreshed.AccessToken, refreshed.RefreshToken ?? session.RefreshToken, refreshed.AccessTokenExpiration,
                session.DisplayName, session.SecondaryName);
            return refreshed.AccessToken;
        }
        finally
        {
            // Releasing in finally keeps a cancelled or failed refresh from locking out every
            // later caller.
            _refreshGate.Release();
        }
    }

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // The local session is cleared first, so the app is signed out locally even if the remote
        // logout throws or is cancelled.
        ClearLocalSession();
        await _client.LogoutAsync(cancellationToken);
    }

    public void ClearLocalSession()
    {
        _session = null;
        _store.Delete(SessionFileName);
    }

    private void Accept(string accessToken, string? refreshToken, DateTimeOffset expiresAt, string? displayName, string? secondaryName)
    {
        _session = new SavedCloudSession(accessToken, refreshToken, expiresAt, displayName, secondaryName, Permissions(accessToken));
        _store.Write(SessionFileName, _session);
    }

    /// <summary>The "permissions" claim of the access token (a JWT), or none.</summary>
    private static string[] Permissions(string accessToken)
    {
        var parts = accessToken.Split('.');
        // A token that is not three dot-separated segments, such as an opaque token, yields no
        // permissions.
        if (parts.Length != 3) return [];
        try
        {
            // Converts the base64url payload to standard base64 and pads it to a multiple of 4.
            // For example, a length of 10 gets (4 - 2) % 4 = 2 '=' characters, and a length of 12
            // gets none.
            var text = parts[1].Replace('-', '+').Replace('_', '/');
            using var payload = JsonDocument.Parse(Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=')));
            return payload.RootElement.TryGetProperty("permissions", out var permissions) && permissions.ValueKind == JsonValueKind.Array
                ? permissions.EnumerateArray().Select(permission => permission.GetString() ?? string.Empty).ToArray()
                : [];
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// The shape serialized into cloud-session.dat; changing it affects sessions already saved on
    /// disk.
    /// </summary>
    private sealed record SavedCloudSession(
        string AccessToken,
        string? RefreshToken,
        DateTimeOffset ExpiresAt,
        string? DisplayName,
        string? SecondaryName,
        string[] Permissions);
}
