// Stand-in for the Auth0 sign-in client (not served here, and a sign-in service is not rebuilt):
// only the members the desktop app calls. It opens no browser and reaches no identity provider:
// every sign-in and token refresh answers with an error, so the app stays signed out.
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Results;

namespace Auth0.OidcClient;

public sealed class Auth0ClientOptions
{
    public string Domain { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string Scope { get; set; } = "openid";
}

public sealed class Auth0Client(Auth0ClientOptions options)
{
    private const string Unavailable = "sign_in_unavailable";

    public Auth0ClientOptions Options { get; } = options;

    public Task<LoginResult> LoginAsync(object? extraParameters = null, CancellationToken cancellationToken = default) =>
        Task.FromResult(new LoginResult(Unavailable, $"No identity provider is reachable for {Options.Domain} in this build."));

    public Task<RefreshTokenResult> RefreshTokenAsync(string refreshToken, CancellationToken cancellationToken = default) =>
        Task.FromResult(new RefreshTokenResult { Error = Unavailable });

    public Task LogoutAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}
