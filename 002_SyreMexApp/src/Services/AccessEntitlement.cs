/*
 * Checks a signed access statement from the account server before its claims are used. Verify
 * decodes both base64url parts, checks the ECDSA signature over the raw claim bytes with the
 * embedded public key, and only then parses the JSON. It then requires the claims to name the
 * given account and, when they carry a device hash, this device.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyreMex.App.Services;

/// <summary>
/// The account server's signed statement of access: the base64url claims and the base64url
/// ECDSA P-256 / SHA-256 signature over the claims text.
/// </summary>
public sealed record AccessEntitlement(
    [property: JsonPropertyName("payload")] string Payload,
    [property: JsonPropertyName("signature")] string Signature);

/// <summary>
/// Fields of the signed JSON. A null DeviceIdHash means the claims are not bound to a device.
/// </summary>
public sealed record AccessEntitlementClaims(
    [property: JsonPropertyName("accountCode")] string AccountCode,
    [property: JsonPropertyName("deviceIdHash")] string? DeviceIdHash,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("fullAccessUntil")] DateTimeOffset? FullAccessUntil,
    [property: JsonPropertyName("issuedAt")] DateTimeOffset IssuedAt,
    [property: JsonPropertyName("refreshAfter")] DateTimeOffset RefreshAfter);

/// <summary>
/// Each rejection check throws the exception built by Invalid, so callers cannot tell which check
/// failed.
/// </summary>
public static class AccessEntitlementVerifier
{
    /// <summary>
    /// Returns the claims only when the signature verifies with <see cref="AccessSigningKey"/>,
    /// the claims name this account and a bound device hash is this machine's.
    /// </summary>
    public static AccessEntitlementClaims Verify(AccessEntitlement? entitlement, string accountCode, string deviceId)
    {
        if (entitlement is null || string.IsNullOrEmpty(entitlement.Payload) || string.IsNullOrEmpty(entitlement.Signature))
            throw Invalid();
        byte[] payload, signature;
        try
        {
            payload = FromBase64Url(entitlement.Payload);
            signature = FromBase64Url(entitlement.Signature);
        }
        catch (FormatException)
        {
            throw Invalid();
        }
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(AccessSigningKey.PublicKeySpki), out _);
        // The signature covers the exact decoded bytes, so it is checked before any JSON parsing.
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            throw Invalid();
        AccessEntitlementClaims? claims;
        try { claims = JsonSerializer.Deserialize<AccessEntitlementClaims>(payload); }
        catch (JsonException) { throw Invalid(); }
        // Account codes match ignoring case.
        if (claims is null || !string.Equals(claims.AccountCode, accountCode, StringComparison.OrdinalIgnoreCase))
            throw Invalid();
        // Compares the uppercase hex SHA-256 of the UTF-8 device id, ignoring case. Unbound claims
        // pass on any machine.
        if (claims.DeviceIdHash is not null &&
            !string.Equals(claims.DeviceIdHash, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(deviceId))), StringComparison.OrdinalIgnoreCase))
            throw Invalid();
        return claims;
    }

    private static DriveAccountException Invalid() =>
        new("entitlement_invalid", "No se pudo verificar la autorización firmada de la cuenta.");

    private static byte[] FromBase64Url(string value)
    {
        var text = value.Replace('-', '+').Replace('_', '/');
        // Restores the padding that base64url drops: a length of 10 gets 2 '=' characters and a
        // length of 8 gets none. A length of 9 gets 3, which Convert rejects with FormatException.
        return Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
    }
}
