/*
 * Manages this computer's account access against a remote HTTP API and keeps a locally stored copy
 * for offline use. Every request is built by AuthorizedAsync with a bearer token from the
 * authentication service and a device id header, and EnsureSuccess turns non-success replies into
 * DriveAccountException. Bind and refresh replies pass through Trusted, which replaces the
 * server's role, plan, status, device binding and validity times with claims from
 * AccessEntitlementVerifier. AcceptOnline then sets Current and writes the cache and a clock
 * stamp, which LoadOfflineCache and TryUseProtectedOperationalAccess later reuse without the
 * network. The admin methods return server snapshots without that entitlement check.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SyreMex.App.Services;

/// <summary>
/// Owns its HttpClient, so disposing this object releases it; the store and the services passed in
/// are not disposed here.
/// </summary>
public sealed class AccountAccessClient : IDisposable
{
    /// <summary>
    /// The v2 cache holds the snapshot together with its entitlement; the legacy name is only ever
    /// deleted, so an older cache file is never read.
    /// </summary>
    private const string CacheFileName = "access-cache.v2.dat";
    private const string LegacyCacheFileName = "access-cache.dat";
    /// <summary>
    /// Holds the last UTC time at which access was accepted, so a system clock moved backwards can
    /// be detected.
    /// </summary>
    private const string ClockFileName = "access-clock.dat";
    private readonly HttpClient _httpClient;
    private readonly CloudAuthenticationService _authentication;
    private readonly DeviceIdentityService _device;
    private readonly SecureLocalStore _store = new();
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON fields from the server bind to the PascalCase
    /// record properties.
    /// </summary>
    private readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    public AccountAccessClient(string apiBaseUrl, CloudAuthenticationService authentication, DeviceIdentityService device)
    {
        _authentication = authentication;
        _device = device;
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(apiBaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    /// <summary>
    /// Set by online acceptance, by a successful offline load and by
    /// TryUseProtectedOperationalAccess; cleared to null by UnbindAsync and ClearLocalAccess.
    /// </summary>
    public AccountAccessSnapshot? Current { get; private set; }
    /// <summary>
    /// True only after access came from the local cache; an online acceptance resets it to false.
    /// </summary>
    public bool IsOffline { get; private set; }

    /// <summary>
    /// Registers this device with the account, sending device and profile names; the reply goes
    /// through the same verification and caching as a refresh.
    /// </summary>
    public async Task<AccountAccessSnapshot> BindAsync(CancellationToken cancellationToken = default)
    {
        using var request = await AuthorizedAsync(HttpMethod.Post, "v1/account/device/bind", cancellationToken);
        request.Content = JsonContent.Create(new
        {
            deviceId = _device.DeviceId,
            deviceName = _device.DeviceName,
            secondaryName = _authentication.SecondaryName,
            displayName = _authentication.DisplayName
        });
        var (access, entitlement) = await SendForOwnAccessAsync(request, cancellationToken);
        return AcceptOnline(access, entitlement);
    }

    public async Task<AccountAccessSnapshot> RefreshAsync(CancellationToken cancellationToken = default)
    {
        using var request = await AuthorizedAsync(HttpMethod.Get, "v1/account/access", cancellationToken);
        var (access, entitlement) = await SendForOwnAccessAsync(request, cancellationToken);
        return AcceptOnline(access, entitlement);
    }

    /// <summary>
    /// Only a refresh rejected with code device_not_bound falls back to binding, once; any other
    /// error, or a failure of the bind itself, propagates to the caller.
    /// </summary>
    public async Task<AccountAccessSnapshot> RefreshOrBindAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await RefreshAsync(cancellationToken);
        }
        catch (DriveAccountException ex) when (ex.Code == "device_not_bound")
        {
            return await BindAsync(cancellationToken);
        }
    }

    /// <summary>
    /// The response status is never checked, and network errors, timeouts, cancellation and session
    /// failures are swallowed, so this call never throws those to the caller.
    /// </summary>
    public async Task NotifyAppOpenedAsync(string appVersion, bool restored, CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = await AuthorizedAsync(HttpMethod.Post, "v1/app/opened", cancellationToken);
            request.Content = JsonContent.Create(new { appVersion, restored });
            using var response = await _httpClient.SendAsync(request, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or DriveAccountException)
        {
            // Account licensing must not block proprietary local operations.
        }
    }

    /// <summary>
    /// Returns null when there is no persisted session, no readable cache, or the cached
    /// entitlement fails verification, which the catch below turns into null instead of an
    /// exception.
    /// </summary>
    public AccountAccessSnapshot? LoadOfflineCache()
    {
        if (!_authentication.HasPersistedSession) return null;
        var cached = _store.Read<CachedAccess>(CacheFileName);
        AccountAccessSnapshot? access;
        try { access = cached is null ? null : Trusted(cached.Access, cached.Entitlement); }
        catch (DriveAccountException) { access = null; }
        var now = DateTimeOffset.UtcNow;
        var lastTrusted = _store.Read<LastTrustedClock>(ClockFileName);
        // Accepts only an active, device-bound snapshot whose refresh deadline is still ahead,
        // whose issue time is at most five minutes in the future, and whose clock has not gone
        // back more than five minutes from the last stamp. Example: with the stamp at 10:00, a
        // clock reading 09:54 is before 09:55 and is refused, while 09:56 passes.
        if (access is null || access.Status != "active" || access.Validation.RefreshAfter <= now ||
            !access.Device.Bound || access.Validation.IssuedAt > now.AddMinutes(5) ||
            (lastTrusted is not null && now < lastTrusted.UtcValue.AddMinutes(-5)))
        {
            return null;
        }
        Current = access.EvaluateAt(now);
        IsOffline = true;
        // Moving the stamp forward on each success means a later backward clock change is measured
        // against this newer time.
        _store.Write(ClockFileName, new LastTrustedClock(now));
        return Current;
    }

    /// <summary>
    /// Applies the same conditions as the offline load without any network call, preferring the
    /// in-memory snapshot re-evaluated at the current time and using the cache only when Current is
    /// null.
    /// </summary>
    public bool TryUseProtectedOperationalAccess()
    {
        var now = DateTimeOffset.UtcNow;
        var access = Current?.EvaluateAt(now) ?? LoadOfflineCache();
        // Read after the fallback, because LoadOfflineCache may itself have just written a fresh
        // stamp.
        var lastTrusted = _store.Read<LastTrustedClock>(ClockFileName);
        if (access is null || access.Status != "active" || !access.Device.Bound ||
            access.Validation.RefreshAfter <= now || access.Validation.IssuedAt > now.AddMinutes(5) ||
            (lastTrusted is not null && now < lastTrusted.UtcValue.AddMinutes(-5)))
        {
            return false;
        }
        // IsOffline is left as it was, so a snapshot obtained online stays marked online.
        Current = access;
        _store.Write(ClockFileName, new LastTrustedClock(now));
        return true;
    }

    /// <summary>
    /// The server-side removal comes first; if EnsureSuccess throws, the in-memory state and the
    /// local files are left untouched.
    /// </summary>
    public async Task UnbindAsync(CancellationToken cancellationToken = default)
    {
        using var request = await AuthorizedAsync(HttpMethod.Delete, "v1/account/device", cancellationToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        Current = null;
        IsOffline = false;
        _store.Delete(CacheFileName);
        _store.Delete(LegacyCacheFileName);
        _store.Delete(ClockFileName);
    }

    /// <summary>
    /// Returns the server's snapshot as is: there is no entitlement check, and neither Current nor
    /// the cache changes.
    /// </summary>
    public async Task<AccountAccessSnapshot> FindAccountAsync(string accountCode, CancellationToken cancellationToken = default)
    {
        using var request = await AuthorizedAsync(
            HttpMethod.Get,
            "v1/admin/accounts/" + Uri.EscapeDataString(NormalizeAccountCode(accountCode)),
            cancellationToken);
        return await SendForAccessAsync(request, cancellationToken);
    }

    public async Task<AccountAdministrationList> ListAccountsAsync(string? search = null, CancellationToken cancellationToken = default)
    {
        // At most 200 rows are requested; a blank or whitespace search adds no filter, and any
        // other search is trimmed and URL-escaped.
        var path = "v1/admin/accounts?limit=200";
        if (!string.IsNullOrWhiteSpace(search))
            path += "&q=" + Uri.EscapeDataString(search.Trim());
        using var request = await AuthorizedAsync(HttpMethod.Get, path, cancellationToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        return JsonSerializer.Deserialize<AccountAdministrationList>(body, _json)
            ?? throw new DriveAccountException("invalid_response", "El servidor no devolvió la lista de cuentas.");
    }

    /// <summary>
    /// The amount is in PEN cents and the rate is PEN per USD; both are forwarded unchanged in the
    /// JSON body with no checks here.
    /// </summary>
    public async Task<AccountAccessSnapshot> GrantFullAsync(
        string accountCode,
        string paymentReference,
        int amountPenCents,
        double exchangeRatePenPerUsd,
        DateTimeOffset paidAt,
        string note,
        CancellationToken cancellationToken = default)
    {
        using var request = await AuthorizedAsync(
            HttpMethod.Post,
            "v1/admin/accounts/" + Uri.EscapeDataString(NormalizeAccountCode(accountCode)) + "/grant-full",
            cancellationToken);
        request.Content = JsonContent.Create(new
        {
            paymentReference,
            amountPenCents,
            exchangeRatePenPerUsd,
            paidAt,
            note
        });
        return await SendForAccessAsync(request, cancellationToken);
    }

    public async Task<AccountAdministrationHistory> GetHistoryAsync(string accountCode, CancellationToken cancellationToken = default)
    {
        using var request = await AuthorizedAsync(
            HttpMethod.Get,
            "v1/admin/accounts/" + Uri.EscapeDataString(NormalizeAccountCode(accountCode)) + "/audit",
            cancellationToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        return JsonSerializer.Deserialize<AccountAdministrationHistory>(body, _json)
            ?? throw new DriveAccountException("invalid_response", "El servidor no devolvió el historial de la cuenta.");
    }

    public async Task<AccountAccessSnapshot> SetAccountStateAsync(
        string accountCode,
        string action,
        string? note,
        CancellationToken cancellationToken = default)
    {
        // The action is appended directly as a path segment, so anything outside these four throws
        // before a token is even requested.
        if (action is not ("set-limited" or "suspend" or "reactivate" or "force-unbind"))
            throw new ArgumentOutOfRangeException(nameof(action));
        using var request = await AuthorizedAsync(
            HttpMethod.Post,
            "v1/admin/accounts/" + Uri.EscapeDataString(NormalizeAccountCode(accountCode)) + "/" + action,
            cancellationToken);
        request.Content = JsonContent.Create(new { note });
        return await SendForAccessAsync(request, cancellationToken);
    }

    /// <summary>
    /// Performs the same local reset as UnbindAsync without contacting the server, so the device
    /// may still be bound on the server side.
    /// </summary>
    public void ClearLocalAccess()
    {
        Current = null;
        IsOffline = false;
        _store.Delete(CacheFileName);
        _store.Delete(LegacyCacheFileName);
        _store.Delete(ClockFileName);
    }

    /// <summary>
    /// Verification runs before the status check; a verifier failure or an inactive status throws
    /// before Current or the cache is touched, so both keep their previous values.
    /// </summary>
    private AccountAccessSnapshot AcceptOnline(AccountAccessSnapshot access, AccessEntitlement entitlement)
    {
        var entitlementClaims = Trusted(access, entitlement);
        if (entitlementClaims.Status != "active")
        {
            throw new DriveAccountException("account_suspended", "La cuenta está suspendida. Comunícate con soporte.");
        }
        // Current holds the snapshot evaluated at this moment, while the cache and the caller get
        // the verified snapshot before evaluation.
        Current = entitlementClaims.EvaluateAt(DateTimeOffset.UtcNow);
        IsOffline = false;
        _store.Write(CacheFileName, new CachedAccess(entitlementClaims, entitlement));
        _store.Delete(LegacyCacheFileName);
        _store.Write(ClockFileName, new LastTrustedClock(DateTimeOffset.UtcNow));
        return entitlementClaims;
    }

    private AccountAccessSnapshot Trusted(AccountAccessSnapshot access, AccessEntitlement entitlement)
    {
        // Verification takes the reply's own account code and this machine's device id as inputs.
        var claims = AccessEntitlementVerifier.Verify(entitlement, access.AccountCode, _device.DeviceId);
        // A non-destructive copy: only the listed fields come from the claims, so every other
        // field, such as AccountCode, keeps the server's value. The device counts as bound exactly
        // when the claims carry a device id hash.
        return access with
        {
            Role = claims.Role,
            Plan = claims.Plan,
            Status = claims.Status,
            FullAccessUntil = claims.FullAccessUntil,
            Device = access.Device with { Bound = claims.DeviceIdHash is not null },
            Validation = access.Validation with
            {
                IssuedAt = claims.IssuedAt,
                RefreshAfter = claims.RefreshAfter
            }
        };
    }

    private async Task<HttpRequestMessage> AuthorizedAsync(HttpMethod method, string path, CancellationToken cancellationToken)
    {
        // An empty or whitespace token stops here, before any request is sent.
        var token = await _authentication.GetValidAccessTokenAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(token))
            throw new DriveAccountException("session_required", "Inicia sesión para validar esta computadora.");
        var request = new HttpRequestMessage(method, path)
        {
            Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token) }
        };
        // TryAddWithoutValidation skips header format checks, so the device id is sent exactly as
        // stored.
        request.Headers.TryAddWithoutValidation("X-Drive-Device", _device.DeviceId);
        return request;
    }

    /// <summary>
    /// Example: " dlg-ab12-cd34 " is trimmed and upper-cased to "DLG-AB12-CD34", which matches; a
    /// code with a wrong group length is refused before any request.
    /// </summary>
    private static string NormalizeAccountCode(string value)
    {
        var normalized = value.Trim().ToUpperInvariant();
        if (!System.Text.RegularExpressions.Regex.IsMatch(normalized, "^DLG-[A-Z0-9]{4}-[A-Z0-9]{4}$"))
            throw new DriveAccountException("invalid_account_code", "Escribe un código con el formato DLG-XXXX-XXXX.");
        return normalized;
    }

    /// <summary>
    /// Used for admin replies; any entitlement in the envelope is ignored.
    /// </summary>
    private async Task<AccountAccessSnapshot> SendForAccessAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        var parsed = JsonSerializer.Deserialize<AccountAccessEnvelope>(body, _json);
        return parsed?.Access ?? throw new DriveAccountException("invalid_response", "El servidor no devolvió la autorización de la cuenta.");
    }

    /// <summary>
    /// Returns the entitlement alongside the snapshot so the caller can verify and cache the two
    /// together.
    /// </summary>
    private async Task<(AccountAccessSnapshot Access, AccessEntitlement Entitlement)> SendForOwnAccessAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        var parsed = JsonSerializer.Deserialize<AccountAccessEnvelope>(body, _json);
        var access = parsed?.Access;
        if (access is null)
            throw new DriveAccountException("invalid_response", "El servidor no devolvió la autorización de la cuenta.");
        return (access, parsed!.Entitlement!);
    }

    /// <summary>
    /// A 401 always maps to session_expired whatever the body says; otherwise the server's error
    /// code and message are used, falling back to http_&lt;status&gt;, for example http_404 when
    /// the body has no parsable error.
    /// </summary>
    private void EnsureSuccess(HttpResponseMessage response, string body)
    {
        if (response.IsSuccessStatusCode) return;
        ApiErrorBody? error = null;
        // A body that is not valid JSON is ignored, so the status-based fallback below still
        // produces an error.
        try { error = JsonSerializer.Deserialize<ApiErrorEnvelope>(body, _json)?.Error; }
        catch (JsonException) { }
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new DriveAccountException("session_expired", "La sesión venció. Vuelve a iniciar sesión.");
        }
        throw new DriveAccountException(error?.Code ?? $"http_{(int)response.StatusCode}", error?.Message ?? $"SelvaLix respondió con el estado {(int)response.StatusCode}.");
    }

    public void Dispose() => _httpClient.Dispose();

    /// <summary>
    /// Entitlement defaults to null so replies without one still deserialize.
    /// </summary>
    private sealed record AccountAccessEnvelope(AccountAccessSnapshot Access, AccessEntitlement? Entitlement = null);
    private sealed record CachedAccess(AccountAccessSnapshot Access, AccessEntitlement Entitlement);
    private sealed record ApiErrorEnvelope(ApiErrorBody Error);
    private sealed record ApiErrorBody(string Code, string Message, string? RequestId);
    /// <summary>
    /// Wrapped in a record so the store serializes the timestamp as an object.
    /// </summary>
    private sealed record LastTrustedClock(DateTimeOffset UtcValue);
}
