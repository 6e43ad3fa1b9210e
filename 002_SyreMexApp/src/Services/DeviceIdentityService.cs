/*
 * Gives the PC a random identifier that persists across runs, plus a display name taken from the
 * machine name. The constructor reuses the id saved in device.dat when it passes IsValid.
 * Otherwise it creates a new one and writes it back.
 */
using System.Linq;
using System.Security.Cryptography;

namespace SyreMex.App.Services;

/// <summary>
/// Stable, non-secret PC label kept in the local store.
/// </summary>
public sealed class DeviceIdentityService
{
    private const string FileName = "device.dat";
    private readonly SecureLocalStore _store = new();

    public DeviceIdentityService()
    {
        var saved = _store.Read<SavedDeviceIdentity>(FileName);
        if (saved is not null && IsValid(saved.DeviceId))
        {
            DeviceId = saved.DeviceId;
            return;
        }

        DeviceId = CreateDeviceId();
        _store.Write(FileName, new SavedDeviceIdentity(DeviceId));
    }

    public string DeviceId { get; }

    /// <summary>
    /// A blank machine name falls back to a fixed label.
    /// </summary>
    public string DeviceName =>
        string.IsNullOrWhiteSpace(Environment.MachineName) ? "PC con Windows" : Environment.MachineName.Trim();

    /// <summary>
    /// 32 random bytes encode to 44 Base64 characters ending in one '='. Trimming it leaves 43
    /// URL-safe characters, inside IsValid's 32–128 range.
    /// </summary>
    private static string CreateDeviceId() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    /// <summary>
    /// Any other length or character makes the constructor generate and overwrite a new id.
    /// </summary>
    private static bool IsValid(string value) =>
        value.Length is >= 32 and <= 128 &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');

    private sealed record SavedDeviceIdentity(string DeviceId);
}
