/*
 * Manages a user-editable list of challenge alerts that is loaded from settings and saved after
 * each change made through dialogs and list buttons. Incoming live events go to a long-lived
 * router, and each challenge it matches becomes a request on a queue service; the queue's snapshot
 * text is shown in the view. Initialize must run before events or tests can queue anything,
 * because until then the queue is null and those paths return early. One title color applies to
 * every challenge and is saved and sent along with them.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using SyreMex.App.ViewModels;
using SyreMex.App.Services;
using SyreMex.Core.Live;
using Microsoft.Web.WebView2.Core;

namespace SyreMex.App;

public partial class ChallengeAlertsView : UserControl
{
    /// <summary>
    /// Created in Initialize; every queue path checks it for null first.
    /// </summary>
    private ChallengeQueueService? _queue;
    private PermanentPublicUrlService? _publicUrls;
    private Action<string>? _status;
    private SelvaLixLibraryClient? _cloudLibrary;
    private CloudMediaCacheService? _cloudMediaCache;
    private Func<AccountLimitsSnapshot?>? _accountLimits;

    /// <summary>
    /// Access gate; when unset every action is allowed; only the test, overlay and copy-URL buttons
    /// consult it.
    /// </summary>
    public Func<bool>? RequireFullAccess { get; set; }

    private bool CanUse() => RequireFullAccess is null || RequireFullAccess();

    /// <summary>
    /// Bound to the list box; its order is the saved order and the order handed to the router for
    /// matching.
    /// </summary>
    private readonly ObservableCollection<AssignmentListItem> _challenges = [];
    private readonly ChallengeAlertSettingsService _settings = new();
    /// <summary>
    /// Kept for the control's lifetime so whatever it tracks between events survives; ResetSession
    /// and Forget are the calls here that clear it.
    /// </summary>
    private readonly LiveEventRouter _router = new();
    /// <summary>
    /// One color for all challenges, copied into every request and saved with the list.
    /// </summary>
    private string _titleColor = "#FFFFFF";

    public ChallengeAlertsView()
    {
        InitializeComponent();
        // Lets the XAML bindings resolve against this control.
        DataContext = this;
        ChallengesListBox.ItemsSource = _challenges;
    }

    public void Initialize(
        OverlayWebServer server, PermanentPublicUrlService publicUrls, Action<string> status,
        SelvaLixLibraryClient? cloudLibrary = null, CloudMediaCacheService? cloudMediaCache = null,
        Func<AccountLimitsSnapshot?>? accountLimits = null)
    {
        _publicUrls = publicUrls;
        _status = status;
        _cloudLibrary = cloudLibrary;
        _cloudMediaCache = cloudMediaCache;
        _accountLimits = accountLimits;
        _queue = new ChallengeQueueService(server);
        // Subscribing and then applying the current snapshot shows correct status text even if no
        // change event ever fires.
        _queue.SnapshotChanged += Queue_SnapshotChanged;
        ApplyQueueSnapshot(_queue.Snapshot());
        ReloadForActiveAccount();
    }

    /// <summary>
    /// Replaces the list with the stored one; the duration sync is fire-and-forget, so this returns
    /// before sounds are measured and any resulting save happens later.
    /// </summary>
    public void ReloadForActiveAccount()
    {
        _challenges.Clear();
        var stored = _settings.Load();
        _titleColor = stored.TitleColor;
        foreach (var challenge in stored.Challenges) _challenges.Add(challenge);
        RefreshTitleColor();
        RefreshView();
        RefreshPublicUrl();
        _ = SyncDurationsWithAudioAsync();
    }

    /// <summary>
    /// Walks a ToArray copy so edits to the list during the awaits cannot break enumeration; saves
    /// once, and only if some duration changed.
    /// </summary>
    private async Task SyncDurationsWithAudioAsync()
    {
        var changed = false;
        foreach (var challenge in _challenges.ToArray())
            if (await ApplyAudioDurationAsync(challenge)) changed = true;
        if (changed) Save();
    }

    /// <summary>
    /// Sets the alert duration to the sound's length rounded up to whole milliseconds, e.g. 2500.3
    /// ms becomes 2501. Returns false, leaving the item untouched, when there is no sound path, the
    /// measurement is null, the result is not positive, or it already matches.
    /// </summary>
    private static async Task<bool> ApplyAudioDurationAsync(AssignmentListItem challenge)
    {
        if (string.IsNullOrWhiteSpace(challenge.SoundFilePath)) return false;
        var duration = await AudioDurationService.MeasureAsync(challenge.SoundFilePath);
        if (duration is not { } value) return false;
        var milliseconds = (int)Math.Ceiling(value.TotalMilliseconds);
        if (milliseconds <= 0 || milliseconds == challenge.AlertDurationMs) return false;
        challenge.AlertDurationMs = milliseconds;
        return true;
    }

    public void RefreshPublicUrl()
    {
        if (_publicUrls is not null)
            SetPublicSourceStatus(new PublicSourceState(_publicUrls.IsReady, _publicUrls.Status));
    }

    /// <summary>
    /// Green when the public source is ready, grey otherwise; the copy-URL button is enabled only
    /// when ready.
    /// </summary>
    public void SetPublicSourceStatus(PublicSourceState state)
    {
        if (PublicSourceStatusText is null) return;
        PublicSourceStatusText.Text = state.Message;
        PublicSourceStatusIndicator.Fill = new System.Windows.Media.SolidColorBrush(state.IsReady
            ? System.Windows.Media.Color.FromRgb(52, 199, 89)
            : System.Windows.Media.Color.FromRgb(138, 147, 163));
        ChallengeUrlButton.IsEnabled = state.IsReady;
    }

    public void ResetSession()
    {
        _router.ResetSession();
        _queue?.Reset();
    }

    /// <summary>
    /// Saves only when at least one item was restored, so a restore that finds nothing writes no
    /// settings.
    /// </summary>
    public async Task<CloudMediaRestoreResult> RestoreCloudMediaAsync(
        CloudMediaRestoreService restoreService, CancellationToken cancellationToken = default)
    {
        var result = await restoreService.RestoreAsync(_challenges, cancellationToken);
        if (result.RestoredCount > 0) Save();
        return result;
    }

    /// <summary>
    /// Does nothing before Initialize or with an empty list; each matched challenge gets its own
    /// request, so one event can queue several alerts.
    /// </summary>
    public void ProcessLiveEvent(NormalizedLiveEvent liveEvent)
    {
        if (_queue is null || _challenges.Count == 0) return;
        foreach (var matchedChallenge in _router.Match(liveEvent, _challenges))
            Enqueue(matchedChallenge, liveEvent);
    }

    /// <summary>
    /// The queue may raise this off the UI thread; InvokeAsync posts the update without waiting for
    /// it.
    /// </summary>
    private void Queue_SnapshotChanged(object? sender, ChallengeQueueSnapshot snapshot)
    {
        if (Dispatcher.CheckAccess())
            ApplyQueueSnapshot(snapshot);
        else
            _ = Dispatcher.InvokeAsync(() => ApplyQueueSnapshot(snapshot));
    }

    private void ApplyQueueSnapshot(ChallengeQueueSnapshot snapshot) =>
        QueueStatusText.Text = snapshot.StatusText;

    /// <summary>
    /// Builds one queue request from a challenge and an event. A blank display name becomes
    /// "Espectador"; the avatar is the event's own, else a bundled test avatar only for events
    /// whose session id is "challenge-test", else null. Media is picked at random per request, and
    /// the gift catalog is loaded on every call.
    /// </summary>
    private void Enqueue(AssignmentListItem challenge, NormalizedLiveEvent liveEvent)
    {
        if (_queue is null) return;
        var message = string.IsNullOrWhiteSpace(liveEvent.DisplayName)
            ? "Espectador"
            : liveEvent.DisplayName;
        var resolvedEvent = LiveAlertEventPresentation.Resolve(
            challenge.EventType, challenge.EventName, challenge.EventImageUrl,
            challenge.MinimumCoins, challenge.MaximumCoins, liveEvent, new CatalogService().LoadGifts());
        var media = challenge.PickRandomAlertMedia();
        var request = new ChallengeRequest(
            Guid.NewGuid(), challenge.Id, challenge.ChallengeTitle,
            message, liveEvent.AvatarUri?.ToString()
                ?? (liveEvent.ActorSessionId == "challenge-test" ? "/assets/test-avatar.svg" : null),
            resolvedEvent.ImagePath, challenge.AlertDurationMs,
            media?.Path, challenge.SoundEnabled, challenge.SoundFilePath,
            challenge.SoundVolume, challenge.SoundDelayMs,
            challenge.AlertPosition, challenge.AlertSize,
            challenge.AlertEnterAnimation, challenge.AlertExitAnimation, _titleColor);
        // The status line reports either the queued title or that the queue is full.
        _status?.Invoke(_queue.Enqueue(request)
            ? $"Reto en cola: {challenge.ChallengeTitleSummary}"
            : "La cola de retos está llena; se descartó el último regalo.");
    }

    private void RefreshView()
    {
        var hasChallenges = _challenges.Count > 0;
        EmptyChallengesPanel.Visibility = hasChallenges ? Visibility.Collapsed : Visibility.Visible;
        ChallengesTable.Visibility = hasChallenges ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Failures are shown in a message box instead of thrown, so callers carry on with the
    /// in-memory list.
    /// </summary>
    private void Save()
    {
        try { _settings.Save(_challenges, _titleColor); }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), ex.Message, "No se pudieron guardar los retos", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Gift ids already taken by other challenges; the excluded item is skipped so a challenge
    /// being edited does not count its own gift.
    /// </summary>
    private IEnumerable<string> UsedGiftIds(AssignmentListItem? excluded = null) =>
        _challenges.Where(item => !ReferenceEquals(item, excluded) && item.EventType == "Gift")
            .Select(item => item.EventId);

    /// <summary>
    /// Defaults are set before the editor opens; the challenge is added and saved only if both the
    /// selection dialog and the editor are confirmed.
    /// </summary>
    private void NewChallengeButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new EventSelectionWindow(UsedGiftIds(), true, null)
        { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true || dialog.CreatedAssignment is not { } challenge) return;
        challenge.AlertEnabled = true;
        challenge.AlertShowAvatar = true;
        challenge.AlertDurationMs = 30_000;
        if (!TryOpenEditor(challenge)) return;
        _challenges.Add(challenge);
        Save();
        RefreshView();
    }

    private void EditEventButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AssignmentListItem challenge }) return;
        var dialog = new EventSelectionWindow(UsedGiftIds(challenge), true, challenge)
        { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true || dialog.CreatedAssignment is null) return;
        // Copies the chosen event onto the existing item, so its identity and place in the list
        // stay the same.
        challenge.ApplyEventFrom(dialog.CreatedAssignment);
        Save();
    }

    private void EditChallengeButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AssignmentListItem challenge }) return;
        if (TryOpenEditor(challenge)) Save();
    }

    /// <summary>
    /// Returns false without opening anything when the cloud services are missing. TestRequested
    /// lets the editor preview through the real queue.
    /// </summary>
    private bool TryOpenEditor(AssignmentListItem item)
    {
        if (!TryGetCloudMediaServices(out var library, out var cache)) return false;
        var dialog = new AlertConfigurationWindow(
            item, library, cache,
            _ => _publicUrls?.PublicChallengeUrl(), false,
            _accountLimits?.Invoke()?.MediaPerAlert, null, true)
        { Owner = Window.GetWindow(this) };
        dialog.TestRequested += (_, sample) => Enqueue(sample, TestEvent(sample));
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Async void event handler; after the sound dialog is confirmed the duration is re-measured
    /// and the list is always saved.
    /// </summary>
    private async void EditAudioButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AssignmentListItem item }) return;
        if (!TryGetCloudMediaServices(out var library, out var cache)) return;
        var dialog = new SoundConfigurationWindow(item, library, cache, false, true)
        { Owner = Window.GetWindow(this) };
        dialog.TestRequested += (_, sample) => Enqueue(sample, TestEvent(sample));
        if (dialog.ShowDialog() != true) return;
        await ApplyAudioDurationAsync(item);
        Save();
    }

    /// <summary>
    /// The out values are null only on the false path, where a warning has already been shown.
    /// </summary>
    private bool TryGetCloudMediaServices(out SelvaLixLibraryClient library, out CloudMediaCacheService cache)
    {
        if (_cloudLibrary is not null && _cloudMediaCache is not null)
        {
            library = _cloudLibrary;
            cache = _cloudMediaCache;
            return true;
        }
        library = null!;
        cache = null!;
        MessageBox.Show(Window.GetWindow(this), "La Biblioteca en la nube no está disponible.", "Biblioteca", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private void TestChallengeButton_Click(object sender, RoutedEventArgs e)
    {
        // Runs only when the access gate allows it.
        if (sender is Button { Tag: AssignmentListItem challenge } && CanUse())
            Enqueue(challenge, TestEvent(challenge));
    }

    private void SelectTitleColorButton_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (owner is not null && WindowsColorPickerService.TryChooseColor(owner, ParseColor(_titleColor), out var color))
        {
            // Stored as uppercase #RRGGBB with alpha dropped, e.g. R=255, G=128, B=0 gives
            // "#FF8000".
            _titleColor = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            RefreshTitleColor();
            Save();
        }
    }

    private void RefreshTitleColor()
    {
        var color = ParseColor(_titleColor);
        TitleColorSwatch.Background = new System.Windows.Media.SolidColorBrush(color);
        TitleColorText.Text = _titleColor;
    }

    /// <summary>
    /// Strings the converter rejects with a FormatException fall back to white.
    /// </summary>
    private static System.Windows.Media.Color ParseColor(string value)
    {
        try { return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value); }
        catch (FormatException) { return System.Windows.Media.Colors.White; }
    }

    private void ChallengeActiveCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // A disabled challenge must be allowed to trigger later if it is re-enabled.
        if (sender is CheckBox { Tag: AssignmentListItem item }) _router.Forget(item.Id);
        // Saves whether or not the sender carried an item.
        Save();
    }

    private void MoveChallengeUpButton_Click(object sender, RoutedEventArgs e) => MoveChallenge(sender, -1);
    private void MoveChallengeDownButton_Click(object sender, RoutedEventArgs e) => MoveChallenge(sender, 1);

    /// <summary>
    /// Shifts an item by offset and keeps it selected. E.g. the top item moved up gives targetIndex
    /// -1 and returns with no change; an item not in the list gives index -1 and also returns.
    /// </summary>
    private void MoveChallenge(object sender, int offset)
    {
        if (sender is not Button { Tag: AssignmentListItem item }) return;
        var index = _challenges.IndexOf(item);
        var targetIndex = index + offset;
        if (index < 0 || targetIndex < 0 || targetIndex >= _challenges.Count) return;
        _challenges.Move(index, targetIndex);
        Save();
        ChallengesListBox.SelectedIndex = targetIndex;
    }

    private void CopyChallengeButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AssignmentListItem item }) return;
        var index = _challenges.IndexOf(item);
        // The clone goes directly below the original and becomes the selection.
        _challenges.Insert(index + 1, item.Clone());
        Save();
        RefreshView();
        ChallengesListBox.SelectedIndex = index + 1;
    }

    private void DeleteChallengeButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AssignmentListItem challenge }) return;
        // Removal happens only on an explicit Yes.
        if (MessageBox.Show(Window.GetWindow(this), $"¿Eliminar el reto '{challenge.ChallengeTitleSummary}'?", "Eliminar reto", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _challenges.Remove(challenge);
        Save();
        RefreshView();
    }

    private void OverlayButton_Click(object sender, RoutedEventArgs e)
    {
        // Needs the URL service, the access gate and at least one challenge; errors opening the
        // overlay are shown rather than thrown.
        if (_publicUrls is null || !CanUse()) return;
        if (_challenges.Count == 0)
        {
            MessageBox.Show(Window.GetWindow(this), "Crea primero un reto.", "Sin retos", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            new OverlayWindow(_challenges, _publicUrls) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), ex.Message, "No se pudo abrir el overlay", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Both are no-ops before Initialize.
    /// </summary>
    private void SkipChallengeButton_Click(object sender, RoutedEventArgs e) => _queue?.SkipCurrent();
    private void ClearQueueButton_Click(object sender, RoutedEventArgs e) => _queue?.Clear();

    private void CopyChallengeUrlButton_Click(object sender, RoutedEventArgs e)
    {
        if (_publicUrls is null || !CanUse()) return;
        Clipboard.SetText(_publicUrls.PublicChallengeUrl());
        _status?.Invoke("URL de Retos copiada");
        SyreMex.App.Services.SaveFeedback.Show(this, "Enlace copiado");
    }

    /// <summary>
    /// Builds a fake gift event that goes straight to Enqueue, bypassing the router. It uses the
    /// challenge's own gift id and a coin value of at least 1, e.g. MinimumCoins 0 becomes 1; the
    /// "challenge-test" session id is what Enqueue checks to choose the test avatar.
    /// </summary>
    private static NormalizedLiveEvent TestEvent(AssignmentListItem challenge) => new(
        Guid.NewGuid(),
        LiveEventType.Gift,
        challenge.EventId,
        1,
        Math.Max(1, challenge.MinimumCoins),
        true,
        "challenge-test",
        "Usuario de prueba",
        null,
        null,
        DateTimeOffset.Now,
        false,
        null,
        false,
        false,
        false);
}
