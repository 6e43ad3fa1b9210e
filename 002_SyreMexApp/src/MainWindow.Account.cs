/*
 * Handles the account side of the main window: bringing the public URL back after a network loss,
 * switching the window to a per-account local profile, applying plan limits to controls and
 * intercepting use of locked areas, signing out, exporting and importing configuration, and
 * starting or stopping the live bridge. LoadAccountProfile clears every in-memory collection and
 * reloads each per-account setting before repainting. ApplyAccountLimitsToInterface,
 * RefreshPlanAvailabilityVisuals and the Ensure* checks all read the same limits snapshot from
 * _accountAccess. Sign-out releases this machine before logging out, so a failed release keeps the
 * session open.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SyreMex.App.Services;
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;
using Microsoft.Web.WebView2.Core;

namespace SyreMex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each run makes one recovery attempt and then lengthens the recovery timer's interval. The
    /// wait doubles on every failed attempt up to 60 seconds, so 8 seconds becomes 16, then 32,
    /// then 60, and stays at 60. The timer is stopped as soon as the URLs report ready, either
    /// before or after the attempt.
    /// </summary>
    private async Task RecoverPublicUrlAsync()
    {
        if (_publicUrls.IsReady)
        {
            StopPublicUrlRecovery();
            return;
        }

        // A run that starts while an earlier attempt is still awaiting returns here, so two
        // restarts never overlap. Without an authentication service there is nothing to recover
        // with.
        if (_publicUrlRecovering || _cloudAuthentication is null)
        {
            return;
        }

        _publicUrlRecovering = true;

        try
        {
            // A blank token means there is no usable session. Nothing is restarted, and the
            // back-off below still grows.
            var accessToken = await _cloudAuthentication.GetValidAccessTokenAsync();

            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                // Restauración silenciosa: la sesión sigue abierta, el launcher
                // vuelve a levantar el túnel permanente y a publicar la URL.
                _publicUrls.Start();
                await EnsureManagedTunnelAsync();
            }
        }
        catch (Exception exception)
            when (exception is HttpRequestException or TaskCanceledException
                              or InvalidOperationException)
        {
            // Sin red todavía: el ciclo continúa hasta recuperarse.
        }
        finally
        {
            // Cleared in finally so that later runs can retry, even when an exception outside the
            // filtered kinds escapes.
            _publicUrlRecovering = false;
        }

        if (_publicUrls.IsReady)
        {
            StopPublicUrlRecovery();
            return;
        }

        // Math.Min caps the back-off. Doubling 40 gives 80, which becomes 60.
        _publicUrlRecoverySeconds = Math.Min(_publicUrlRecoverySeconds * 2, 60);

        if (_publicUrlRecoveryTimer is not null)
        {
            _publicUrlRecoveryTimer.Interval = TimeSpan.FromSeconds(_publicUrlRecoverySeconds);
        }
    }

    /// <summary>
    /// Imports the sample groups only for an account that has never saved state, and only when the
    /// bundled starter file is present. LoadAccountProfile calls it just before LoadState.
    /// </summary>
    private void LoadStarterGroups()
    {
        // Una instalación sin estado guardado arranca con los grupos de muestra.
        var starterConfigurationPath = Path.Combine(
            AppContext.BaseDirectory,
            "Defaults",
            StarterConfigurationFileName);

        // An existing state file means the account has saved at least once, so the samples are
        // never imported over real data.
        if (File.Exists(_stateService.StateFilePath) ||
            !File.Exists(starterConfigurationPath))
        {
            return;
        }

        try
        {
            var imported = new ConfigurationTransferService()
                .ImportStarterGroups(starterConfigurationPath);

            // An import that adds zero groups writes nothing to the activity log.
            if (imported > 0)
            {
                _activityLogService.Append($"Grupos de muestra cargados: {imported}");
            }
        }
        catch (Exception exception)
            when (exception is IOException
                             or InvalidDataException
                             or UnauthorizedAccessException
                             or System.Text.Json.JsonException)
        {
            // Failures only go to the activity log, with no dialog, and profile loading carries on
            // with whatever state exists.
            _activityLogService.Append(
                "No se pudieron cargar los grupos de muestra: " + exception.Message);
        }
    }

    /// <summary>
    /// Switches the whole window to one account's local profile. The account code is compared
    /// ignoring case, so a switch from "ABC" to "abc" does nothing. The profile is activated first,
    /// so the sample import, LoadState and every Load/Reload below work against the newly chosen
    /// account.
    /// </summary>
    private void LoadAccountProfile(string accountCode)
    {
        if (string.Equals(_loadedAccountCode, accountCode, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Cada cuenta tiene un expediente LOCAL separado: grupos, asignaciones,
        // alertas y el estado en vivo son del dueño, como su carpeta de media.
        // La pantalla se pinta limpia antes de cargarlo.
        AccountProfileStorage.Activate(accountCode);

        // Groups, assignments and remembered handles are emptied before loading, so nothing from
        // the previous account is left behind in the new one.
        _groups.Clear();
        _assignmentsByGroup.Clear();
        _recentTikTokHandles.Clear();
        _activeGroup = null;
        // A fresh empty list is bound to the assignment list box, and the groups view is shown
        // instead of the detail view. This means no stale detail of the previous account's group
        // stays on screen.
        _activeAssignments = [];
        AssignmentsListBox.ItemsSource = _activeAssignments;
        DetailView.Visibility = Visibility.Collapsed;
        GroupsView.Visibility = Visibility.Visible;
        LoadStarterGroups();

        LoadState();                        // expediente de esta cuenta

        // Las alertas de acceso personales viven en el expediente de esta cuenta.
        GeneralAlertsPanel.ReloadForActiveAccount();
        ChallengeAlertsPanel.ReloadForActiveAccount();

        // Vuelve a cargar los ajustes de capas, voces y Roblox de la cuenta activa.
        _leaderboardSettings = _leaderboardSettingsService.Load();
        _lastActivitySettings = _lastActivitySettingsService.Load();
        _congratulationsSettings = _congratulationsSettingsService.Load();
        _freeMediaSettings = _freeMediaSettingsService.Load();
        _victoryDefeat.Reload();
        _winGoal.Reload();
        _viewerVoices.Reload();
        _roblox.Load(RobloxBridge.ActiveAccountFolder());
        _robloxMusic.Load(RobloxBridge.ActiveAccountFolder());
        TtsPanel.ReloadForActiveAccount();

        // Live aggregates (rankings, audience, last activities) restart from empty, because the
        // figures gathered belong to the previous account.
        _leaderboards.Reset();
        _audience.Reset();
        _lastActivities.Reset();

        // Settings are pushed into the controls only after every Load above has finished, and the
        // refreshes then redraw from the new values.
        ApplyLeaderboardSettingsToControls();
        ApplyLastActivitySettingsToControls();
        ApplyCongratulationsSettingsToControls();
        ApplyFreeMediaSettingsToControls();
        ApplyVictoryAppearanceToControls();
        RefreshLeaderboards();
        RefreshLastActivities();
        RefreshVictoryDefeat();
        RefreshWinGoal();
        RefreshPublicLinks();
        RefreshAssignmentState();
        // Recorded last: if anything above throws, a later call with the same code runs the full
        // reload again instead of being skipped.
        _loadedAccountCode = accountCode;
    }

    /// <summary>
    /// Null when there is no access service or no current account. Callers read null as "no limits
    /// known".
    /// </summary>
    private AccountLimitsSnapshot? ActiveAccountLimits =>
        _accountAccess?.Current?.Limits;

    /// <summary>
    /// Aplica el plan de la cuenta a los controles: la cantidad de personas por
    /// ranking, qué capas de últimas actividades se muestran y qué grupos quedan
    /// fuera del plan. No deshabilita nada: tocar una función cerrada abre la
    /// explicación (<see cref="GuardPaidArea"/>), y todo lo ya configurado sigue
    /// visible y guardado.
    /// </summary>
    private void ApplyAccountLimitsToInterface()
    {
        // With no limits known, the controls keep whatever maximums and visibility they already
        // had.
        var limits = ActiveAccountLimits;

        if (limits is null)
        {
            return;
        }

        // A null ranking limit falls back to 20 entries. The leaderboard settings are pushed again
        // after the maximums change so the inputs show the saved values against the new bounds.
        var maximumEntries = limits.RankingEntries ?? 20;
        DonorsCountInput.Maximum = maximumEntries;
        LikesCountInput.Maximum = maximumEntries;
        ApplyLeaderboardSettingsToControls();

        // A null limit allows every activity kind. Only the fourth, fifth and sixth layer cards
        // depend on this count: a limit of 4 shows the share card and hides the chatter and
        // subscriber cards, and a limit of 3 or less hides all three.
        var allowedLeaderboardLayers = limits.RecentEntries ?? LastActivityKinds.All.Count;
        LastShareLayerCard.Visibility = allowedLeaderboardLayers >= 4 ? Visibility.Visible : Visibility.Collapsed;
        LastChatterLayerCard.Visibility = allowedLeaderboardLayers >= 5 ? Visibility.Visible : Visibility.Collapsed;
        LastSubscriberLayerCard.Visibility = allowedLeaderboardLayers >= 6 ? Visibility.Visible : Visibility.Collapsed;
        RefreshLastActivities();
        RefreshPlanAvailabilityVisuals();
        RefreshSubscriptionCard();
    }

    /// <summary>
    /// Marca los grupos y asignaciones que quedan fuera del plan actual. La
    /// configuración sigue intacta.
    /// </summary>
    private void RefreshPlanAvailabilityVisuals()
    {
        // When games are locked (zero groups allowed), the maximum is int.MaxValue, so no single
        // group is marked; the games gate handles that case instead. A null limit is also
        // unlimited. With a limit of 3 and five groups, indexes 0–2 stay available and 3–4 are
        // marked as outside the plan.
        var maximumGroups = GamesLocked ? int.MaxValue : ActiveAccountLimits?.Groups ?? int.MaxValue;

        for (var index = 0; index < _groups.Count; index++)
        {
            _groups[index].IsAvailableUnderPlan = index < maximumGroups;
        }

        // The assignment limit applies per group by position within each group's list. A group
        // with 7 assignments and a limit of 5 has its last two marked, and the configuration
        // itself is not changed.
        var maximumAssignments = GamesLocked ? int.MaxValue : ActiveAccountLimits?.AssignmentsPerGroup ?? int.MaxValue;

        foreach (var assignments in _assignmentsByGroup.Values)
        {
            for (var index = 0; index < assignments.Count; index++)
            {
                assignments[index].IsAvailableUnderPlan = index < maximumAssignments;
            }
        }
    }

    /// <summary>
    /// ¿Esta capa la cierra el plan? Se compara por identificador contra las
    /// capas bloqueadas, sin distinguir mayúsculas.
    /// </summary>
    private bool IsLayerBlocked(string key) =>
        ActiveAccountLimits?.BlockedLayers.Contains(
            key,
            StringComparer.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// True only when the plan explicitly allows zero groups. A missing limit or a null group count
    /// does not lock games.
    /// </summary>
    private bool GamesLocked => ActiveAccountLimits?.Groups == 0;

    /// <summary>
    /// Returns true at once when not blocked. When blocked it always returns false, whether or not
    /// the user chooses to open the subscription section.
    /// </summary>
    private bool EnsureFullAccess(bool blocked, string feature)
    {
        if (!blocked)
        {
            return true;
        }

        if (MessageBox.Show(
                this,
                $"{feature} está disponible con el acceso total de SelvaLix. " +
                "Lo que ya tienes configurado no se pierde.\n\n" +
                "¿Quieres ver cómo suscribirte?",
                "Función de acceso total",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information) == MessageBoxResult.Yes)
        {
            ShowSection("subscription");
        }

        return false;
    }

    /// <summary>
    /// Wires a locked area so that clicks and keyboard focus on its input controls are stopped
    /// while isBlocked() is true. The predicate is evaluated on every event, so a plan change takes
    /// effect without re-wiring. The mouse handler is added with handledEventsToo set, so it still
    /// runs after another handler has marked the event handled. Marking it handled keeps the click
    /// from reaching the control, and then the full-access prompt is shown.
    /// </summary>
    private void GuardPaidArea(
        FrameworkElement area,
        Func<bool> isBlocked,
        string feature,
        params string[] allowedNames)
    {
        area.AddHandler(
            UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler((_, e) =>
            {
                if (isBlocked() &&
                    IsBlockedControl(e.OriginalSource as DependencyObject, area, allowedNames))
                {
                    e.Handled = true;
                    EnsureFullAccess(true, feature);
                }
            }),
            true);
        // Keyboard focus is refused without a prompt. Tabbing into a locked control is stopped
        // silently, and only clicks explain why.
        area.PreviewGotKeyboardFocus += (_, e) =>
        {
            if (isBlocked() &&
                IsBlockedControl(e.NewFocus as DependencyObject, area, allowedNames))
            {
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Walks up from the event source toward the guarded area and decides whether the hit belongs
    /// to a locked input control. At each step it checks, in order: a ScrollBar allows the hit, an
    /// element whose name is in allowedNames allows it, and a button, text box, combo box, slider
    /// or password box blocks it. Reaching the area or a null parent allows the hit, so clicks on
    /// labels and background pass through.
    /// </summary>
    private static bool IsBlockedControl(
        DependencyObject? source,
        DependencyObject area,
        string[] allowedNames)
    {
        for (var current = source; current is not null && current != area;)
        {
            if (current is ScrollBar)
            {
                return false;
            }

            if (current is FrameworkElement { Name.Length: > 0 } element &&
                allowedNames.Contains(element.Name))
            {
                return false;
            }

            if (current is ButtonBase or TextBoxBase or
                ComboBox or Slider or PasswordBox)
            {
                return true;
            }

            // VisualTreeHelper.GetParent accepts only Visual and Visual3D objects. Content
            // elements such as text runs are not visuals, so their parent is taken from the
            // logical tree instead.
            current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return false;
    }

    /// <summary>
    /// Thin wrapper that prompts only when the plan allows zero groups.
    /// </summary>
    private bool EnsureGamesAvailable() =>
        EnsureFullAccess(GamesLocked, "Usar los juegos");

    /// <summary>
    /// Thin wrapper that prompts when this layer's key is in the plan's blocked list.
    /// </summary>
    private bool EnsureLayerUsable(string key, string title) =>
        EnsureFullAccess(IsLayerBlocked(key), $"La capa «{title}»");

    /// <summary>
    /// A null or zero maximum means no limit here, unlike GamesLocked, where zero groups means
    /// locked. With a maximum of 3, a current count of 2 passes and a count of 3 shows the limit
    /// message and returns false.
    /// </summary>
    private bool EnsureCapacity(int current, int? maximum, string itemName)
    {
        if (maximum is null or 0 || current < maximum.Value)
        {
            return true;
        }

        MessageBox.Show(
            this,
            $"El acceso limitado permite hasta {maximum.Value} {itemName}. " +
            "Lo que ya tienes guardado no se eliminará.",
            "Límite del acceso actual",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        return false;
    }

    /// <summary>
    /// Caps a configured count by the per-group assignment limit. With 8 configured and a limit of
    /// 5 the result is 5. A missing or non-positive limit returns the configured 8 unchanged.
    /// </summary>
    private int EffectiveAssignmentCount(int configuredCount)
    {
        if (ActiveAccountLimits?.AssignmentsPerGroup is not int maximum || maximum <= 0)
        {
            return configuredCount;
        }

        return Math.Min(configuredCount, maximum);
    }

    /// <summary>
    /// Sign-out in two phases. First the public URLs, the tunnel connector and the binding of this
    /// machine are released; if any of these throws, a warning is shown and the session stays open.
    /// Only after that does the local teardown run: the game is stopped, the live bridge
    /// disconnected and the logout performed.
    /// </summary>
    private async void CloudAccountButton_Click(object sender, RoutedEventArgs e)
    {
        if (_cloudAuthentication is null || _accountAccess is null || _cloudAuthenticationBusy)
        {
            return;
        }

        if (MessageBox.Show(
                this,
                "Al cerrar sesión se bloqueará SelvaLix y se detendrá la conexión con el LIVE y el juego.\n\n" +
                "¿Cerrar sesión?",
                "Cerrar sesión de Drive",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // The busy flag disables the buttons and makes a second click return at the guard above
        // while this method is awaiting.
        SetCloudAuthenticationBusy(true);

        try
        {
            await _publicUrls.StopAsync();

            if (_managedTunnel is not null)
            {
                await _managedTunnel.StopConnectorAsync();
            }

            await _accountAccess.UnbindAsync();
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                this,
                "No se pudo liberar esta computadora. La sesión continúa abierta para no dejar la cuenta vinculada sin acceso.\n\n" +
                exception.Message,
                "No se pudo cerrar sesión",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            SetCloudAuthenticationBusy(false);
            return;
        }

        // A logout failure is kept rather than thrown, so the local session is closed anyway and
        // the message shows the cause.
        Exception? logoutError = null;

        try
        {
            // The game session is stopped before the live bridge is disconnected.
            if (_gameSessionActive)
            {
                StopGameSession("Juego desactivado al cerrar la sesión de Drive");
            }

            var state = ActiveBridge.State;
            if (state is LiveConnectionState.Connected or
                         LiveConnectionState.Connecting or
                         LiveConnectionState.Reconnecting)
            {
                try
                {
                    // Errors from the bridge are swallowed here, as the existing comment says, so
                    // the logout still runs.
                    await ActiveBridge.DisconnectAsync(CancellationToken.None);
                }
                catch
                {
                    // El cierre local de la sesión no debe depender de que el puente confirme la desconexión.
                }
            }

            try
            {
                await _cloudAuthentication.LogoutAsync();
            }
            catch (Exception exception)
            {
                logoutError = exception;
            }

            MediaLibraryPanel.OnAuthenticationChanged();
        }
        finally
        {
            // Runs even when an unexpected exception escapes. The window always ends on the
            // authentication gate with the account buttons hidden and the busy state cleared.
            _appOpenNotified = false;
            CloudAccountButton.Visibility = Visibility.Collapsed;
            AdminAccountsButton.Visibility = Visibility.Collapsed;
            CloudAccountNameText.Text = string.Empty;
            AuthenticationGate.Visibility = Visibility.Visible;
            // The second argument turns the gate text red when the logout reported an error.
            SetAuthenticationGateState(
                logoutError is null
                    ? "Sesión cerrada. Inicia sesión para volver a utilizar la aplicación."
                    : "La sesión local se cerró. Auth0 informó: " + logoutError.Message,
                logoutError is not null);
            SetCloudAuthenticationBusy(false);
        }
    }

    private void ExportConfigurationButton_Click(object sender, RoutedEventArgs e)
    {
        // La última edición ya puede estar en memoria aunque el guardado
        // automático todavía no haya vencido su pequeña espera.
        SaveState(showError: true);

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Guardar configuración de SelvaLix",
            Filter = "Configuración de SelvaLix (*.dlgconfig)|*.dlgconfig",
            DefaultExt = ".dlgconfig",
            AddExtension = true,
            FileName = $"Configuracion-SelvaLix-{DateTime.Now:yyyy-MM-dd}.dlgconfig"
        };

        // Cancelling the dialog returns before the buttons are disabled, so nothing needs
        // restoring.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Both transfer buttons are disabled during the export so an import cannot start on
            // top of it. The finally block re-enables them on success, on failure and on
            // unfiltered exceptions.
            ExportConfigurationButton.IsEnabled = false;
            ImportConfigurationButton.IsEnabled = false;

            var result = _configurationTransfer.Export(dialog.FileName);

            MessageBox.Show(
                this,
                "Configuración guardada correctamente.\n\n" +
                $"Incluye {result.ConfigurationFiles} archivos de configuración y {result.ResourceFiles} recursos necesarios.\n\n" +
                "No incluye su sesión, la vinculación de esta PC, contraseñas, cachés ni registros.",
                "Configuración exportada",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            SetActivityStatus("Configuración exportada correctamente");
        }
        catch (Exception exception) when (exception is IOException
                                                      or UnauthorizedAccessException
                                                      or InvalidDataException)
        {
            MessageBox.Show(
                this,
                exception.Message,
                "No se pudo exportar la configuración",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            ExportConfigurationButton.IsEnabled = true;
            ImportConfigurationButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The file must exist (CheckFileExists) and the user must confirm the replacement before
    /// anything is touched.
    /// </summary>
    private void ImportConfigurationButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Importar configuración de SelvaLix",
            Filter = "Configuración de SelvaLix (*.dlgconfig)|*.dlgconfig",
            DefaultExt = ".dlgconfig",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var answer = MessageBox.Show(
            this,
            "Se reemplazarán los grupos, asignaciones, alertas, capas y TTS guardados en esta instalación.\n\n" +
            "Antes se creará automáticamente una copia de seguridad. La cuenta y la sesión actual no cambiarán.\n\n" +
            "¿Desea continuar?",
            "Importar configuración",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            ExportConfigurationButton.IsEnabled = false;
            ImportConfigurationButton.IsEnabled = false;

            // The result counts drive the message. Game folders tied to another PC are cleared,
            // and paths that could not be resolved are counted.
            var result = _configurationTransfer.Import(dialog.FileName);

            // Each extra paragraph is added only for a non-zero count, and is empty otherwise.
            var clearedSummary = result.ClearedGameFolders > 0
                ? $"\n\n{result.ClearedGameFolders} carpeta(s) de juego pertenecían a otra PC y " +
                  "deberán elegirse desde Configurar juego."
                : string.Empty;

            var unresolvedSummary = result.UnresolvedPaths > 0
                ? $"\n\n{result.UnresolvedPaths} archivo(s) antiguos no estaban disponibles; " +
                  "puede volver a seleccionarlos desde la Biblioteca."
                : string.Empty;

            MessageBox.Show(
                this,
                $"Se importaron {result.ConfigurationFiles} configuraciones y {result.RestoredResources} recursos. " +
                "La aplicación se cerrará para cargar los cambios." +
                clearedSummary +
                unresolvedSummary,
                "Configuración importada",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // The flag is set before Shutdown so that closing does not save the pre-import state
            // still held in memory.
            _skipSaveOnClose = true;
            Application.Current.Shutdown();
        }
        catch (Exception exception) when (exception is IOException
                                                      or UnauthorizedAccessException
                                                      or InvalidDataException
                                                      or System.Text.Json.JsonException)
        {
            MessageBox.Show(
                this,
                exception.Message,
                "No se pudo importar la configuración",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // On failure the buttons are re-enabled here, because there is no finally block. On
            // success they stay disabled while the application shuts down.
            ExportConfigurationButton.IsEnabled = true;
            ImportConfigurationButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns true when the account may run a live operation. Access that is already held locally
    /// is used first, and in that case the current limits are reapplied to the interface and to the
    /// alerts panel. Otherwise the access is refreshed online, and any status other than "active"
    /// is turned into an error. Every failure, whether network or suspension, ends in the same
    /// warning naming the operation, and returns false.
    /// </summary>
    private async Task<bool> EnsureOperationalAccessAsync(string operation)
    {
        if (_accountAccess is null)
        {
            return false;
        }

        if (_accountAccess.TryUseProtectedOperationalAccess())
        {
            ApplyAccountLimitsToInterface();
            GeneralAlertsPanel.ApplyAccountLimits();
            return true;
        }

        try
        {
            var response = await _accountAccess.RefreshAsync();

            if (response.Status != "active")
            {
                throw new InvalidOperationException("La cuenta está suspendida. Comunícate con soporte.");
            }

            return true;
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                this,
                $"La autorización protegida de esta PC venció. Conéctate a Internet para {operation}.\n\n{exception.Message}",
                "Validación de cuenta requerida",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }
    }

    private void AdminAccountsButton_Click(object sender, RoutedEventArgs e)
    {
        // The test against true also rejects a null access service or a null current account.
        if (_accountAccess?.Current?.IsAdministrator != true)
        {
            return;
        }

        var window = new AccountAdministrationWindow(_accountAccess)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    /// <summary>
    /// The gate button is enabled only when not busy and when an authentication service exists. Its
    /// caption changes so the user sees that work is in progress.
    /// </summary>
    private void SetCloudAuthenticationBusy(bool busy)
    {
        _cloudAuthenticationBusy = busy;
        AuthenticationGateButton.IsEnabled = !busy && _cloudAuthentication is not null;
        AuthenticationGateButton.Content = busy ? "Procesando…" : "Iniciar sesión en Drive";
        CloudAccountButton.IsEnabled = !busy;
    }

    private void SetAuthenticationGateState(string message, bool error)
    {
        AuthenticationGateStateText.Text = message;
        // An error uses a fixed red color; otherwise the theme's muted text brush is looked up.
        AuthenticationGateStateText.Foreground = error
            ? new SolidColorBrush(Color.FromRgb(239, 83, 80))
            : (Brush)FindResource("MutedTextBrush");
    }

    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var state = ActiveBridge.State;

            // The button toggles: a bridge that is connected, connecting or reconnecting gets
            // disconnected, and any other state starts a connection.
            if (state is LiveConnectionState.Connected or LiveConnectionState.Connecting or LiveConnectionState.Reconnecting)
            {
                await ActiveBridge.DisconnectAsync(CancellationToken.None);
            }
            else if (ActiveLivePlatform.Current == LivePlatform.Kick)
            {
                // Both platforms check account access before connecting; a disconnect needs no
                // check.
                if (!await EnsureOperationalAccessAsync("conectar con Kick"))
                {
                    return;
                }

                // An empty slug is still passed to the bridge. An unlinked account is then
                // recognised afterwards by the NotLinked state.
                await ActiveBridge.ConnectAsync(_kickLink?.ChannelSlug ?? string.Empty, CancellationToken.None);

                // Connecting with an empty slug is how an unlinked Kick account is detected. The
                // bridge reports NotLinked, and the user is told to link first.
                if (ActiveBridge.State == LiveConnectionState.NotLinked)
                {
                    MessageBox.Show(
                        this,
                        "Primero vincula tu cuenta de Kick con el botón «Vincular cuenta de Kick».",
                        "Kick sin vincular",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            else
            {
                if (!await EnsureOperationalAccessAsync("conectar con TikTok LIVE"))
                {
                    return;
                }

                // Reads whichever handle box is shown for this session type, as chosen by
                // TikTokHandleInput.
                var typed = TikTokHandleInput;

                if (!ConfirmTikTokLiveIsLocal(typed))
                {
                    return;
                }

                // The handle is remembered and saved before connecting, so it is kept even when
                // the connection then fails.
                RememberTikTokHandle(typed);
                SaveState(showError: false);
                await ActiveBridge.ConnectAsync(typed, CancellationToken.None);
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                this,
                exception.Message,
                $"No se pudo iniciar {PlatformName}",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// True only for an account explicitly flagged as administrator. A null account counts as
    /// false.
    /// </summary>
    private bool IsAdministratorSession =>
        _accountAccess?.Current?.IsAdministrator == true;

    private string TikTokHandleInput => IsAdministratorSession
        ? TikTokHandleTextBox.Text
        : TikTokHandleEntryBox.Text;

    /// <summary>
    /// Comprueba que el @usuario pedido sea la cuenta con sesión abierta en
    /// TikTok LIVE Studio de esta PC (<see cref="TikTokLiveStudioAccount"/>).
    /// Una sesión de administrador puede conectar cualquier cuenta.
    /// </summary>
    private bool ConfirmTikTokLiveIsLocal(string requested)
    {
        if (IsAdministratorSession)
        {
            // Diagnóstico: el operador de la plataforma prueba LIVE de otras
            // cuentas usando su propia sesión de LIVE Studio.
            return true;
        }

        // A handle that normalizes to empty stops here with a prompt before LIVE Studio is read.
        var normalized = TikTokLiveStudioAccount.Normalize(requested);

        if (normalized.Length == 0)
        {
            MessageBox.Show(
                this,
                "Escribe el @usuario de tu cuenta de TikTok.",
                "Usuario de TikTok vacío",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        // A null result means no signed-in LIVE Studio session was found on this PC.
        var studio = TikTokLiveStudioAccount.ReadSignedInHandle();

        if (studio is null)
        {
            MessageBox.Show(
                this,
                "No se encontró una sesión de TikTok LIVE Studio en esta PC.\n\n" +
                "Abre TikTok LIVE Studio, inicia sesión con la cuenta que hará el LIVE y vuelve a conectar.",
                "Cuenta de TikTok sin verificar",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        // Only the requested handle is normalized. It must then match the LIVE Studio value
        // exactly, with case taken into account.
        if (string.Equals(normalized, studio, StringComparison.Ordinal))
        {
            return true;
        }

        MessageBox.Show(
            this,
            $"El LIVE de @{normalized} no es de la cuenta de esta PC.\n\n" +
            $"TikTok LIVE Studio tiene la sesión de @{studio}: sólo se puede conectar el LIVE de esa cuenta.",
            "LIVE de otra cuenta",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// En modo TikTok se muestra el campo del @usuario (editable para los
    /// administradores o de entrada simple para el resto); en Kick se ocultan
    /// los campos y el botón de vínculo muestra el canal vinculado.
    /// </summary>
    private void ApplyPlatformToTopBar()
    {
        // In TikTok mode exactly one of the two handle boxes is visible: the editable box for
        // administrators and the entry box for everyone else. In Kick mode both are hidden, and
        // the link button and privacy link are shown.
        var isKick = ActiveLivePlatform.Current == LivePlatform.Kick;
        var isAdministrator = IsAdministratorSession;
        TikTokHandleTextBox.Visibility = !isKick && isAdministrator ? Visibility.Visible : Visibility.Collapsed;
        TikTokHandleEntryBox.Visibility = !isKick && !isAdministrator ? Visibility.Visible : Visibility.Collapsed;
        KickLinkButton.Visibility = isKick ? Visibility.Visible : Visibility.Collapsed;
        KickPrivacyLink.Visibility = isKick ? Visibility.Visible : Visibility.Collapsed;

        // The channel name is shown only when the link reports Linked with a non-empty slug.
        // Otherwise the button invites the user to link.
        KickLinkButton.Content = _kickLink is { Linked: true, ChannelSlug.Length: > 0 } linkStatus
            ? $"Kick: {linkStatus.ChannelSlug}"
            : "Vincular cuenta de Kick";
    }

    private void KickPrivacyLink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute is needed on .NET to open a web address in the default browser
            // rather than trying to run it as a program.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(PrivacyNoticeUrl) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            SetActivityStatus("No se pudo abrir el aviso de privacidad: https://studio.example/privacidad");
        }
    }

    /// <summary>
    /// Queries the Kick link state and repaints the top bar. Without a link client nothing happens.
    /// On a filtered failure, the previous link value and top bar are left as they were and only a
    /// status message is shown.
    /// </summary>
    private async Task RefreshKickLinkAsync()
    {
        if (_kickLinkClient is null)
        {
            return;
        }

        try
        {
            _kickLink = await _kickLinkClient.GetAsync();
        }
        catch (Exception exception) when (exception is InvalidOperationException
                                                      or HttpRequestException
                                                      or TaskCanceledException)
        {
            SetActivityStatus("No se pudo consultar el vínculo con Kick: " + exception.Message);
            return;
        }

        ApplyPlatformToTopBar();
    }
}
