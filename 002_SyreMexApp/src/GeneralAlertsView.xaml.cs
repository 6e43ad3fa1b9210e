/*
 * Manages named groups of general alerts, keeps exactly one group active, saves every group
 * through the settings service, and turns live events into overlay messages. Initialize stores the
 * overlay server, the public URL service, the status callback and the optional cloud and
 * account-limit providers, then ReloadForActiveAccount loads the groups. ProcessLiveEvent matches
 * an incoming event against the active group's alerts through the router and sends each match
 * through Publish. Publish fills the text placeholders and sends an AlertLiveMessage to the
 * server. Button handlers change the active group's Alerts collection and then call Save. The
 * _loading flag makes the selection handlers skip their work while the code itself changes the
 * combo box selection or the channel options.
 */
using SyreMex.App.Services;
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace SyreMex.App;

public partial class GeneralAlertsView : UserControl
{
    /// <summary>
    /// Bound to the group combo box. Its order is the order that Save writes back.
    /// </summary>
    private readonly ObservableCollection<GeneralAlertGroupItem> _groups = new();
    private readonly GeneralAlertSettingsService _settings = new();
    /// <summary>
    /// The router keeps matching state between events. ResetSession clears all of it, and Forget
    /// clears it for one alert.
    /// </summary>
    private readonly LiveEventRouter _router = new();
    private OverlayWebServer? _server;
    private PermanentPublicUrlService? _publicUrls;
    private Action<string>? _status;
    private Func<bool>? _isLiveConnected;
    private SelvaLixLibraryClient? _cloudLibrary;
    private CloudMediaCacheService? _cloudMediaCache;
    /// <summary>
    /// The only group whose alerts are matched and shown. It is null when no groups exist.
    /// </summary>
    private GeneralAlertGroupItem? _activeGroup;
    /// <summary>
    /// Set while code changes the selection or the channel options, so the change handlers neither
    /// save nor ask for confirmation.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Read again on each use, so a change of limits applies without calling Initialize again. A
    /// null provider or a null snapshot means no limit.
    /// </summary>
    private Func<AccountLimitsSnapshot?>? _accountLimits;
    public GeneralAlertsView()
    {
        InitializeComponent();
        // The view is its own DataContext so XAML can bind to GeneralChannelOptions.
        DataContext = this;
        // Starts with every general option. ApplyAccountLimits later trims the list to the
        // account's limit.
        GeneralChannelOptions = new ObservableCollection<AlertChannelOption>(AlertChannels.GeneralOptions);
        GeneralAlertGroupComboBox.ItemsSource = _groups;
    }

    public ObservableCollection<AlertChannelOption> GeneralChannelOptions { get; }

    /// <summary>
    /// Must run before live events arrive. Until then _server is null, so ProcessLiveEvent returns
    /// 0 and Publish does nothing.
    /// </summary>
    public void Initialize(
        OverlayWebServer server,
        PermanentPublicUrlService publicUrls,
        Action<string> status,
        Func<bool>? isLiveConnected = null,
        SelvaLixLibraryClient? cloudLibrary = null,
        CloudMediaCacheService? cloudMediaCache = null,
        Func<AccountLimitsSnapshot?>? accountLimits = null)
    {
        _server = server;
        _publicUrls = publicUrls;
        _status = status;
        _isLiveConnected = isLiveConnected;
        _cloudLibrary = cloudLibrary;
        _cloudMediaCache = cloudMediaCache;
        _accountLimits = accountLimits;
        ReloadForActiveAccount();
    }

    public void ReloadForActiveAccount()
    {
        _loading = true;
        _groups.Clear();
        var migrated = false;
        foreach (var group in _settings.Load())
            _groups.Add(group);

        // Normalizes stored data in which no group, or more than one group, is flagged active. For
        // example, with three groups and none active, the first one becomes active and the result
        // is saved.
        if (_groups.Count > 0 && _groups.Count(group => group.IsActive) != 1)
            migrated = true;

        // Takes the first group flagged active, or else the first group. It is null only when the
        // list is empty.
        _activeGroup = _groups.FirstOrDefault(group => group.IsActive) ?? _groups.FirstOrDefault();
        foreach (var group in _groups)
            group.IsActive = ReferenceEquals(group, _activeGroup);
        // The combo box is changed while _loading is true, so SelectionChanged does not call
        // SetActiveGroup and save again.
        GeneralAlertGroupComboBox.SelectedItem = _activeGroup;
        GeneralAlertsListBox.ItemsSource = _activeGroup?.Alerts;
        _loading = false;
        // Saves only after _loading is cleared, and only when the active flags had to be
        // corrected.
        if (migrated)
            Save();
        RefreshView();
        RefreshPublicUrl();
        ApplyAccountLimits();
    }

    public void ApplyAccountLimits()
    {
        var limit = _accountLimits?.Invoke()?.GeneralAlertChannels;
        // Clearing the options can change the selections in the bound channel pickers. _loading
        // stops GeneralAlertChannel_SelectionChanged from saving during that step.
        _loading = true;
        GeneralChannelOptions.Clear();
        // A limit of 2 keeps the first two options. With no limit, int.MaxValue keeps all of them.
        foreach (var option in AlertChannels.GeneralOptions.Take(limit ?? int.MaxValue))
            GeneralChannelOptions.Add(option);

        // The channel 1 button always stays visible. With a limit of 1, the buttons for channels 2
        // and 3 are both collapsed.
        GeneralUrl2Button.Visibility = limit is null or >= 2 ? Visibility.Visible : Visibility.Collapsed;
        GeneralUrl3Button.Visibility = limit is null or >= 3 ? Visibility.Visible : Visibility.Collapsed;
        _loading = false;
    }

    public void RefreshPublicUrl()
    {
        if (_publicUrls is not null)
            SetPublicSourceStatus(new PublicSourceState(_publicUrls.IsReady, _publicUrls.Status));
    }

    public void SetPublicSourceStatus(PublicSourceState state)
    {
        // Returns without doing anything if the named status element is not available.
        if (PublicSourceStatusText is null)
            return;

        PublicSourceStatusText.Text = state.Message;
        // Uses one fill color when the public source is ready and another when it is not.
        PublicSourceStatusIndicator.Fill = new System.Windows.Media.SolidColorBrush(
            state.IsReady
                ? System.Windows.Media.Color.FromRgb(0x34, 0xC7, 0x59)
                : System.Windows.Media.Color.FromRgb(0x8A, 0x93, 0xA3));
        // The copy-URL buttons work only while the public source reports that it is ready.
        GeneralUrl1Button.IsEnabled = state.IsReady;
        GeneralUrl2Button.IsEnabled = state.IsReady;
        GeneralUrl3Button.IsEnabled = state.IsReady;
    }
    public void ResetSession() => _router.ResetSession();

    public async Task<CloudMediaRestoreResult> RestoreCloudMediaAsync(
        CloudMediaRestoreService restoreService,
        CancellationToken cancellationToken = default)
    {
        // Restores media for the alerts of every group, not only the active one.
        var assignments = _groups.SelectMany(group => group.Alerts);
        var result = await restoreService.RestoreAsync(
            assignments,
            cancellationToken);
        // Saves only when something was restored, so unchanged settings are not written again.
        if (result.RestoredCount > 0)
            Save();
        return result;
    }
    /// <summary>
    /// Returns the longest AlertDurationMs among the matched alerts that have AlertEnabled set, or
    /// 0 when there are none. Sound-only matches are still published but add no duration. For
    /// example, enabled matches of 3000 ms and 5000 ms give 5000.
    /// </summary>
    public int ProcessLiveEvent(NormalizedLiveEvent liveEvent)
    {
        if (_server is null || _activeGroup is null) return 0;
        // Drops alerts that have neither the visual alert nor the sound turned on.
        var matches = _router.Match(liveEvent, _activeGroup.Alerts)
            .Where(alert => alert.AlertEnabled || alert.SoundEnabled)
            .ToArray();
        // Match can return the same alert more than once. This dictionary counts how often each
        // alert has been seen so far, so LikeTotal gets a running index. For an alert listed
        // twice, the calls get index 0 and then 1, each with a total of 2.
        var streaks = new Dictionary<Guid, int>();
        foreach (var alert in matches)
        {
            long? likeTotal = null;
            if (alert.EventType is nameof(LiveEventType.Like) or nameof(LiveEventType.TapBatch))
            {
                var index = streaks.GetValueOrDefault(alert.Id);
                streaks[alert.Id] = index + 1;
                likeTotal = _router.LikeTotal(alert, liveEvent.ActorSessionId, index, matches.Count(item => ReferenceEquals(item, alert)));
            }

            Publish(
                alert,
                liveEvent,
                false,
                likeTotal);
        }

        // DefaultIfEmpty(0) keeps Max from throwing when no enabled alert matched.
        return matches.Where(alert => alert.AlertEnabled).Select(alert => alert.AlertDurationMs).DefaultIfEmpty(0).Max();
    }

    /// <summary>
    /// Marks only the given group as active, or none when it is null. It then rebinds the list,
    /// saves and refreshes the panels.
    /// </summary>
    private void SetActiveGroup(GeneralAlertGroupItem? group)
    {
        _activeGroup = group;
        foreach (var item in _groups)
            item.IsActive = ReferenceEquals(item, group);
        GeneralAlertsListBox.ItemsSource = group?.Alerts;
        Save();
        RefreshView();
    }

    private void RefreshView()
    {
        // When there are no groups, the empty-groups panel replaces the table. When the active
        // group has no alerts, the empty-alerts panel replaces the list.
        var hasGroups = _groups.Count > 0;
        EmptyGroupsPanel.Visibility = hasGroups ? Visibility.Collapsed : Visibility.Visible;
        AlertsTable.Visibility = hasGroups ? Visibility.Visible : Visibility.Collapsed;
        var alertCount = _activeGroup?.Alerts.Count ?? 0;
        EmptyAlertsPanel.Visibility = alertCount == 0 ? Visibility.Visible : Visibility.Collapsed;
        GeneralAlertsListBox.Visibility = alertCount == 0 ? Visibility.Collapsed : Visibility.Visible;
        ActiveGroupIndicator.Visibility = _activeGroup is null ? Visibility.Collapsed : Visibility.Visible;
        ActiveGroupStatusText.Text = _activeGroup is null
            ? "Sin grupo activo"
            : "ACTIVO · " + _activeGroup.Summary;
    }

    /// <summary>
    /// A save failure is shown as a warning and is not thrown, so the groups in memory stay as they
    /// are.
    /// </summary>
    private void Save()
    {
        try { _settings.Save(_groups); }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), ex.Message, "No se pudieron guardar las alertas", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void GeneralAlertGroupComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips changes made by the code itself, such as loading or reverting the selection.
        if (_loading)
            return;
        var selected = GeneralAlertGroupComboBox.SelectedItem as GeneralAlertGroupItem;
        // Asks for confirmation only when moving between two different non-null groups while the
        // live connection reports true. In every other case the switch happens at once.
        if (_activeGroup is not null && selected is not null && !ReferenceEquals(_activeGroup, selected) && _isLiveConnected?.Invoke() == true)
        {
            var answer = MessageBox.Show(Window.GetWindow(this), $"El LIVE está conectado. ¿Cambiar el grupo activo de '{_activeGroup.Name}' a '{selected.Name}'?", "Cambiar grupo de alertas", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // When the answer is not Yes, puts the old selection back under _loading, so this
            // handler does not run again.
            if (answer != MessageBoxResult.Yes) { _loading = true; GeneralAlertGroupComboBox.SelectedItem = _activeGroup; _loading = false; return; }
        }
        SetActiveGroup(selected);
    }

    private void NewGroupButton_Click(object sender, RoutedEventArgs e)
    {
        var prompt = new NamePromptWindow("Nuevo grupo de alertas", "Este grupo será independiente de los juegos.") { Owner = Window.GetWindow(this) };
        if (prompt.ShowDialog() != true) return;
        // Gives the new group a fresh Guid and saves it first. Selecting it then goes through
        // SelectionChanged, which makes it active unless the live confirmation is declined.
        var group = new GeneralAlertGroupItem(Guid.NewGuid(), prompt.ResultName);
        _groups.Add(group);
        Save();
        GeneralAlertGroupComboBox.SelectedItem = group;
    }

    private void RenameGroupButton_Click(object sender, RoutedEventArgs e)
    {
        if (_activeGroup is null) return;
        var prompt = new NamePromptWindow("Renombrar grupo", "Escribe el nuevo nombre.", _activeGroup.Name) { Owner = Window.GetWindow(this) };
        if (prompt.ShowDialog() != true) return;
        _activeGroup.Name = prompt.ResultName;
        // Redraws the combo box items so that the new name shows.
        GeneralAlertGroupComboBox.Items.Refresh();
        Save();
    }

    private void DuplicateGroupButton_Click(object sender, RoutedEventArgs e)
    {
        if (_activeGroup is null) return;
        var prompt = new NamePromptWindow("Duplicar grupo", "La copia conservará todas las alertas.", _activeGroup.Name + " - copia") { Owner = Window.GetWindow(this) };
        if (prompt.ShowDialog() != true) return;
        // Copies the active group under the new name. Selecting the copy then switches to it
        // through SelectionChanged.
        var copy = _activeGroup.Clone(prompt.ResultName);
        _groups.Add(copy);
        Save();
        GeneralAlertGroupComboBox.SelectedItem = copy;
    }

    private void DeleteGroupButton_Click(object sender, RoutedEventArgs e)
    {
        if (_activeGroup is null) return;
        if (MessageBox.Show(Window.GetWindow(this), $"¿Eliminar el grupo '{_activeGroup.Name}' y sus {_activeGroup.AlertCount} alertas?", "Eliminar grupo", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Picks the group that now sits at the same index, or the new last group. For example,
        // deleting index 2 of 3 leaves 2 groups, and the index is clamped to 1.
        var index = _groups.IndexOf(_activeGroup);
        _groups.Remove(_activeGroup);
        var next = _groups.Count == 0 ? null : _groups[Math.Clamp(index, 0, _groups.Count - 1)];
        // With _activeGroup set to null, SelectionChanged skips the live confirmation and goes
        // straight to SetActiveGroup, which saves.
        _activeGroup = null;
        GeneralAlertGroupComboBox.SelectedItem = next;
        // When no group is left, SetActiveGroup(null) is called directly so that the removal is
        // still saved and the view refreshed.
        if (next is null) SetActiveGroup(null);
    }

    private void NewAlertButton_Click(object sender, RoutedEventArgs e)
    {
        if (_activeGroup is null)
        {
            MessageBox.Show(Window.GetWindow(this), "Crea primero un grupo de alertas.", "Grupo requerido", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Passes the gift IDs already used in the active group to the wizard.
        var wizard = new EventSelectionWindow(UsedGiftIds()) { Owner = Window.GetWindow(this) };
        if (wizard.ShowDialog() != true || wizard.CreatedAssignment is not { } item) return;
        // New alerts start with the visual alert on and a template whose {usuario} and {evento}
        // placeholders Publish replaces.
        item.AlertEnabled = true;
        item.AlertText = "{usuario} activó {evento}";
        // If the cloud services are missing, the method returns here and the new item is dropped.
        if (!TryGetCloudMediaServices(out var library, out var mediaCache)) return;
        var dialog = new AlertConfigurationWindow(
            item,
            library,
            mediaCache,
            channel => _publicUrls?.PublicGeneralAlertUrl(channel),
            true,
            _accountLimits?.Invoke()?.MediaPerAlert,
            _accountLimits?.Invoke()?.GeneralAlertChannels) { Owner = Window.GetWindow(this) };
        // A test from the dialog publishes the sample with a made-up event. The visual alert is
        // not forced on.
        dialog.TestRequested += (_, sample) => Publish(sample, TestEvent(sample));
        if (dialog.ShowDialog() != true) return;
        // The item joins the group only when the configuration dialog is confirmed.
        _activeGroup.Alerts.Add(item);
        _activeGroup.RefreshCount();
        Save();
        RefreshView();
    }

    /// <summary>
    /// Gives the EventIds of the Gift alerts in the active group, leaving out the item being edited
    /// so that its own gift does not count as used. The result is empty when there is no active
    /// group.
    /// </summary>
    private IEnumerable<string> UsedGiftIds(AssignmentListItem? excluded = null) => _activeGroup?.Alerts
        .Where(item => !ReferenceEquals(item, excluded) && item.EventType == nameof(LiveEventType.Gift))
        .Select(item => item.EventId) ?? Array.Empty<string>();

    private void EditEventButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AssignmentListItem item }) return;
        var wizard = new EventSelectionWindow(UsedGiftIds(item), false, item) { Owner = Window.GetWindow(this) };
        // Copies the new event data into the existing item, so the item itself and its media
        // settings stay in place.
        if (wizard.ShowDialog() == true && wizard.CreatedAssignment is { } edited) { item.ApplyEventFrom(edited); Save(); }
    }

    private void EditMediaButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AssignmentListItem item }) return;
        if (!TryGetCloudMediaServices(out var library, out var mediaCache)) return;
        var dialog = new AlertConfigurationWindow(
            item,
            library,
            mediaCache,
            channel => _publicUrls?.PublicGeneralAlertUrl(channel),
            true,
            _accountLimits?.Invoke()?.MediaPerAlert,
            _accountLimits?.Invoke()?.GeneralAlertChannels)
        { Owner = Window.GetWindow(this) };
        dialog.TestRequested += (_, sample) => Publish(sample, TestEvent(sample));
        if (dialog.ShowDialog() == true) Save();
    }

    private void EditAudioButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AssignmentListItem item }) return;
        if (!TryGetCloudMediaServices(out var library, out var mediaCache)) return;
        var dialog = new SoundConfigurationWindow(item, library, mediaCache, true, false) { Owner = Window.GetWindow(this) };
        dialog.TestRequested += (_, sample) => Publish(sample, TestEvent(sample));
        if (dialog.ShowDialog() == true) Save();
    }

    /// <summary>
    /// Succeeds only when both services are present. When it fails, the out values are null and a
    /// warning has already been shown, so callers must return.
    /// </summary>
    private bool TryGetCloudMediaServices(
        out SelvaLixLibraryClient library,
        out CloudMediaCacheService cache)
    {
        if (_cloudLibrary is not null && _cloudMediaCache is not null)
        {
            library = _cloudLibrary;
            cache = _cloudMediaCache;
            return true;
        }

        library = null!;
        cache = null!;
        MessageBox.Show(
            Window.GetWindow(this),
            "La Biblioteca en la nube no está disponible.",
            "Biblioteca",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }
    private void TestAlertButton_Click(object sender, RoutedEventArgs e)
    {
        // forceAlert is true, so a test shows the visual alert even when AlertEnabled is off.
        if (sender is Button { Tag: AssignmentListItem item }) Publish(item, TestEvent(item), true);
    }

    private void CopyAlertButton_Click(object sender, RoutedEventArgs e)
    {
        if (_activeGroup is null || sender is not Button { Tag: AssignmentListItem item }) return;
        var index = _activeGroup.Alerts.IndexOf(item);
        // Puts the clone directly after the original and then selects the clone.
        _activeGroup.Alerts.Insert(index + 1, item.Clone());
        _activeGroup.RefreshCount();
        Save();
        RefreshView();
        GeneralAlertsListBox.SelectedIndex = index + 1;
    }

    private void DeleteAlertButton_Click(object sender, RoutedEventArgs e)
    {
        if (_activeGroup is null || sender is not Button { Tag: AssignmentListItem item }) return;
        if (MessageBox.Show(Window.GetWindow(this), "¿Eliminar la alerta '" + item.EventName + "'?", "Eliminar alerta", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _activeGroup.Alerts.Remove(item); _activeGroup.RefreshCount(); Save(); RefreshView();
    }

    private void GeneralAlertChannel_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded && !_loading) Save();
    }
    private void AlertActiveCheckBox_Click(object sender, RoutedEventArgs e)
    { if (sender is System.Windows.Controls.CheckBox { Tag: AssignmentListItem alert }) _router.Forget(alert.Id); Save(); }

    private void MoveAlertUpButton_Click(object sender, RoutedEventArgs e) => MoveAlert(sender, -1);

    private void MoveAlertDownButton_Click(object sender, RoutedEventArgs e) => MoveAlert(sender, 1);

    private void MoveAlert(object sender, int offset)
    {
        if (_activeGroup is null || sender is not Button { Tag: AssignmentListItem alert }) return;
        var from = _activeGroup.Alerts.IndexOf(alert);
        var to = from + offset;
        // Moving the first alert up or the last alert down does nothing, and so does an alert that
        // is not found (from is -1).
        if (from < 0 || to < 0 || to >= _activeGroup.Alerts.Count) return;
        _activeGroup.Alerts.Move(from, to);
        Save();
        GeneralAlertsListBox.SelectedIndex = to;
    }

    /// <summary>
    /// Builds one overlay message from an alert and an event, then reports it through the status
    /// callback.
    /// </summary>
    private void Publish(
        AssignmentListItem alert,
        NormalizedLiveEvent liveEvent,
        bool forceAlert = false,
        long? likeTotal = null)
    {
        if (_server is null) return;
        // Uses a fixed fallback name when the event has no display name.
        var userName = string.IsNullOrWhiteSpace(liveEvent.DisplayName) ? "Espectador" : liveEvent.DisplayName;
        // Resolves the event's name and image against the gift catalog, which is loaded again on
        // every call.
        var eventPresentation = LiveAlertEventPresentation.Resolve(alert.EventType, alert.EventName, alert.EventImageUrl, alert.MinimumCoins, alert.MaximumCoins, liveEvent, Services.CatalogService.LoadGiftsForActivePlatform());
        var eventName = eventPresentation.Name;
        // Placeholders are replaced without regard to case, using the current culture. The
        // template stays as is when no placeholder is present.
        var text = (alert.AlertText ?? string.Empty)
            .Replace("{usuario}", userName, StringComparison.CurrentCultureIgnoreCase)
            .Replace("{evento}", eventName, StringComparison.CurrentCultureIgnoreCase);
        // The quantity shown is at least 1.
        var count = Math.Max(1, liveEvent.Quantity);
        var media = alert.PickRandomAlertMediaPath();
        // Uses the event's avatar if it has one. Otherwise the test session ID used by TestEvent
        // selects a bundled test avatar, and any other event gets none.
        var avatarUrl = liveEvent.AvatarUri?.ToString() ?? (liveEvent.ActorSessionId == "general-alert-test" ? "/assets/test-avatar.svg" : null);
        var finalText = text.Replace("{cantidad}", count.ToString(), StringComparison.CurrentCultureIgnoreCase)
            .Replace("{entidad}", string.Empty, StringComparison.CurrentCultureIgnoreCase)
            .Replace("{mensaje}", liveEvent.Message ?? string.Empty, StringComparison.CurrentCultureIgnoreCase);
        // For likes and taps, the running total from the router is used, or else the alert's
        // threshold with a minimum of 1, capped at int.MaxValue. For example, no total and a
        // threshold of 0 give 1. Other event types use the event quantity, with a minimum of 1.
        var requiredCount = alert.EventType is nameof(LiveEventType.Like) or nameof(LiveEventType.TapBatch)
            ? (int)Math.Min(int.MaxValue, likeTotal ?? Math.Max(1, alert.LikeThreshold))
            : Math.Max(1, liveEvent.Quantity);
        // The channel is clamped to the account limit, and the coins are never below the alert's
        // MinimumCoins.
        _server.Publish(new AlertLiveMessage(alert.Id, forceAlert || alert.AlertEnabled, finalText, alert.AlertDurationMs, alert.SoundEnabled, alert.SoundFilePath, alert.SoundVolume, alert.SoundDelayMs, avatarUrl, eventPresentation.ImagePath, AlertChannels.General(EffectiveGeneralChannel(alert.GeneralAlertChannel)), media, AlertShowAvatar: alert.AlertShowAvatar, AlertPosition: alert.AlertPosition, AlertSize: alert.AlertSize, AlertEnterAnimation: alert.AlertEnterAnimation, AlertExitAnimation: alert.AlertExitAnimation, DisplayName: userName, EventType: alert.EventType, EventName: eventName, EventQuantity: requiredCount, EventCoins: Math.Max(liveEvent.Coins, alert.MinimumCoins), EventMessage: liveEvent.Message));
        _status?.Invoke("Alerta general enviada: " + alert.EventName + " · " + alert.GeneralAlertChannelName);
    }

    /// <summary>
    /// Builds a made-up event for tests. An EventType that does not parse falls back to Chat. Likes
    /// get the threshold as quantity, other types get 1, coins are at least 1, and the session ID
    /// is the one Publish checks for.
    /// </summary>
    private static NormalizedLiveEvent TestEvent(AssignmentListItem alert)
    {
        var type = Enum.TryParse<LiveEventType>(alert.EventType, out var parsed) ? parsed : LiveEventType.Chat;
        return new NormalizedLiveEvent(
            Guid.NewGuid(),
            type,
            alert.EventId,
            alert.EventType is nameof(LiveEventType.Like) or nameof(LiveEventType.TapBatch) ? Math.Max(1, alert.LikeThreshold) : 1,
            Math.Max(1, alert.MinimumCoins),
            true,
            "general-alert-test",
            "Usuario de prueba",
            null,
            string.IsNullOrWhiteSpace(alert.ChatMessage) ? "Mensaje de prueba" : alert.ChatMessage,
            DateTimeOffset.Now,
            false);
    }

    private int EffectiveGeneralChannel(int configured)
    {
        var limit = _accountLimits?.Invoke()?.GeneralAlertChannels;
        // With a limit of 2, a configured channel of 3 becomes 2 and a channel of 0 becomes 1.
        // With no limit, the configured value passes through unchanged.
        return limit is null ? configured : Math.Clamp(configured, 1, limit.Value);
    }

    private void CopyGeneralUrlButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the channel number as text. A missing or non-numeric tag does
        // nothing.
        if (_publicUrls is null || sender is not Button { Tag: string rawChannel } || !int.TryParse(rawChannel, out var channel)) return;
        var limit = _accountLimits?.Invoke()?.GeneralAlertChannels;
        // Channels above the account limit are ignored even if their button is shown.
        if (limit is not null && channel > limit.Value) return;
        Clipboard.SetText(_publicUrls.PublicGeneralAlertUrl(channel));
        _status?.Invoke($"URL de Alerta general {channel} copiada");
        SaveFeedback.Show(this, "Enlace copiado");
    }
}
