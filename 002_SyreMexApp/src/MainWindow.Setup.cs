/*
 * Builds the main window's services and wires them to the UI during construction. It sets up cloud
 * sign-in, hands shared services to the panels, guards paid areas, loads saved state and layer
 * settings, and subscribes to the TikTok and Kick bridges. It then connects the Roblox bridge and
 * music library and starts the overlay server. A successful login binds this PC and runs
 * CompleteAuthenticationAsync, which starts the online services and, when the public address is
 * not ready, a retry timer plus a network-change handler. Closing saves state, and Closed releases
 * services in a fixed order.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using SyreMex.App.Services;
using SyreMex.App.Services.Cloud;
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;
using Microsoft.Win32;

namespace SyreMex.App;

public partial class MainWindow : Window
{
    private readonly ObservableCollection<GroupListItem> _groups = new();
    private readonly ObservableCollection<string> _recentTikTokHandles = new();
    /// <summary>
    /// Assignment lists per group, keyed by the group's Guid.
    /// </summary>
    private readonly Dictionary<Guid, ObservableCollection<AssignmentListItem>> _assignmentsByGroup = new();
    private readonly AppStateService _stateService = new();
    private readonly ActivityLogService _activityLogService = new();
    private readonly ProcessTikTokEventBridge _tikTokBridge = new();
    private readonly LiveEventRouter _eventRouter = new();
    private readonly OverlayWebServer _overlayServer = new();
    private readonly PermanentPublicUrlService _publicUrls = new();
    private readonly LiveLeaderboardService _leaderboards = new();
    private readonly LiveAudienceTracker _audience = new();
    private readonly LeaderboardSettingsService _leaderboardSettingsService = new();
    /// <summary>
    /// Ordinal comparison makes avatar keys case-sensitive, so keys differing only in case are
    /// stored as separate entries.
    /// </summary>
    private readonly Dictionary<string, ImageSource> _liveRankingAvatars = new(StringComparer.Ordinal);
    private readonly LastActivityService _lastActivities = new();
    private readonly LastActivitySettingsService _lastActivitySettingsService = new();
    private readonly VictoryDefeatService _victoryDefeat = new();
    private readonly WinGoalService _winGoal = new();
    private readonly CongratulationsSettingsService _congratulationsSettingsService = new();
    private readonly FreeMediaLayerSettingsService _freeMediaSettingsService = new();
    private readonly TtsSettingsService _ttsSettingsService = new();
    private readonly ViewerVoiceService _viewerVoices = new();
    private readonly RobloxBridge _roblox = new RobloxBridge(null, null);
    private readonly RobloxMusicLibrary _robloxMusic = new();
    private readonly MarioKartConnectorProcessService _marioKartConnectorProcess = new();
    private readonly BBR2ConnectorProcessService _bbr2ConnectorProcess = new();
    private readonly CrashConnectorProcessService _crashConnectorProcess = new();
    private readonly StrikersConnectorProcessService _strikersConnectorProcess = new();
    private readonly PcsxReduxLauncherService _pcsxReduxLauncher = new();
    private readonly MarioKartCubeModeService _marioKartCubeMode = new();
    private readonly CloudMediaCacheService _cloudMediaCache = new();
    private readonly ConfigurationTransferService _configurationTransfer = new();
    /// <summary>
    /// One-shot timer: its Tick stops it and hides the save confirmation 2.2 seconds after it is
    /// started.
    /// </summary>
    private readonly DispatcherTimer _saveConfirmationTimer = new() { Interval = TimeSpan.FromSeconds(2.2) };
    private string _lastCalmStatus = string.Empty;
    /// <summary>
    /// Retry interval for the public URL recovery timer; both StartPublicUrlRecovery and a network
    /// change set it back to 30.
    /// </summary>
    private int _publicUrlRecoverySeconds = 30;
    private readonly KickGiftCatalogService _kickGifts = new();
    private ObservableCollection<AssignmentListItem> _activeAssignments = new();
    private DateTimeOffset _lastBBR2DeliveryAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Starts with eight free slots and a maximum of eight, so at most eight holders can be inside
    /// at once.
    /// </summary>
    private readonly SemaphoreSlim _pvzDeliverySlots = new(8, 8);
    /// <summary>
    /// Case-insensitive keys, so "Host" and "host" resolve to the same client.
    /// </summary>
    private readonly Dictionary<string, PvZGameClient> _pvzClients = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each test id can hold several cancellation sources at once, one per entry in its list.
    /// </summary>
    private readonly Dictionary<Guid, List<CancellationTokenSource>> _runningTests = new();
    private LeaderboardSettings _leaderboardSettings = new(LeaderboardConfiguration.DonorsDefault, LeaderboardConfiguration.LikesDefault);
    private LastActivitySettings _lastActivitySettings = LastActivitySettings.Default;
    private CongratulationsSettings _congratulationsSettings = CongratulationsSettings.Default;
    private FreeMediaLayerSettings _freeMediaSettings = FreeMediaLayerSettings.Default;
    /// <summary>
    /// Ordinal comparer: outcome keys are matched exactly, including case.
    /// </summary>
    private readonly Dictionary<string, string> _lastDeliveryOutcome = new(StringComparer.Ordinal);

    public MainWindow()
    {
        InitializeComponent();
        var version = typeof(MainWindow).Assembly.GetName().Version;
        if (version is not null)
            AppVersionText.Text = $"v{version.Major}.{version.Minor}.{version.Build}";

        _saveConfirmationTimer.Tick += (_, _) =>
        {
            _saveConfirmationTimer.Stop();
            SaveConfirmationBorder.Visibility = Visibility.Collapsed;
        };
        // The handler posts its work to the window's dispatcher, so the panels and status text are
        // updated on the UI thread whichever thread raised StateChanged.
        _publicUrls.StateChanged += (_, state) =>
        {
            Dispatcher.InvokeAsync(() =>
            {
                GeneralAlertsPanel.SetPublicSourceStatus(state);
                ChallengeAlertsPanel.SetPublicSourceStatus(state);
                RefreshPublicLinks();
                SetActivityStatus(state.Message);
            });
        };
        // The Kick bridge receives a lambda rather than the client itself, so it reads
        // _kickLinkClient at call time and sees the client that InitializeCloudAuthentication
        // assigns on the next line.
        _kickBridge = new KickEventBridge(_overlayServer, () => _kickLinkClient);
        // Must run before the panel Initialize calls below, because they receive
        // _cloudLibraryClient; if cloud setup throws, they get whatever value the field then
        // holds.
        InitializeCloudAuthentication();
        Loaded += MainWindow_Loaded;
        // Viewer voices are reloaded before the TTS service is constructed with them.
        _viewerVoices.Reload();
        _tts = new TtsPlaybackService(_overlayServer, _ttsSettingsService.Load(), null, _viewerVoices);
        TtsPanel.Initialize(_tts, _ttsSettingsService, _publicUrls, _viewerVoices);
        GeneralAlertsPanel.Initialize(
            _overlayServer,
            _publicUrls,
            SetActivityStatus,
            () => ActiveBridge.State == LiveConnectionState.Connected,
            _cloudLibraryClient,
            _cloudMediaCache,
            () => ActiveAccountLimits);
        ChallengeAlertsPanel.Initialize(
            _overlayServer,
            _publicUrls,
            SetActivityStatus,
            _cloudLibraryClient,
            _cloudMediaCache,
            () => ActiveAccountLimits);
        // These delegates call IsLayerBlocked each time they run, so a change in account access
        // takes effect without re-initializing the panels.
        TtsPanel.RequireFullAccess = () => EnsureFullAccess(IsLayerBlocked(TtsFeatureKey), "La voz (TTS)");
        ChallengeAlertsPanel.RequireFullAccess = () => EnsureFullAccess(IsLayerBlocked(ChallengesFeatureKey), "Los retos por regalo");

        // Each lock predicate is passed as a lambda and read when the guard checks it; the games
        // list and the detail view share GamesLocked, and each gets its own list of control names.
        GuardPaidArea(GroupsView, () => GamesLocked, "Usar los juegos",
            new[] { "NewGroupButton", "ViewAssignmentsButton", "ImportFromEmptyButton" });
        GuardPaidArea(DetailView, () => GamesLocked, "Usar los juegos", new[] { "BackToGroupsButton" });
        GuardPaidArea(VictoryLayersPanel, () => IsLayerBlocked("victory-defeat"),
            "La capa «Victorias / Derrotas»", Array.Empty<string>());
        GuardPaidArea(CongratulationsLayersPanel, () => IsLayerBlocked("congratulations"),
            "La capa «Felicitaciones»", Array.Empty<string>());
        GuardPaidArea(FreeMediaLayersPanel, () => IsLayerBlocked("free-media"),
            "La capa «Videos / Imágenes»", Array.Empty<string>());
        GuardPaidArea(TtsPanel, () => IsLayerBlocked(TtsFeatureKey), "La voz (TTS)", Array.Empty<string>());
        GuardPaidArea(ChallengeAlertsPanel, () => IsLayerBlocked(ChallengesFeatureKey),
            "Los retos por regalo", Array.Empty<string>());

        // The "presentation" feature is blocked only when both free-media and congratulations are
        // blocked. For example, free-media blocked with congratulations open yields false. Any
        // other feature key goes straight to IsLayerBlocked.
        _overlayServer.ConfigureAccess(feature => feature switch
        {
            "games" => GamesLocked,
            "presentation" => IsLayerBlocked("free-media") && IsLayerBlocked("congratulations"),
            _ => IsLayerBlocked(feature),
        });

        // Overlay audio is cut only when the coordination mode is Interrupt; other modes let
        // overlay audio play on under speech.
        _tts.SpeechStarted += (_, _) =>
        {
            if (_tts.Settings.AudioCoordination == TtsAudioCoordination.Interrupt)
                _overlayServer.InterruptOverlayAudio();
        };
        NewVictoryPreviewGrid.SizeChanged += (_, _) => UpdateVictoryPreviewLayout();

        // Each list box is bound to the collection instance that exists now; assigning a new
        // collection to _activeAssignments later does not rebind AssignmentsListBox.
        GroupsListBox.ItemsSource = _groups;
        AssignmentsListBox.ItemsSource = _activeAssignments;
        TikTokHandleTextBox.ItemsSource = _recentTikTokHandles;

        // Saved state is loaded first. Each settings object is then stored in its field before its
        // controls are filled, and the refresh calls run afterwards so they use the loaded values.
        LoadState();
        _leaderboardSettings = _leaderboardSettingsService.Load();
        ApplyLeaderboardSettingsToControls();
        _lastActivitySettings = _lastActivitySettingsService.Load();
        ApplyLastActivitySettingsToControls();
        _congratulationsSettings = _congratulationsSettingsService.Load();
        ApplyCongratulationsSettingsToControls();
        _freeMediaSettings = _freeMediaSettingsService.Load();
        ApplyFreeMediaSettingsToControls();
        RefreshLeaderboards();
        RefreshLastActivities();
        ApplyVictoryAppearanceToControls();
        RefreshVictoryDefeat();
        RefreshWinGoal();
        ShowSection("groups");

        // Both bridges share the same state, profile and event handlers. For diagnostics, the
        // sender is cast with "as", so a sender that is not a bridge arrives as null.
        foreach (var bridge in new ILiveEventBridge[] { _tikTokBridge, _kickBridge })
        {
            bridge.StateChanged += LiveBridge_StateChanged;
            bridge.ProfileChanged += LiveBridge_ProfileChanged;
            bridge.EventReceived += LiveBridge_EventReceived;
            bridge.DiagnosticReceived += (origin, message) =>
            {
                Dispatcher.InvokeAsync(() => ReportBridgeDiagnostic(origin as ILiveEventBridge, message));
            };
        }

        _overlayServer.DiagnosticReceived += (_, message) =>
        {
            Dispatcher.InvokeAsync(() => SetActivityStatus(message));
        };

        // Roblox data is loaded from the active account folder before the bridge is handed to the
        // overlay server and the connector factory.
        _roblox.Load(RobloxBridge.ActiveAccountFolder());
        _roblox.Diagnostic += (_, message) => _activityLogService.Append(message);
        _roblox.RaceFinished += (_, result) => _activityLogService.Append(RaceResultLine(result));
        _overlayServer.ConfigureRoblox(_roblox);
        // Static hooks used by other classes are set here, so they point at this window's Roblox
        // bridge, avatar service and music library.
        GameConnectorClientFactory.Roblox = _roblox;
        CamionLiveGameClient.AvatarJpeg = new AvatarJpegService().GetAsync;
        CatalogService.RobloxEventSongs = () => _robloxMusic.Current.Events;
        // Changed is subscribed before Load, so a Changed event raised while loading is already
        // handled by RobloxMusic_Changed.
        _robloxMusic.Changed += RobloxMusic_Changed;
        _robloxMusic.Load(RobloxBridge.ActiveAccountFolder());

        // Started without awaiting, so the constructor finishes while the server comes up.
        _ = _overlayServer.StartAsync();
        RefreshPublicLinks();

        Closing += (_, _) =>
        {
            // State is saved on close unless _skipSaveOnClose is set.
            if (!_skipSaveOnClose)
                SaveState(false);
        };
        // Teardown order: public URL recovery and test deliveries are stopped first so no new
        // sends start, then the connector processes, cloud clients, tunnel and public URLs, then
        // the bridges, TTS, the overlay server they publish through, and Roblox last.
        Closed += async (_, _) =>
        {
            StopPublicUrlRecovery();
            // Completing the writer stops further test deliveries from being queued; the token
            // source is then cancelled and disposed.
            _testDeliveryQueue?.Writer.TryComplete();
            _testDeliveryCancellation?.Cancel();
            _testDeliveryCancellation?.Dispose();
            _marioKartConnectorProcess.Dispose();
            _bbr2ConnectorProcess.Dispose();
            _crashConnectorProcess.Dispose();
            _strikersConnectorProcess.Dispose();
            _pcsxReduxLauncher.Dispose();
            _accountAccess?.Dispose();
            _cloudLibraryClient?.Dispose();
            // The tunnel exists only if EnsureManagedTunnelAsync created it earlier.
            if (_managedTunnel is not null)
                await _managedTunnel.DisposeAsync();
            await _publicUrls.DisposeAsync();
            _kickLinkClient?.Dispose();
            await _tikTokBridge.DisposeAsync();
            await _kickBridge.DisposeAsync();
            await _tts.DisposeAsync();
            await _overlayServer.DisposeAsync();
            _roblox.Dispose();
        };
    }

    /// <summary>
    /// Loads the cloud settings once and builds the authentication, device identity, account,
    /// library and Kick link clients. The clients receive lambdas, so each request fetches a
    /// currently valid token and device id. Any exception disables the sign-in button and shows its
    /// message as an error, which can leave later fields unassigned; callers check them for null.
    /// </summary>
    private void InitializeCloudAuthentication()
    {
        try
        {
            var settings = CloudIntegrationSettings.Load();
            _cloudAuthentication = new CloudAuthenticationService(settings);
            _deviceIdentity = new DeviceIdentityService();
            _accountAccess = new AccountAccessClient(settings.ApiBaseUrl, _cloudAuthentication, _deviceIdentity);
            _publicUrls.Configure(settings.ApiBaseUrl);
            _cloudLibraryClient = new SelvaLixLibraryClient(
                settings.ApiBaseUrl,
                cancellationToken => _cloudAuthentication.GetValidAccessTokenAsync(cancellationToken),
                () => _deviceIdentity.DeviceId);
            _kickLinkClient = new KickLinkClient(
                settings.ApiBaseUrl,
                cancellationToken => _cloudAuthentication.GetValidAccessTokenAsync(cancellationToken),
                () => _deviceIdentity.DeviceId);
            MediaLibraryPanel.Initialize(_cloudAuthentication, _cloudLibraryClient, _robloxMusic, _roblox);
            AuthenticationGateButton.IsEnabled = true;
            // The gate text depends on whether a persisted session exists.
            SetAuthenticationGateState(
                _cloudAuthentication.HasPersistedSession
                    ? "Restaurando la sesión protegida de esta computadora…"
                    : "Autenticación lista. Inicia sesión con tu cuenta.",
                false);
        }
        catch (Exception ex)
        {
            AuthenticationGateButton.IsEnabled = false;
            SetAuthenticationGateState(ex.Message, true);
        }
    }

    /// <summary>
    /// Returns at once while a sign-in is in progress or when cloud setup failed, so a double click
    /// cannot start a second login. The steps run in order: login, then bind this PC, then complete
    /// the session. The busy flag is cleared in finally on every path.
    /// </summary>
    private async void AuthenticationGateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_cloudAuthentication is null || _accountAccess is null || _cloudAuthenticationBusy)
            return;

        SetCloudAuthenticationBusy(true);
        SetAuthenticationGateState("Abriendo el inicio de sesión seguro…", false);
        try
        {
            try
            {
                await _cloudAuthentication.LoginAsync(default);
                await _accountAccess.BindAsync(default);
                await CompleteAuthenticationAsync(true, false);
            }
            catch (DriveAccountException ex) when (ex.Code is "device_already_bound" or "device_release_pending")
            {
                await ClearRejectedCloudLoginAsync();
                var message = ex.Code == "device_release_pending"
                    ? ex.Message + "\n\nLa sesión local y la sesión Auth0 de esta PC fueron cerradas. Intenta nuevamente cuando termine el periodo indicado."
                    : "Esta cuenta continúa vinculada a la otra computadora. En ese equipo abre SelvaLix y pulsa Cerrar sesión; cerrar solamente la ventana con la X no libera la PC.\n\nLa sesión local y la sesión Auth0 de esta computadora fueron cerradas para detener el reingreso automático.";
                SetAuthenticationGateState(message, true);
                MessageBox.Show(this, message, "Cuenta vinculada a otra PC", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (DriveAccountException ex) when (ex.Code == "account_suspended")
            {
                _accountAccess.ClearLocalAccess();
                _cloudAuthentication.ClearLocalSession();
                SetAuthenticationGateState(ex.Message, true);
                MessageBox.Show(this, ex.Message, "Cuenta suspendida", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                SetAuthenticationGateState(ex.Message, true);
                MessageBox.Show(this, ex.Message, "No se pudo iniciar sesión en Drive", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            SetCloudAuthenticationBusy(false);
        }
    }

    /// <summary>
    /// Clears local access first, then tries a full logout. If the logout throws, it falls back to
    /// clearing only the local session, so the local login is cleared even when the network fails.
    /// </summary>
    private async Task ClearRejectedCloudLoginAsync()
    {
        _accountAccess?.ClearLocalAccess();
        if (_cloudAuthentication is null)
            return;
        try
        {
            await _cloudAuthentication.LogoutAsync(default);
        }
        catch
        {
            _cloudAuthentication.ClearLocalSession();
        }
    }

    /// <summary>
    /// Creates the tunnel service the first time and reuses it on later calls. A non-null hostname
    /// is handed to the public URL service. Only the three caught exception types are absorbed, and
    /// report=false keeps them out of the status bar; any other exception reaches the caller.
    /// </summary>
    private async Task EnsureManagedTunnelAsync(bool report = true)
    {
        if (_cloudAuthentication is null || _deviceIdentity is null)
            return;
        try
        {
            if (_managedTunnel is null)
            {
                var settings = CloudIntegrationSettings.Load();
                _managedTunnel = new ManagedTunnelService(
                    settings.ApiBaseUrl,
                    cancellationToken => _cloudAuthentication.GetValidAccessTokenAsync(cancellationToken),
                    () => _deviceIdentity.DeviceId);
                _managedTunnel.DiagnosticReceived += (_, message) =>
                {
                    Dispatcher.InvokeAsync(() => SetActivityStatus(message));
                };
            }

            await _managedTunnel.EnsureAsync(default);
            var hostname = _managedTunnel.Hostname;
            if (hostname is not null)
                _publicUrls.AdoptAutomaticHostname(hostname);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            if (report)
                SetActivityStatus("No se pudo preparar la dirección permanente: " + ex.Message);
        }
    }

    /// <summary>
    /// Icons are ensured and the "roblox_parque" catalog cache is cleared before the bridge
    /// receives the new snapshot, so the next catalog read uses the updated songs.
    /// </summary>
    private void RobloxMusic_Changed(object? sender, EventArgs e)
    {
        var snapshot = _robloxMusic.Current;
        RobloxSongIconRenderer.EnsureIcons(snapshot.Events, CatalogService.HasBundledRobloxParkIcon);
        CatalogService.ClearGameCache("roblox_parque");
        _roblox.UpdateMusic(snapshot);
    }

    /// <summary>
    /// Does nothing without a library client. The three listed network-type failures are logged
    /// rather than thrown, and the log text tells the user the saved copy is used.
    /// </summary>
    private async Task RefreshRobloxMusicAsync()
    {
        if (_cloudLibraryClient is null)
            return;
        try
        {
            await _robloxMusic.RefreshAsync(_cloudLibraryClient, default);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            _activityLogService.Append("Músicas de Roblox: no se pudo leer la Biblioteca (" + ex.Message + "). Se usa la copia guardada.");
        }
    }

    /// <summary>
    /// Needs both an authentication service and current account access, otherwise it returns. When
    /// offline, the network steps are skipped and only the UI is updated. When online, the app-open
    /// notice is sent at most once per window and not awaited; the tunnel, the Kick link (Kick
    /// platform only), Roblox music, the library panel and the cloud media restore are then awaited
    /// in that order.
    /// </summary>
    private async Task CompleteAuthenticationAsync(bool online, bool restored)
    {
        var access = _cloudAuthentication is null ? null : _accountAccess?.Current;
        if (access is null)
            return;

        LoadAccountProfile(access.AccountCode);
        if (online)
        {
            if (!_appOpenNotified)
            {
                _appOpenNotified = true;
                var version = typeof(MainWindow).Assembly.GetName().Version;
                _ = _accountAccess?.NotifyAppOpenedAsync(
                    version is null ? null : $"{version.Major}.{version.Minor}.{version.Build}",
                    restored,
                    default);
            }
            _publicUrls.Start();
            await EnsureManagedTunnelAsync(true);
            if (ActiveLivePlatform.Current == LivePlatform.Kick)
                await RefreshKickLinkAsync();
            await RefreshRobloxMusicAsync();
            MediaLibraryPanel.OnAuthenticationChanged();
            await RestoreCloudMediaReferencesAsync();
        }

        // Administrator takes precedence over full access; any other account is labelled limited.
        var accessLabel = access.IsAdministrator ? "Administrador" : access.HasFullAccess ? "Acceso total" : "Acceso limitado";
        // SecondaryName is used when it is non-blank, otherwise DisplayName; the null-forgiving
        // operator relies on the check at the top of the method.
        var name = string.IsNullOrWhiteSpace(_cloudAuthentication!.SecondaryName)
            ? _cloudAuthentication.DisplayName
            : _cloudAuthentication.SecondaryName;
        CloudAccountNameText.Text = online
            ? $"{name} · {accessLabel} · {access.AccountCode}"
            : $"{name} · {accessLabel} · {access.AccountCode} · Sin conexión";
        CloudAccountButton.Visibility = Visibility.Visible;
        AdminAccountsButton.Visibility = access.IsAdministrator ? Visibility.Visible : Visibility.Collapsed;
        ApplyPlatformToTopBar();
        CloudAccountButton.ToolTip = $"Cuenta {access.AccountCode} · {accessLabel}. Cerrar sesión libera esta PC para poder usar otra.";
        AuthenticationGate.Visibility = Visibility.Collapsed;
        ApplyAccountLimitsToInterface();
        GeneralAlertsPanel.ApplyAccountLimits();

        // The offline status shows the access RefreshAfter time in local time, using the general
        // short "g" format.
        var status = online
            ? (restored ? "Sesión restaurada" : "Sesión iniciada") + " · " + accessLabel + " · PC vinculada"
            : $"Sesión restaurada sin conexión · edición disponible hasta {access.Validation.RefreshAfter.LocalDateTime:g}";
        SetActivityStatus(status);
        // Called after every completion; it returns immediately when the public address is already
        // ready.
        StartPublicUrlRecovery();
    }

    /// <summary>
    /// Does nothing if the address is ready or recovery is already running, so repeated calls never
    /// stack timers or network handlers. Otherwise it retries every 30 seconds and also retries
    /// when a network address changes.
    /// </summary>
    private void StartPublicUrlRecovery()
    {
        if (_publicUrls.IsReady || _publicUrlRecoveryTimer is not null)
            return;

        _publicUrlRecoverySeconds = 30;
        _publicUrlRecoveryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(_publicUrlRecoverySeconds) };
        _publicUrlRecoveryTimer.Tick += async (_, _) => await RecoverPublicUrlAsync();
        _publicUrlRecoveryTimer.Start();
        NetworkChange.NetworkAddressChanged += PublicUrlNetworkChanged;
        SetActivityStatus("La dirección permanente no quedó lista; se seguirá intentando sin cerrar la aplicación.");
    }

    /// <summary>
    /// A null timer marks recovery as stopped; StartPublicUrlRecovery and the network handler both
    /// test for it. The unsubscribe happens before the timer is cleared.
    /// </summary>
    private void StopPublicUrlRecovery()
    {
        if (_publicUrlRecoveryTimer is null)
            return;

        NetworkChange.NetworkAddressChanged -= PublicUrlNetworkChanged;
        _publicUrlRecoveryTimer.Stop();
        _publicUrlRecoveryTimer = null;
    }

    /// <summary>
    /// NetworkAddressChanged is not raised on the UI thread, so the work is posted to the
    /// dispatcher. The timer is checked again there, because recovery may have stopped in the
    /// meantime. The interval goes back to 30 seconds, and the retry waits 3 seconds after the
    /// change before it runs.
    /// </summary>
    private void PublicUrlNetworkChanged(object? sender, EventArgs e)
    {
        Dispatcher.InvokeAsync(async () =>
        {
            if (_publicUrlRecoveryTimer is null)
                return;

            _publicUrlRecoverySeconds = 30;
            _publicUrlRecoveryTimer.Interval = TimeSpan.FromSeconds(_publicUrlRecoverySeconds);
            await Task.Delay(TimeSpan.FromSeconds(3));
            await RecoverPublicUrlAsync();
        });
    }
}
