/*
 * Restores cloud-library media referenced by the window's saved state onto this PC. One
 * CloudMediaRestoreService is reused, in order, for post-game assignments, the general alerts
 * panel, the challenge alerts panel and the two free-media options. Changed free-media options are
 * saved and pushed to the controls. Restored and unresolved counts from every source are summed
 * into status messages.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using Auth0.OidcClient;
using System.Windows;
using System.Windows.Controls;
using SyreMex.App.Services;
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace SyreMex.App;

public partial class MainWindow : Window
{
 /// <summary>
 /// Restaura desde la Biblioteca en la nube los archivos referenciados por el último estado local.
 /// </summary>
 private async Task RestoreCloudMediaReferencesAsync()
 {
  // Without a cloud client there is nothing to restore from, so the method silently does nothing.
  if (_cloudLibraryClient is null)
   return;

  // Any exception skips every later step, including the saves below, and is reported only as a
  // status message.
  try
  {
   var restoreService = new CloudMediaRestoreService(_cloudLibraryClient, _cloudMediaCache);
   var postGameResult = await restoreService.RestoreAsync(
    _assignmentsByGroup.Values.SelectMany(items => items),
    default);
   var alertsResult = await GeneralAlertsPanel.RestoreCloudMediaAsync(
    restoreService,
    default);
   var challengesResult = await ChallengeAlertsPanel.RestoreCloudMediaAsync(
    restoreService,
    default);
   // Each free-media option is restored on its own, yielding a path, reference, changed flag and
   // unresolved flag.
   var option1 = await restoreService.RestoreItemAsync(
    _freeMediaSettings.Option1.MediaPath,
    _freeMediaSettings.Option1.MediaReference,
    default);
   var option2 = await restoreService.RestoreItemAsync(
    _freeMediaSettings.Option2.MediaPath,
    _freeMediaSettings.Option2.MediaReference,
    default);

   // An option with a null reference keeps its current settings even if other options are
   // rewritten.
   if (option1.Reference is not null && option1.Changed ||
    option2.Reference is not null && option2.Changed)
   {
    _freeMediaSettings = _freeMediaSettings with
    {
     Option1 = option1.Reference is null
      ? _freeMediaSettings.Option1
      : _freeMediaSettings.Option1 with
      {
       MediaPath = option1.Path,
       MediaReference = option1.Reference
      },
     Option2 = option2.Reference is null
      ? _freeMediaSettings.Option2
      : _freeMediaSettings.Option2 with
      {
       MediaPath = option2.Path,
       MediaReference = option2.Reference
      }
    };
    _freeMediaSettingsService.Save(_freeMediaSettings);
    ApplyFreeMediaSettingsToControls();
   }

   // For example, 2 post-game, 1 alert, 0 challenge restores plus option1 changed gives 4.
   var restored = postGameResult.RestoredCount +
    alertsResult.RestoredCount +
    challengesResult.RestoredCount +
    (option1.Changed ? 1 : 0) +
    (option2.Changed ? 1 : 0);
   var unresolved = postGameResult.UnresolvedCount +
    alertsResult.UnresolvedCount +
    challengesResult.UnresolvedCount +
    (option1.Unresolved ? 1 : 0) +
    (option2.Unresolved ? 1 : 0);
   // The window state is saved here only when post-game assignments were restored.
   if (postGameResult.RestoredCount > 0)
    SaveState(showError: false);
   if (restored > 0)
    SetActivityStatus($"Biblioteca sincronizada: {restored} recurso(s) recuperado(s) para esta PC");
   if (unresolved > 0)
    SetActivityStatus($"Biblioteca: {unresolved} recurso(s) antiguo(s) no pudieron identificarse");
  }
  catch (Exception ex)
  {
   SetActivityStatus(
    $"No se pudieron recuperar todos los recursos de la Biblioteca: {ex.Message}");
  }
 }
}
