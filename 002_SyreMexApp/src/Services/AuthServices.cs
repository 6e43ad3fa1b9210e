using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Auth0.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;

namespace SyreMex.App.Services;

public static class AccessSigningKey
{
    /// <summary>
    /// Base64 encoded public key in SPKI form, held as a constant string.
    /// </summary>
    public const string PublicKeySpki = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE9hKL3f7mCtCcd/5gfVcPtBFG2dvYJlZtw4iUn09yU6qPDQMCRA3tEji+SdxgNbvdEpDC9JbzT8LyFQCWyZNpCg==";
}

/// <summary>
/// Result of trying to restore a saved cloud sign-in at startup.
/// </summary>
public enum CloudSessionRestoreResult
{
    NoSession,
    Online,
    Offline
}
