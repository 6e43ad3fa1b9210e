/*
 * An InvalidOperationException that also carries a Code string set alongside its message.
 */
namespace SyreMex.App.Services;

public sealed class DriveAccountException : InvalidOperationException
{
    public DriveAccountException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
