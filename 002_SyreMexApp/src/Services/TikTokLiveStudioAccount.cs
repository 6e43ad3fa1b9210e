/*
 * Reads the signed-in account handle from a desktop streaming app's state file in the roaming
 * application data folder, following UserService.state.userInfo.username and normalizing it. A
 * missing key, wrong value type, unreadable file or bad JSON yields null rather than an exception.
 */
using System.IO;
using System.Text.Json;

namespace SyreMex.App.Services;

public static class TikTokLiveStudioAccount
{
    private static string StateFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TikTok LIVE Studio", "TTStore", "services.json");

    public static string? ReadSignedInHandle()
    {
        try
        {
            // The file is opened with shared read, write and delete so it can be read while the
            // other app holds it open.
            using var stream = new FileStream(
                StateFilePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var document = JsonDocument.Parse(
                stream, new JsonDocumentOptions { MaxDepth = 256 });
            if (!document.RootElement.TryGetProperty("UserService", out var service) ||
                !service.TryGetProperty("state", out var state) ||
                !state.TryGetProperty("userInfo", out var user) ||
                user.ValueKind != JsonValueKind.Object ||
                !user.TryGetProperty("username", out var value) ||
                value.ValueKind != JsonValueKind.String)
                return null;

            var username = Normalize(value.GetString());
            return username.Length == 0 ? null : username;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static string Normalize(string? handle)
        => (handle ?? string.Empty).Trim().TrimStart('@').ToLowerInvariant();
}
