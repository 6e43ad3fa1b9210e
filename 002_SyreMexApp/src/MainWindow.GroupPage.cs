/*
 * Runs the group detail page of the main window. Opening a group points the detail view at that
 * group's own assignment collection in _assignmentsByGroup, shows the mode panels for its game and
 * sets up the launch buttons. The assignment handlers then change _activeAssignments in place and
 * call SaveState after each accepted change. Game mode toggles either write through a mode service
 * or update the group and then ask the game connector to apply it, and they roll back if that
 * fails. Opening the game checks availability, downloads or updates the game when needed, then
 * starts it through the launcher, Roblox or PCSX-Redux with CrashConnector.
 */
using SyreMex.App.Services;
using SyreMex.App.ViewModels;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyreMex.App;

public partial class MainWindow
{
    private void OverlayButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the group; a click from any other sender is ignored.
        if (sender is not Button { Tag: GroupListItem group })
        {
            return;
        }
        // El Overlay necesita enlaces y previas del juego para cada asignación.
        if (!EnsureGamesAvailable())
        {
            return;
        }

        try
        {
            // A group with no stored list gets a new empty collection here, and that collection is
            // not put into _assignmentsByGroup, unlike in OpenGroup.
            ObservableCollection<AssignmentListItem> assignments = _assignmentsByGroup.TryGetValue(group.Id, out ObservableCollection<AssignmentListItem>? value)
                ? value
                : [];
            // A positive AssignmentsPerGroup limit passes only the first N assignments in list
            // order, as a new collection; for example, a limit of 3 with 5 assignments gives a
            // copy holding the first 3. A null or zero limit passes the live collection itself.
            ObservableCollection<AssignmentListItem> visibleAssignments = ActiveAccountLimits?.AssignmentsPerGroup is > 0 and int layerLimit
                ? new ObservableCollection<AssignmentListItem>(assignments.Take(layerLimit))
                : assignments;

            OverlayWindow window = new(group, visibleAssignments, _publicUrls)
            {
                Owner = this
            };
            // ShowDialog blocks here until the overlay designer is closed.
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            // Errors from building or showing the window are reported in the status bar and in a
            // message box instead of leaving the handler.
            SetActivityStatus("No se pudo abrir Overlay: " + ex.Message);
            MessageBox.Show(this, "No se pudo abrir el diseñador de Overlay.\n\n" + ex.Message, "Error de Overlay", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Points the detail view at the group, and must run before the assignment and mode handlers,
    /// which read _activeGroup and _activeAssignments.
    /// </summary>
    private void OpenGroup(GroupListItem group)
    {
        // El detalle trabaja siempre sobre la lista propia de su grupo.
        _activeGroup = group;
        // The list is created and stored on first open, so later additions land in the dictionary
        // and stay tied to this group.
        if (!_assignmentsByGroup.TryGetValue(group.Id, out ObservableCollection<AssignmentListItem>? groupAssignments))
        {
            groupAssignments = [];
            _assignmentsByGroup[group.Id] = groupAssignments;
        }

        _activeAssignments = groupAssignments;
        // Binds the same instance, so later Add, Insert, Move and index replacement show up in the
        // list box without rebinding.
        AssignmentsListBox.ItemsSource = _activeAssignments;
        DetailGroupNameText.Text = "Grupo: " + group.Name;
        DetailGameIdentity.DataContext = group;
        // Cada juego muestra solo los controles que realmente usa.
        MarioKartCubeModePanel.Visibility = group.GameKey == "mario_kart" ? Visibility.Visible : Visibility.Collapsed;
        // The checkboxes and texts are reset from the stored flags on every open, so the previous
        // group's state never carries over.
        MarioKartNoCubesCheckBox.IsChecked = group.MarioKartPlayWithoutItemBoxes;
        RefreshMarioKartCubeModeText(group.MarioKartPlayWithoutItemBoxes);
        BBR2PowerUpBubbleModePanel.Visibility = group.GameKey == "bbr2" ? Visibility.Visible : Visibility.Collapsed;
        BBR2NoTrackPowerUpsCheckBox.IsChecked = group.BBR2PlayWithoutTrackPowerUps;
        RefreshBBR2PowerUpBubbleModeText(group.BBR2PlayWithoutTrackPowerUps);
        StrikersItemModePanel.Visibility = group.GameKey == "mario_strikers" ? Visibility.Visible : Visibility.Collapsed;
        StrikersNoAutomaticItemsCheckBox.IsChecked = group.StrikersPlayWithoutAutomaticItems;
        RefreshStrikersItemModeText(group.StrikersPlayWithoutAutomaticItems);
        OpenGameButton.Content = GameLauncherService.ButtonLabel(group.GameKey);
        // Las capas solo aplican a los juegos de Roblox.
        RaceOverlaysButton.Visibility = group.GameKey is "roblox_carrera" or "roblox_batalla" ? Visibility.Visible : Visibility.Collapsed;
        RaceOverlaysButton.ToolTip = group.GameKey == "roblox_batalla"
            ? "Las capas de la Batalla para TikTok LIVE Studio, con su vista previa y su enlace."
            : "Las capas de la Carrera para TikTok LIVE Studio, con su vista previa y su enlace.";
        // El puente se prepara con el juego elegido, pero no interrumpe una sesión activa.
        if (GameConnectorClientFactory.IsRobloxGame(group.GameKey) && !_gameSessionActive)
        {
            // While a game session is active, the Roblox bridge keeps its current game key even if
            // another Roblox group is opened.
            _roblox.ActiveGameKey = group.GameKey;
        }

        OpenGameButton.ToolTip = group.GameKey switch
        {
            "crash_bandicoot" => "Abre el emulador con el servidor web y crash_dlg.lua ya cargados.",
            "roblox_parque" or "roblox_carrera" or "roblox_batalla" or "roblox_bolera" => "Abre la experiencia de Roblox con el número guardado en «Configurar juego».",
            _ => "Abre el juego o su emulador desde la carpeta configurada en «Configurar juego».",
        };

        // Switches from the groups view to the detail view, then recomputes the assignment state
        // for the new list.
        GroupsView.Visibility = Visibility.Collapsed;
        DetailView.Visibility = Visibility.Visible;
        RefreshAssignmentState();
    }

    private void MarioKartNoCubesCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (_activeGroup is null || _activeGroup.GameKey != "mario_kart")
        {
            return;
        }

        // WPF has already toggled IsChecked when Click fires, so the checkbox holds the requested
        // mode.
        bool playWithoutItemBoxes = MarioKartNoCubesCheckBox.IsChecked == true;
        // The checkbox stays disabled while the synchronous Configure call runs.
        MarioKartNoCubesCheckBox.IsEnabled = false;
        try
        {
            // Configure works on the group's directory. The group flag changes only after it
            // reports success.
            MarioKartCubeModeResult result = _marioKartCubeMode.Configure(_activeGroup.DirectoryPath, playWithoutItemBoxes);
            if (!result.Success)
            {
                // On failure, the checkbox and text go back to the stored flag, so the UI matches
                // what is on disk.
                MarioKartNoCubesCheckBox.IsChecked = _activeGroup.MarioKartPlayWithoutItemBoxes;
                RefreshMarioKartCubeModeText(_activeGroup.MarioKartPlayWithoutItemBoxes);
                MessageBox.Show(this, result.Message, "No se pudo cambiar el modo de Mario Kart", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _activeGroup.MarioKartPlayWithoutItemBoxes = playWithoutItemBoxes;
            RefreshMarioKartCubeModeText(playWithoutItemBoxes);
            // The group flag is updated first, so the new mode is part of what SaveState writes.
            SaveState();
            SetActivityStatus(result.Message);
        }
        finally
        {
            // The finally block re-enables the checkbox even if Configure throws.
            MarioKartNoCubesCheckBox.IsEnabled = true;
        }
    }

    private void RefreshMarioKartCubeModeText(bool playWithoutItemBoxes)
    {
        MarioKartCubeModeText.Text = playWithoutItemBoxes ? "Sin cubos: la pista NO entrega objetos aleatorios" : "Con cubos: la pista entrega objetos aleatorios.";
    }

    private void RaceOverlaysButton_Click(object sender, RoutedEventArgs e)
    {
        // The Battle layers are used only for roblox_batalla; any other key, or no active group,
        // gets the Race layers.
        bool battle = _activeGroup?.GameKey == "roblox_batalla";
        (RobloxRaceLayer Layer, string Url)[] layers = (battle ? RobloxBattleLayerEndpoints.Layers : RobloxRaceLayerEndpoints.Layers)
            .Select(layer => (layer, battle ? _publicUrls.PublicRobloxBattleLayerUrl(layer.Key) : _publicUrls.PublicRobloxRaceLayerUrl(layer.Key)))
            .ToArray();
        try
        {
            // Each layer is paired with its public URL built from layer.Key, and the labels passed
            // match the chosen mode.
            RaceOverlaysWindow window = battle
                ? new RaceOverlaysWindow(layers, "Batalla", "battle", "luchadores")
                : new RaceOverlaysWindow(layers, "Carrera", "race", "pilotos");
            window.Owner = this;
            // Show keeps this window non-modal, unlike the overlay designer.
            window.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "No se pudo abrir la ventana de overlays: " + ex.Message, "Overlays", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // Antes de abrir el emulador, descarga el juego si hay una versión nueva o falta.
    private async Task<bool> EnsureGameDownloadedAsync(GroupListItem group)
    {
        // A local executable in the group's directory wins: it returns true with no network call.
        if (GameLauncherService.HasExecutable(group.GameKey, group.DirectoryPath))
        {
            return true;
        }
        string name = GameDownloadService.DisplayName(group.GameKey);
        // "Installed" means the download service has an install directory; in every failure branch
        // below, that copy serves as the fallback.
        bool installed = GameDownloadService.InstalledDirectory(group.GameKey) != null;
        Version? installedVersion = GameDownloadService.InstalledVersion(group.GameKey);
        // The open button stays disabled for the whole check, including the prompt and the
        // download; the finally block re-enables it.
        OpenGameButton.IsEnabled = false;
        try
        {
            SetActivityStatus("Buscando " + name + "…");
            GameDownloadManifest? manifest;
            try
            {
                manifest = await GameDownloadService.FetchManifestAsync(group.GameKey);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // A network error or timeout is not fatal when a copy is already installed; the
                // existing game is opened.
                if (installed)
                {
                    return true;
                }
                MessageBox.Show(this, $"No se pudo consultar la descarga de {name}: {ex.Message}", "Descargar " + name, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // A null manifest means nothing is published; this fails only when there is no
            // installed copy.
            if (manifest is null)
            {
                if (installed)
                {
                    return true;
                }
                MessageBox.Show(this, $"{name} todavía no está disponible para descargar.", "Descargar " + name, MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            // An up-to-date copy opens without a prompt. An installed copy with an unknown version
            // falls through and is offered as an update, shown as "anterior".
            if (installed && installedVersion is not null && installedVersion >= manifest.Version)
            {
                return true;
            }

            // Uses integer division by 1,048,576 with a floor of 1. For example, 250,000,000 bytes
            // gives 238 MB, and a 300 KB package shows 1 MB instead of 0.
            long megabytes = Math.Max(1, manifest.Bytes / (1024 * 1024));
            string question = installed
                ? $"Hay una versión nueva de {name} ({installedVersion?.ToString() ?? "anterior"} → {manifest.Version}, {megabytes} MB).\n\n¿Actualizarlo ahora? Si dices que no, se abre el que ya tienes."
                : $"{name} todavía no está en esta PC. Se descarga una sola vez ({megabytes} MB) y después se abre desde aquí.\n\n¿Descargarlo ahora?";
            // Declining returns installed: the old copy opens if there is one; otherwise the
            // launch stops.
            if (MessageBox.Show(this, question, installed ? "Actualizar " + name : "Descargar " + name, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return installed;
            }

            // Progress<T> created on the UI thread posts its callbacks back to it. P0 multiplies
            // by 100, so the values are fractions, and 0.42 shows as 42 %.
            Progress<double> progress = new(value =>
            {
                SetActivityStatus($"Descargando {name}… {value:P0}");
            });
            try
            {
                await GameDownloadService.DownloadAndInstallAsync(group.GameKey, manifest, progress);
                SetActivityStatus($"{name} {manifest.Version} listo.");
                return true;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Recargar/actualizar falla mientras el emulador usa el .exe del juego.
                string detail = ex is IOException && installed
                    ? $"Cierra {name} y vuelve a intentarlo. ({ex.Message})"
                    : ex.Message;
                SetActivityStatus("No se pudo descargar " + name + ".");
                MessageBox.Show(this, "No se pudo descargar " + name + ": " + detail, "Descargar " + name, MessageBoxButton.OK, MessageBoxImage.Warning);
                // A failed download still lets an existing installation open.
                return installed;
            }
        }
        finally
        {
            OpenGameButton.IsEnabled = true;
        }
    }

    // Abre el juego del grupo; Crash Bandicoot levanta sus conectores actualizados sin bloquear la UI.
    private async void OpenGameButton_Click(object sender, RoutedEventArgs e)
    {
        // The group is captured in a local before any await, so the rest of the handler keeps
        // using it even if _activeGroup changes.
        GroupListItem? group = _activeGroup;
        if (group is null)
        {
            return;
        }

        if (!EnsureGamesAvailable())
        {
            return;
        }

        // Only downloadable games go through the download check, and a false result cancels the
        // launch.
        if (GameDownloadService.IsDownloadable(group.GameKey) && !await EnsureGameDownloadedAsync(group))
        {
            return;
        }

        if (group.GameKey != "crash_bandicoot")
        {
            // For Roblox, the pairing code is sent only when the bridge is active and a public
            // host is available. The private server link is sent only for roblox_parque, and only
            // when the saved link parses.
            GameLaunchResult result = GameConnectorClientFactory.IsRobloxGame(group.GameKey)
                ? GameLauncherService.LaunchRoblox(
                    _roblox.PlaceIdFor(group.GameKey),
                    _roblox.IsActive && PublicHost() is { } host ? _roblox.PairingCode(host) : null,
                    group.GameKey == "roblox_parque" && RobloxPrivateServerLink.TryParse(_roblox.Settings.PrivateServerLink, out RobloxPrivateServerLink? privateServer, out _) ? privateServer : null)
                : GameLauncherService.Launch(group.GameKey, group.DirectoryPath);
            SetActivityStatus(result.Message);
            // A launch that did not start is also shown in a message box, beyond the status line.
            if (!result.Started)
            {
                MessageBox.Show(this, result.Message, "Abrir el juego", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return;
        }

        // For Crash, the button is disabled across both awaits, so repeated clicks cannot start
        // the emulator twice.
        OpenGameButton.IsEnabled = false;
        try
        {
            SetActivityStatus("Abriendo PCSX-Redux…");
            PcsxReduxStartResult pcsx = await _pcsxReduxLauncher.EnsureRunningAsync(group.DirectoryPath);
            _activityLogService.Append("PCSX-Redux: " + pcsx.Message);
            SetActivityStatus(pcsx.Message);
            if (!pcsx.Ready)
            {
                // Sin el emulador principal no hay nada útil que reparar en el carril auxiliar.
                MessageBox.Show(this, pcsx.Message, "PCSX-Redux", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // CrashConnector starts only after PCSX-Redux reports ready, using the group's
            // connector base URL.
            ConnectorHealth health = await _crashConnectorProcess.EnsureStartedAsync(group.ConnectorBaseUrl);
            _activityLogService.Append("CrashConnector: " + health.Message);
            // A connector that is not ready does not stop the handler; its message is shown in the
            // status bar.
            SetActivityStatus(health.Ready
                ? "PCSX-Redux y CrashConnector listos. Carga el disco y juega."
                : health.Message);
        }
        finally
        {
            OpenGameButton.IsEnabled = true;
        }
    }

    // Cambia con el juego cargado, así que envía la acción al puente sin recargar el disco.
    private async void BBR2NoTrackPowerUpsCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (_activeGroup is null || _activeGroup.GameKey != "bbr2")
        {
            return;
        }

        // The group is captured before the await, so a rollback restores the same group even if
        // another group is opened meanwhile.
        GroupListItem group = _activeGroup;
        bool previousMode = group.BBR2PlayWithoutTrackPowerUps;
        bool requestedMode = BBR2NoTrackPowerUpsCheckBox.IsChecked == true;
        BBR2NoTrackPowerUpsCheckBox.IsEnabled = false;
        // The group flag takes the requested value before the connector call and is restored to
        // previousMode if the connector is not ready.
        group.BBR2PlayWithoutTrackPowerUps = requestedMode;
        try
        {
            ConnectorHealth health = await EnsureGameConnectorReadyAsync(group, default);
            if (!health.Ready)
            {
                // The rollback restores the flag, the checkbox and the text together, so the three
                // stay consistent.
                group.BBR2PlayWithoutTrackPowerUps = previousMode;
                BBR2NoTrackPowerUpsCheckBox.IsChecked = previousMode;
                RefreshBBR2PowerUpBubbleModeText(previousMode);
                MessageBox.Show(this, health.Message, "No se pudo cambiar el modo de BBR2", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            RefreshBBR2PowerUpBubbleModeText(requestedMode);
            // The state is saved only after the connector is ready, so a failed change is never
            // written.
            SaveState();
            SetActivityStatus(health.Message);
        }
        finally
        {
            BBR2NoTrackPowerUpsCheckBox.IsEnabled = true;
        }
    }

    private void RefreshBBR2PowerUpBubbleModeText(bool playWithoutTrackPowerUps)
    {
        BBR2PowerUpBubbleModeText.Text = playWithoutTrackPowerUps
            ? "Sin burbujas: la pista NO entrega potenciadores aleatorios. Reinicia la carrera para aplicar."
            : "Con burbujas: la pista entrega potenciadores aleatorios. Reinicia la carrera para aplicar.";
    }

    private async void StrikersNoAutomaticItemsCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (_activeGroup is null || _activeGroup.GameKey != "mario_strikers")
        {
            return;
        }

        // Works like the BBR2 toggle: optimistic update of the flag, connector check, then
        // rollback or save.
        GroupListItem group = _activeGroup;
        bool previousMode = group.StrikersPlayWithoutAutomaticItems;
        bool requestedMode = StrikersNoAutomaticItemsCheckBox.IsChecked == true;
        StrikersNoAutomaticItemsCheckBox.IsEnabled = false;
        group.StrikersPlayWithoutAutomaticItems = requestedMode;
        try
        {
            ConnectorHealth health = await EnsureGameConnectorReadyAsync(group, default);
            if (!health.Ready)
            {
                // The rollback restores the flag, the checkbox and the text to the previous mode.
                group.StrikersPlayWithoutAutomaticItems = previousMode;
                StrikersNoAutomaticItemsCheckBox.IsChecked = previousMode;
                RefreshStrikersItemModeText(previousMode);
                MessageBox.Show(this, health.Message, "No se pudo cambiar el modo de Mario Smash Football", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            RefreshStrikersItemModeText(requestedMode);
            SaveState();
            SetActivityStatus(health.Message);
        }
        finally
        {
            StrikersNoAutomaticItemsCheckBox.IsEnabled = true;
        }
    }

    private void RefreshStrikersItemModeText(bool playWithoutAutomaticItems)
    {
        StrikersItemModeText.Text = playWithoutAutomaticItems
            ? "Sin objetos automáticos: los únicos objetos son los que entran por regalos."
            : "Con objetos automáticos: el juego los reparte además de los que entran por regalos.";
    }

    private void BackToGroupsButton_Click(object sender, RoutedEventArgs e)
    {
        DetailView.Visibility = Visibility.Collapsed;
        GroupsView.Visibility = Visibility.Visible;
        if (_activeGroup != null)
        {
            // The stored count is synced from the live list before saving, so the groups view
            // shows the current number of assignments.
            _activeGroup.AssignmentCount = _activeAssignments.Count;
        }

        SaveState();
    }

    private void NewAssignmentButton_Click(object sender, RoutedEventArgs e)
    {
        // Checks the current count against the per-group limit, which may be null, before the
        // selection window opens.
        if (!EnsureCapacity(_activeAssignments.Count, ActiveAccountLimits?.AssignmentsPerGroup, "asignaciones por grupo"))
        {
            return;
        }

        // The gift IDs already in use go to the window, so an assignment cannot take a gift
        // another one has.
        EventSelectionWindow selectionWindow = new(UsedGiftIds())
        {
            Owner = this
        };

        // An assignment is added only when the dialog returns true and actually produced one.
        if (selectionWindow.ShowDialog() == true && selectionWindow.CreatedAssignment != null)
        {
            _activeAssignments.Add(selectionWindow.CreatedAssignment);
            RefreshAssignmentState();
            SaveState();
        }
    }

    private void SelectEntityButton_Click(object sender, RoutedEventArgs e)
    {
        if (_activeGroup is null || sender is not Button { Tag: AssignmentListItem assignment })
        {
            return;
        }

        EntitySelectionWindow selectionWindow = new(_activeGroup.GameKey, _activeGroup.GameDisplayName) { Owner = this };
        if (selectionWindow.ShowDialog() == true && selectionWindow.SelectedCommand is not null)
        {
            // The chosen command is appended to the assignment, and RefreshCommands is called so
            // the assignment's command list reflects it.
            assignment.Commands.Add(selectionWindow.SelectedCommand);
            assignment.RefreshCommands();
            SaveState();
        }
    }

    private void ChangeAssignmentEventButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AssignmentListItem assignment })
        {
            return;
        }

        // Leaves out this assignment's own gift, so it can keep the same event.
        EventSelectionWindow selectionWindow = new(UsedGiftIds(assignment), current: assignment)
        {
            Owner = this
        };

        if (selectionWindow.ShowDialog() != true || selectionWindow.CreatedAssignment is null)
        {
            return;
        }

        AssignmentListItem selectedEvent = selectionWindow.CreatedAssignment;
        // The event fields are copied onto the existing instance instead of replacing it, so its
        // commands and other settings stay; CopyEventSettings then brings over the event-specific
        // settings.
        assignment.EventType = selectedEvent.EventType;
        assignment.EventId = selectedEvent.EventId;
        assignment.EventName = selectedEvent.EventName;
        assignment.EventIcon = selectedEvent.EventIcon;
        assignment.EventImageUrl = selectedEvent.EventImageUrl;
        assignment.EventSummary = selectedEvent.EventSummary;
        AssignmentEditorWindow.CopyEventSettings(selectedEvent, assignment);
        SaveState();
    }

    private void EditAssignmentButton_Click(object sender, RoutedEventArgs e)
    {
        if (_activeGroup is null || sender is not Button { Tag: AssignmentListItem assignment })
        {
            return;
        }

        // The index is found before the editor opens, so the result can replace the item at the
        // same position.
        int index = _activeAssignments.IndexOf(assignment);
        if (index < 0)
        {
            return;
        }

        AssignmentEditorWindow editorWindow = new(assignment, _activeGroup.GameKey, _activeGroup.GameDisplayName, UsedGiftIds(assignment))
        {
            Owner = this
        };
        if (editorWindow.ShowDialog() == true && editorWindow.Result is not null)
        {
            // The editor returns a new object, and it takes the original's slot in the list.
            _activeAssignments[index] = editorWindow.Result;
            SaveState();
        }
    }

    // Excluye la asignación editada para que pueda conservar su propio regalo.
    private IEnumerable<string> UsedGiftIds(AssignmentListItem? excluded = null)
    {
        // The query is lazy: it reads _activeAssignments when enumerated. Only Gift assignments
        // with a non-blank ID count, and duplicates are kept.
        return _activeAssignments
            .Where(assignment => assignment != excluded && assignment.EventType == "Gift")
            .Select(assignment => assignment.EventId)
            .Where(id => !string.IsNullOrWhiteSpace(id));
    }

    private void DuplicateAssignmentButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AssignmentListItem assignment })
        {
            return;
        }

        // Duplicar añade una regla igual; el límite impide crearla desde la copia.
        if (!EnsureCapacity(_activeAssignments.Count, ActiveAccountLimits?.AssignmentsPerGroup, "asignaciones por grupo"))
        {
            return;
        }

        int index = _activeAssignments.IndexOf(assignment);
        // La copia conserva toda la configuración del original en vez de volver a las opciones de fábrica.
        _activeAssignments.Insert(index + 1, assignment.Clone());
        RefreshAssignmentState();
        SaveState();
    }

    private void SoundAssignmentButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AssignmentListItem assignment })
        {
            return;
        }

        // Without a cloud library client, the sound button does nothing.
        if (_cloudLibraryClient == null)
        {
            return;
        }

        SoundConfigurationWindow soundWindow = new(assignment, _cloudLibraryClient, _cloudMediaCache)
        {
            Owner = this
        };
        // A test from the window publishes the sample media with a test overlay event, and nothing
        // is saved.
        soundWindow.TestRequested += (_, sample) => PublishAssignmentMedia(sample, TestOverlayEvent(sample));

        if (soundWindow.ShowDialog() == true)
        {
            SaveState();
            SetActivityStatus("Sonido configurado: " + assignment.EventName);
        }
    }

    private void AlertAssignmentButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AssignmentListItem assignment })
        {
            return;
        }

        if (_cloudLibraryClient == null)
        {
            return;
        }

        // The alert window gets a URL builder for each game alert channel plus the account limits
        // for media and channels; null limits are passed as they are.
        AlertConfigurationWindow alertWindow = new(
            assignment,
            _cloudLibraryClient,
            _cloudMediaCache,
            channel => _publicUrls.PublicGameAlertUrl(channel),
            maximumMedia: ActiveAccountLimits?.MediaPerAlert,
            maximumChannels: ActiveAccountLimits?.GameAlertChannels)
        {
            Owner = this
        };
        alertWindow.TestRequested += (_, sample) => PublishAssignmentMedia(sample, TestOverlayEvent(sample));

        if (alertWindow.ShowDialog() == true)
        {
            SaveState();
            SetActivityStatus("Alerta configurada: " + assignment.EventName);
        }
    }

    private void MoveAssignmentUpButton_Click(object sender, RoutedEventArgs e)
    {
        MoveAssignment(sender, -1);
    }

    private void MoveAssignmentDownButton_Click(object sender, RoutedEventArgs e)
    {
        MoveAssignment(sender, 1);
    }

    private void AssignmentOverlayCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // The checkbox binding has already changed the assignment, so the click only needs to
        // persist it.
        SaveState();
    }

    private void AssignmentActiveCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox { Tag: AssignmentListItem assignment })
        {
            // Toggling an assignment makes the event router forget that assignment's ID before the
            // state is saved.
            _eventRouter.Forget(assignment.Id);
        }
        SaveState();
    }

    private void MoveAssignment(object sender, int offset)
    {
        if (sender is not Button { Tag: AssignmentListItem assignment })
        {
            return;
        }

        // Moving the first item up gives -1 and moving the last item down gives Count; both fail
        // the bounds check and are ignored without saving.
        int oldIndex = _activeAssignments.IndexOf(assignment);
        int newIndex = oldIndex + offset;
        if (oldIndex >= 0 && newIndex >= 0 && newIndex < _activeAssignments.Count)
        {
            _activeAssignments.Move(oldIndex, newIndex);
            SaveState();
        }
    }
}
