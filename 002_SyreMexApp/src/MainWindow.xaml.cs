/*
 * Holds the main window's shared state for live-platform bridges, text-to-speech, timers, cloud
 * account and tunnel clients, and game and test delivery queues. Most fields are nullable and
 * start empty until other code assigns them. The class-level constants fix queue thresholds,
 * feature keys, file names and the concurrency figure for deliveries. Two computed properties read
 * ActiveLivePlatform.Current on every access to choose the bridge and display name for the current
 * platform.
 */
using SyreMex.App.Services;
using SyreMex.App.Services.Cloud;
using SyreMex.Core.Live;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using System.IO.Compression;
using System.Media;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading.Channels;

namespace SyreMex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The warning level of 100 sits below the critical level of 500.
    /// </summary>
    private const int BBR2QueueWarningThreshold = 100;
    private const int BBR2QueueCriticalThreshold = 500;
    private readonly KickEventBridge _kickBridge;
    private readonly TtsPlaybackService _tts;
    private DispatcherTimer? _liveRankingTimer;
    private bool _skipSaveOnClose;
    private const int BlinkCycles = 4;
    private DispatcherTimer? _liveStateCalmTimer;
    private bool _activityStatusProblem;
    private DispatcherTimer? _publicUrlRecoveryTimer;
    private bool _publicUrlRecovering;
    private CloudAuthenticationService? _cloudAuthentication;
    private SelvaLixLibraryClient? _cloudLibraryClient;
    private DeviceIdentityService? _deviceIdentity;
    private KickLinkClient? _kickLinkClient;
    private KickLinkStatus? _kickLink;
    private const string PrivacyNoticeUrl = "https://selvalix.com/privacidad";
    private AccountAccessClient? _accountAccess;
    private bool _appOpenNotified;
    private ManagedTunnelService? _managedTunnel;
    private bool _cloudAuthenticationBusy;
    private const string StarterConfigurationFileName = "configuracion-inicial.dlgconfig";
    private SyreMex.App.ViewModels.GroupListItem? _activeGroup;
    private bool _gameSessionActive;
    /// <summary>
    /// The game-session token source and delivery channel are nullable, so any code using them must
    /// handle the case where they have not been assigned yet.
    /// </summary>
    private CancellationTokenSource? _gameSessionCancellation;
    private Channel<QueuedGameDelivery>? _gameDeliveryQueue;
    private int _queuedGameDeliveries;
    private const int PvZDeliveriesInFlight = 8;
    private int _pvzConnectorWaiting;
    private string? _activeGameSessionKey;
    private Channel<QueuedGameDelivery>? _testDeliveryQueue;
    private CancellationTokenSource? _testDeliveryCancellation;
    private const string TtsFeatureKey = "tts";
    private const string ChallengesFeatureKey = "challenges";
    private const string PaypalEmail = "donations@payments.example";
    private int _robloxTestViewers;
    private SyreMex.App.Services.CloudMediaReference? _freeMedia1Reference;
    private SyreMex.App.Services.CloudMediaReference? _freeMedia2Reference;
    private SyreMex.App.Services.CloudMediaReference? _freeMedia3Reference;
    private SyreMex.App.Services.CloudMediaReference? _freeMedia4Reference;
    private string? _leaderboardRoomId;
    private string? _loadedAccountCode;

    /// <summary>
    /// Only Kick selects the Kick bridge. Any other value of ActiveLivePlatform.Current, TikTok
    /// included, returns _tikTokBridge, so a platform added to the enum later would also route
    /// there.
    /// </summary>
    private ILiveEventBridge ActiveBridge => ActiveLivePlatform.Current == LivePlatform.Kick ? _kickBridge : _tikTokBridge;
    /// <summary>
    /// Uses the same test as ActiveBridge, so the name shown always matches the bridge in use.
    /// </summary>
    private string PlatformName => ActiveLivePlatform.Current == LivePlatform.Kick ? "Kick" : "TikTok";

}
