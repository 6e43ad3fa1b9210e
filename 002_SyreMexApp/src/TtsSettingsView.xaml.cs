using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using SyreMex.App.Services;

namespace SyreMex.App;

/// <summary>
/// The "Voz (TTS)" section: edits and saves the speech settings of the active account, controls the
/// speech queue, shows the public URL of the TTS layer and keeps the voices assigned to viewers.
/// </summary>
public partial class TtsSettingsView : UserControl
{
    /// <summary>
    /// Stands for an empty VoiceId, which speaks with the system's default voice.
    /// </summary>
    private static readonly TtsVoiceInfo DefaultVoice = new(string.Empty, "Voz predeterminada de Windows", string.Empty);

    private static readonly KeyValuePair<TtsAudioCoordination, string>[] AudioCoordinationOptions =
    [
        new(TtsAudioCoordination.Wait, "Esperar a que termine"),
        new(TtsAudioCoordination.Mix, "Mezclar con la voz"),
        new(TtsAudioCoordination.Interrupt, "Cortarlo cuando empieza la voz")
    ];

    private readonly ObservableCollection<TtsVoiceInfo> _voiceOptions = [DefaultVoice];
    private readonly ObservableCollection<ViewerVoiceRow> _viewerVoiceRows = [];
    private IReadOnlyList<TtsVoiceInfo> _installedVoices = Array.Empty<TtsVoiceInfo>();
    private TtsPlaybackService? _tts;
    private TtsSettingsService? _settingsService;
    private PermanentPublicUrlService? _publicUrls;
    private ViewerVoiceService? _viewerVoices;
    private TtsSettings _settings = TtsSettings.Default;

    public Func<bool>? RequireFullAccess { get; set; }

    /// <summary>
    /// With no delegate set, every gated action is allowed.
    /// </summary>
    private bool CanUse() => RequireFullAccess is null || RequireFullAccess();

    public TtsSettingsView()
    {
        InitializeComponent();
        VoiceComboBox.ItemsSource = _voiceOptions;
        ViewerVoicesListBox.ItemsSource = _viewerVoiceRows;
        AudioCoordinationComboBox.ItemsSource = AudioCoordinationOptions;
    }

    public void Initialize(
        TtsPlaybackService tts, TtsSettingsService settingsService,
        PermanentPublicUrlService publicUrls, ViewerVoiceService viewerVoices)
    {
        _tts = tts;
        _settingsService = settingsService;
        _publicUrls = publicUrls;
        _viewerVoices = viewerVoices;
        _tts.SnapshotChanged += Tts_SnapshotChanged;
        _viewerVoices.Changed += ViewerVoices_Changed;
        ApplySnapshot(_tts.Snapshot());
        RefreshViewerVoices();
        ReloadForActiveAccount();
        // Fire-and-forget: listing the voices can take a while, and the list is filled when it
        // arrives.
        _ = LoadVoicesAsync();
    }

    /// <summary>
    /// Loads the active account's settings, hands them to the playback service and shows them.
    /// </summary>
    public void ReloadForActiveAccount()
    {
        if (_tts is null || _settingsService is null) return;
        _settings = _settingsService.Load();
        _tts.ApplySettings(_settings);
        ShowSettings(_settings);
        StatusText.Text = string.Empty;
        RefreshPublicUrl();
    }

    /// <summary>
    /// The URL is empty while the public address has no hostname, and then it cannot be copied.
    /// </summary>
    public void RefreshPublicUrl()
    {
        if (_publicUrls is null) return;
        TtsUrlTextBox.Text = _publicUrls.PublicTtsUrl();
        PublicSourceStatusText.Text = _publicUrls.Status;
        CopyTtsUrlButton.IsEnabled = TtsUrlTextBox.Text.Length > 0;
    }

    private async Task LoadVoicesAsync()
    {
        if (_tts is null) return;
        _installedVoices = await _tts.GetVoicesAsync();
        // The current pick is kept across the refill, even when it was not saved yet.
        var selected = VoiceComboBox.SelectedValue as string ?? _settings.VoiceId;
        _voiceOptions.Clear();
        _voiceOptions.Add(DefaultVoice);
        foreach (var voice in _installedVoices) _voiceOptions.Add(voice);
        SelectVoice(selected);
        // A viewer voice must be a real voice, so the default entry is not offered there.
        ViewerVoiceComboBox.ItemsSource = _installedVoices;
        NeuralStatusText.Text = _tts.NeuralStatus;
        // Labels can now use the voice names instead of the ids.
        RefreshViewerVoices();
    }

    /// <summary>
    /// A stored voice that is not installed (or not listed yet) is added under its id, so the
    /// setting is shown and kept instead of being lost.
    /// </summary>
    private void SelectVoice(string voiceId)
    {
        if (!_voiceOptions.Any(voice => voice.Id == voiceId))
            _voiceOptions.Add(new TtsVoiceInfo(voiceId, voiceId, string.Empty));
        VoiceComboBox.SelectedValue = voiceId;
    }

    private void ShowSettings(TtsSettings settings)
    {
        EnabledCheckBox.IsChecked = settings.Enabled;
        SelectVoice(settings.VoiceId);
        RateSlider.Value = settings.Rate;
        VolumeSlider.Value = settings.Volume;
        ShowSubtitlesCheckBox.IsChecked = settings.ShowSubtitles;
        ReadUserNameCheckBox.IsChecked = settings.ReadUserName;
        FollowersOnlyCheckBox.IsChecked = settings.FollowersOnly;
        AudioCoordinationComboBox.SelectedValue = settings.AudioCoordination;
        ShowRule(settings.Gift, GiftRuleCheckBox, GiftTemplateTextBox);
        ShowRule(settings.Chat, ChatRuleCheckBox, ChatTemplateTextBox);
        ShowRule(settings.Follow, FollowRuleCheckBox, FollowTemplateTextBox);
        ShowRule(settings.Share, ShareRuleCheckBox, ShareTemplateTextBox);
        ShowRule(settings.Likes, LikesRuleCheckBox, LikesTemplateTextBox);
        ShowRule(settings.ViewerJoined, ViewerJoinedRuleCheckBox, ViewerJoinedTemplateTextBox);
        ShowRule(settings.Subscription, SubscriptionRuleCheckBox, SubscriptionTemplateTextBox);
        LikeThresholdTextBox.Text = settings.LikeThreshold.ToString();
        MinimumGiftCoinsTextBox.Text = settings.MinimumGiftCoins.ToString();
        MaximumCharactersTextBox.Text = settings.MaximumCharacters.ToString();
        UserCooldownSecondsTextBox.Text = settings.UserCooldownSeconds.ToString();
        MaximumQueueItemsTextBox.Text = settings.MaximumQueueItems.ToString();
        MaximumQueueAgeSecondsTextBox.Text = settings.MaximumQueueAgeSeconds.ToString();
        IgnoreUrlsCheckBox.IsChecked = settings.IgnoreUrls;
        IgnoreCommandsCheckBox.IsChecked = settings.IgnoreCommands;
        NormalizeRepeatedCharactersCheckBox.IsChecked = settings.NormalizeRepeatedCharacters;
        RemoveEmojisCheckBox.IsChecked = settings.RemoveEmojis;
        FilterBlockedWordsCheckBox.IsChecked = settings.FilterBlockedWords;
        BlockedWordsTextBox.Text = settings.BlockedWords;
    }

    private static void ShowRule(TtsEventRule rule, CheckBox enabled, TextBox template)
    {
        enabled.IsChecked = rule.Enabled;
        template.Text = rule.Template;
    }

    /// <summary>
    /// Builds the settings from the controls. Normalize clamps the numbers and refills blank
    /// templates; a number that does not parse keeps the last saved value.
    /// </summary>
    private TtsSettings ReadSettings() => (_settings with
    {
        Enabled = EnabledCheckBox.IsChecked == true,
        VoiceId = VoiceComboBox.SelectedValue as string ?? string.Empty,
        Rate = (int)Math.Round(RateSlider.Value),
        Volume = (int)Math.Round(VolumeSlider.Value),
        ShowSubtitles = ShowSubtitlesCheckBox.IsChecked == true,
        ReadUserName = ReadUserNameCheckBox.IsChecked == true,
        FollowersOnly = FollowersOnlyCheckBox.IsChecked == true,
        AudioCoordination = AudioCoordinationComboBox.SelectedValue is TtsAudioCoordination coordination
            ? coordination
            : _settings.AudioCoordination,
        Gift = new TtsEventRule(GiftRuleCheckBox.IsChecked == true, GiftTemplateTextBox.Text),
        Chat = new TtsEventRule(ChatRuleCheckBox.IsChecked == true, ChatTemplateTextBox.Text),
        Follow = new TtsEventRule(FollowRuleCheckBox.IsChecked == true, FollowTemplateTextBox.Text),
        Share = new TtsEventRule(ShareRuleCheckBox.IsChecked == true, ShareTemplateTextBox.Text),
        Likes = new TtsEventRule(LikesRuleCheckBox.IsChecked == true, LikesTemplateTextBox.Text),
        ViewerJoined = new TtsEventRule(ViewerJoinedRuleCheckBox.IsChecked == true, ViewerJoinedTemplateTextBox.Text),
        Subscription = new TtsEventRule(SubscriptionRuleCheckBox.IsChecked == true, SubscriptionTemplateTextBox.Text),
        LikeThreshold = ReadNumber(LikeThresholdTextBox, _settings.LikeThreshold),
        MinimumGiftCoins = ReadNumber(MinimumGiftCoinsTextBox, _settings.MinimumGiftCoins),
        MaximumCharacters = ReadNumber(MaximumCharactersTextBox, _settings.MaximumCharacters),
        UserCooldownSeconds = ReadNumber(UserCooldownSecondsTextBox, _settings.UserCooldownSeconds),
        MaximumQueueItems = ReadNumber(MaximumQueueItemsTextBox, _settings.MaximumQueueItems),
        MaximumQueueAgeSeconds = ReadNumber(MaximumQueueAgeSecondsTextBox, _settings.MaximumQueueAgeSeconds),
        IgnoreUrls = IgnoreUrlsCheckBox.IsChecked == true,
        IgnoreCommands = IgnoreCommandsCheckBox.IsChecked == true,
        NormalizeRepeatedCharacters = NormalizeRepeatedCharactersCheckBox.IsChecked == true,
        RemoveEmojis = RemoveEmojisCheckBox.IsChecked == true,
        FilterBlockedWords = FilterBlockedWordsCheckBox.IsChecked == true,
        BlockedWords = BlockedWordsTextBox.Text
    }).Normalize();

    private static int ReadNumber(TextBox box, int fallback) =>
        int.TryParse(box.Text.Trim(), out var value) ? value : fallback;

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_tts is null || _settingsService is null || !CanUse()) return;
        var settings = ReadSettings();
        // On failure nothing is applied, so the running voice keeps matching the stored file.
        try { _settingsService.Save(settings); }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), ex.Message, "No se pudo guardar la voz", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _settings = settings;
        _tts.ApplySettings(settings);
        // Shown again so clamped numbers and refilled templates appear as saved.
        ShowSettings(settings);
        StatusText.Text = "Ajustes de voz guardados.";
    }

    private void Tts_SnapshotChanged(object? sender, TtsRuntimeSnapshot snapshot)
    {
        // Raised from the playback loop as well; the UI thread reads the latest snapshot, so
        // updates posted out of order cannot leave an older state on screen.
        if (Dispatcher.CheckAccess())
            ApplySnapshot(snapshot);
        else
            _ = Dispatcher.InvokeAsync(() => { if (_tts is not null) ApplySnapshot(_tts.Snapshot()); });
    }

    private void ApplySnapshot(TtsRuntimeSnapshot snapshot)
    {
        StateText.Text = snapshot.State;
        CurrentSpeechText.Text = string.IsNullOrEmpty(snapshot.CurrentText) ? string.Empty : "Leyendo: " + snapshot.CurrentText;
        ErrorText.Text = snapshot.Error ?? string.Empty;
        PauseButton.Content = snapshot.Paused ? "Reanudar" : "Pausar";
        QueueListBox.ItemsSource = snapshot.Pending;
    }

    private void PauseButton_Click(object sender, RoutedEventArgs e) => _tts?.TogglePause();
    private void SkipButton_Click(object sender, RoutedEventArgs e) => _tts?.SkipCurrent();
    private void ClearQueueButton_Click(object sender, RoutedEventArgs e) => _tts?.ClearQueue();

    private void CopyTtsUrlButton_Click(object sender, RoutedEventArgs e)
    {
        if (_publicUrls is null || !CanUse()) return;
        var url = _publicUrls.PublicTtsUrl();
        if (url.Length == 0) return;
        Clipboard.SetText(url);
        StatusText.Text = "URL de la voz copiada.";
    }

    /// <summary>
    /// Plays the test line on this PC with the voice picked in the list and the saved speed and
    /// volume.
    /// </summary>
    private async void PreviewButton_Click(object sender, RoutedEventArgs e)
    {
        if (_tts is null || !CanUse()) return;
        PreviewButton.IsEnabled = false;
        try { await _tts.PreviewLocallyAsync(TestTextBox.Text, VoiceComboBox.SelectedValue as string); }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), ex.Message, "No se pudo probar la voz", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { PreviewButton.IsEnabled = true; }
    }

    /// <summary>
    /// Queues the test line for the overlay, as live speech is.
    /// </summary>
    private void EnqueueTestButton_Click(object sender, RoutedEventArgs e)
    {
        if (_tts is null || !CanUse()) return;
        StatusText.Text = _tts.EnqueueManual(TestTextBox.Text, VoiceComboBox.SelectedValue as string)
            ? "Prueba enviada al overlay."
            : "No se envió: activa y guarda la voz, escribe un texto o espera a que la cola tenga sitio.";
    }

    private void ViewerVoices_Changed(object? sender, EventArgs e)
    {
        if (Dispatcher.CheckAccess())
            RefreshViewerVoices();
        else
            _ = Dispatcher.InvokeAsync(RefreshViewerVoices);
    }

    private void RefreshViewerVoices()
    {
        if (_viewerVoices is null) return;
        _viewerVoiceRows.Clear();
        foreach (var voice in _viewerVoices.Snapshot())
            _viewerVoiceRows.Add(new ViewerVoiceRow(voice.Handle, VoiceLabel(voice.VoiceId), voice.VoiceId));
        EmptyViewerVoicesText.Visibility = _viewerVoiceRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The voice's name when it is installed, otherwise its id.
    /// </summary>
    private string VoiceLabel(string voiceId) =>
        _installedVoices.FirstOrDefault(voice => voice.Id == voiceId)?.Name ?? voiceId;

    private void AssignViewerVoiceButton_Click(object sender, RoutedEventArgs e)
    {
        if (_viewerVoices is null || !CanUse()) return;
        // Assign validates the handle and the voice and needs a signed-in account; its message
        // says which one failed. The list follows through the Changed event.
        try { _viewerVoices.Assign(ViewerHandleTextBox.Text, ViewerVoiceComboBox.SelectedValue as string ?? string.Empty); }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), ex.Message, "No se pudo asignar la voz", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        ViewerHandleTextBox.Clear();
    }

    private void RemoveViewerVoiceButton_Click(object sender, RoutedEventArgs e)
    {
        if (_viewerVoices is null || sender is not Button { Tag: ViewerVoiceRow row } || !CanUse()) return;
        try { _viewerVoices.Remove(row.Handle); }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), ex.Message, "No se pudo quitar la voz", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Picking a row puts its viewer and voice in the editor, so a new voice can be assigned.
    /// </summary>
    private void ViewerVoicesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ViewerVoicesListBox.SelectedItem is not ViewerVoiceRow row) return;
        ViewerHandleTextBox.Text = row.Handle;
        ViewerVoiceComboBox.SelectedValue = row.VoiceId;
    }
}
