using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace SyreMex.App.Services;

/// <summary>
/// Small JSON records kept per Windows user under LocalApplicationData/SelvaLix/secure, encrypted
/// with the user's data protection key. A missing, unreadable or foreign file reads as null.
/// </summary>
public sealed class SecureLocalStore
{
    private static readonly byte[] Entropy = "SelvaLix.SecureLocalStore"u8.ToArray();
    private readonly string _directory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelvaLix", "secure");

    public T? Read<T>(string fileName) where T : class
    {
        try
        {
            var path = Path.Combine(_directory, fileName);
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<T>(Unprotect(File.ReadAllBytes(path)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return null;
        }
    }

    public void Write<T>(string fileName, T value)
    {
        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, fileName);
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, Protect(JsonSerializer.SerializeToUtf8Bytes(value)));
        File.Move(temporary, path, overwrite: true);
    }

    public void Delete(string fileName)
    {
        var path = Path.Combine(_directory, fileName);
        if (File.Exists(path)) File.Delete(path);
    }

    // Data protection exists on Windows only; elsewhere (tests) the bytes are kept as they are.
    private static byte[] Protect(byte[] data) =>
        OperatingSystem.IsWindows() ? ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser) : data;

    private static byte[] Unprotect(byte[] data) =>
        OperatingSystem.IsWindows() ? ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser) : data;
}
