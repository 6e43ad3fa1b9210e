/*
 * Builds the health report from a fresh attach: whether the game runs, which build and profile
 * were found, and which of the profile's actions are supported or still pending.
 */
using SelvaLix.BBR2Connector.Contracts;
using SelvaLix.BBR2Connector.Memory;

namespace SelvaLix.BBR2Connector.Health;

/// <summary>
/// Each call attaches afresh through the process service and never caches the result, so the report
/// always shows the game as it is at that moment.
/// </summary>
public sealed class BBR2HealthService(BBR2ProcessService processes)
{
    public const string ServiceName = "bbr2-connector";
    public const string ConnectorVersion = "0.8.0";

    /// <summary>
    /// With no profile, the action map is empty, so both lists come out empty. A key is supported
    /// only when its status equals "supported", ignoring case, and every other key is pending. Both
    /// lists are sorted ordinally. For example, a: "pending" and b: "Supported" give supported [b]
    /// and pending [a].
    /// </summary>
    public BBR2HealthResponse GetHealth()
    {
        var attach = processes.Attach();
        var context = attach.Context;
        var profile = context?.Profile;
        var actions = profile?.Actions ?? new Dictionary<string, Profiles.BBR2ActionProfile>();
        var supported = actions.Where(pair => string.Equals(pair.Value.Status, "supported", StringComparison.OrdinalIgnoreCase))
            .Select(pair => pair.Key).Order(StringComparer.Ordinal).ToArray();
        var pending = actions.Keys.Except(supported).Order(StringComparer.Ordinal).ToArray();
        // When a process is found but attach fails, the process id is still reported. The status
        // and message then come from the attach result instead of the fixed "ready" text.
        return new BBR2HealthResponse(
            ServiceName,
            true,
            ConnectorVersion,
            attach.DetectedProcessId is not null,
            attach.DetectedProcessId,
            context?.Architecture ?? string.Empty,
            context?.FileVersion ?? string.Empty,
            context?.Sha256 ?? string.Empty,
            profile is not null,
            profile?.ProfileVersion ?? string.Empty,
            attach.Success,
            supported,
            pending,
            attach.Success ? "ready" : attach.Status,
            attach.Success ? "BBR2 y memoria listos." : attach.Message);
    }
}
