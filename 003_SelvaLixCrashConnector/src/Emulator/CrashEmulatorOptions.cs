/*
 * Validates the emulator address from the command line: it must be an absolute http URL whose host
 * is a loopback IP literal, so a host name such as localhost is rejected.
 */
using System.Net;

namespace SelvaLix.CrashConnector.Emulator;

public sealed record CrashEmulatorOptions(string BaseUrl)
{
    public static bool TryParse(string value, out string baseUrl, out string error)
    {
        baseUrl = string.Empty;
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttp)
        {
            error = "Usa una dirección HTTP válida, por ejemplo http://127.0.0.1:8080.";
            return false;
        }

        if (!IPAddress.TryParse(uri.Host, out var address) || !IPAddress.IsLoopback(address))
        {
            error = "PCSX-Redux debe indicarse con una dirección local 127.x.x.x.";
            return false;
        }

        baseUrl = uri.GetLeftPart(UriPartial.Authority);
        error = string.Empty;
        return true;
    }
}
