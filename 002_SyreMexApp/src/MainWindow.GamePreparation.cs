/*
 * Prepares a group's game connector before play, for two games. Each uses a client bound to the
 * group's connector base URL that is disposed when the method returns. On success they return the
 * incoming health with a new message. If a step fails they return an unhealthy result with that
 * step's status and message, keeping the incoming version.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using SyreMex.App.Services;
using SyreMex.App.ViewModels;
using DrawingColor = System.Drawing.Color;
using System.Windows.Threading;

namespace SyreMex.App;

public partial class MainWindow
{
    private async Task<ConnectorHealth> PrepareBBR2GroupAsync(GroupListItem group, CancellationToken cancellationToken, ConnectorHealth health)
    {
        using var client = new BBR2GameClient(group.ConnectorBaseUrl);
        // The group stores a "play without" flag, so it is negated to get the enable value sent to
        // the connector.
        var trackMode = await client.SetTrackPowerUpModeAsync(!group.BBR2PlayWithoutTrackPowerUps, cancellationToken);
        if (!trackMode.Success) return new ConnectorHealth(false, null, trackMode.Status, health.Version, trackMode.Message);

        // El warmup solo se intenta cuando el modo de Track Power-ups ya quedó aplicado.
        var warmup = await client.StartRaceWarmupAsync(cancellationToken);
        return warmup.Success
            ? health with { Message = trackMode.Message + " Preparación anticipada activa." }
            : new ConnectorHealth(false, null, warmup.Status, health.Version, warmup.Message);
    }

    private async Task<ConnectorHealth> PrepareStrikersGroupAsync(GroupListItem group, CancellationToken cancellationToken, ConnectorHealth health)
    {
        using var client = new StrikersGameClient(group.ConnectorBaseUrl);
        var result = await client.SetAutomaticItemsAsync(
            !group.StrikersPlayWithoutAutomaticItems,
            cancellationToken);
        // Unlike the BBR2 path, which replaces the message, this appends the connector's message
        // to the incoming one.
        return result.Success
            ? health with { Message = health.Message + " " + result.Message }
            : new ConnectorHealth(false, null, result.Status, health.Version, result.Message);
    }
}
