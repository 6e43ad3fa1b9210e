/*
 * Shows a dialog where the user picks a live event (gift, like, follow, chat, coin range, join,
 * share, subscription or reward), sets its options and who may trigger it, and then exposes the
 * result as CreatedAssignment. The constructor fills the cooldown and audience lists and adjusts
 * the visible event types for Kick or TikTok. It then selects the first type, which switches the
 * options panel, and restores the values of an existing assignment. TikTok gifts come from a
 * catalog loaded after the window opens, which is filtered into rows of clickable cards. Kick
 * gifts are typed by name or picked from a known list. CreateSelection validates the input, builds
 * the item, appends the audience and closes the dialog with a true result.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SyreMex.App.ViewModels;
using SyreMex.App.Services;
using SyreMex.Core.Live;

namespace SyreMex.App;

public partial class EventSelectionWindow : Window
{
    /// <summary>
    /// Bound to OptionsListBox and rebuilt by RefreshOptions, with each row holding up to five gift
    /// cards.
    /// </summary>
    private readonly ObservableCollection<GiftCatalogRow> _visibleRows = [];
    /// <summary>
    /// Ids of gifts already assigned, compared case-insensitively; they are hidden only while
    /// HideUsedCheckBox is checked.
    /// </summary>
    private readonly HashSet<string> _usedGiftIds;
    /// <summary>
    /// Empty until LoadGiftCatalogAsync finishes; RefreshOptions reports an empty catalog as still
    /// loading.
    /// </summary>
    private IReadOnlyList<EventCatalogOption> _giftCatalog = [];
    private EventCatalogOption? _selectedGift;
    /// <summary>
    /// Kept so the highlight of the previously clicked card can be cleared; RefreshOptions resets
    /// it together with _selectedGift.
    /// </summary>
    private Button? _selectedGiftButton;
    /// <summary>
    /// Tag of the chosen event-type item; every panel switch and the branch taken in
    /// CreateSelection read it.
    /// </summary>
    private string _selectedType = "Gift";
    private readonly bool _giftsOnly;

    private sealed record EventCatalogOption(string Id, string Name, int Coins, string Icon, string Summary, string? ImageUrl) {
        /// <summary>
        /// N0 uses the current culture's grouping, so 1500 shows as "1,500 monedas" or "1.500
        /// monedas".
        /// </summary>
        public string CoinsText => $"{Coins:N0} monedas";
    }

    private sealed record GiftCatalogRow(IReadOnlyList<EventCatalogOption> Items);

    private sealed record AudienceOption(string Key, string Label) {
        /// <summary>
        /// Returning Label makes the combo box display the text instead of the record dump.
        /// </summary>
        public override string ToString() => Label;
    }

    private sealed record CooldownOption(int Seconds, string Label) {
        public override string ToString() => Label;
    }
    /// <summary>
    /// Fixed at construction; every Kick versus TikTok branch in the window reads this value.
    /// </summary>
    private readonly bool _kick = ActiveLivePlatform.Current == LivePlatform.Kick;
    /// <summary>
    /// Maps a Kick gift name to its amount, ignoring case; ApplyPlatform fills it, and
    /// CreateSelection uses it to label a typed name.
    /// </summary>
    private Dictionary<string, int> _kickGifts = new(StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// The order matters: ApplyPlatform must hide types before Preselect, because Preselect skips
    /// hidden items. The default cooldown must be chosen before Preselect can replace it.
    /// </summary>
    public EventSelectionWindow(IEnumerable<string>? usedGiftIds = null, bool giftsOnly = false, AssignmentListItem? current = null) {
        InitializeComponent();
        _giftsOnly = giftsOnly;
        _usedGiftIds = new(usedGiftIds ?? [], StringComparer.OrdinalIgnoreCase);
        OptionsListBox.ItemsSource = _visibleRows;
        // 0 becomes "Sin límite" and 5 becomes "5 s"; index 1 makes 5 s the default.
        ChatCooldownComboBox.ItemsSource = new[] { 0, 5, 10, 15, 30, 60 }.Select(value => new CooldownOption(value, value == 0 ? "Sin límite" : $"{value} s")).ToArray();
        // Both boxes share the same option objects, so SelectCooldown and SelectedCooldownValue
        // behave the same on either box.
        ShareCooldownComboBox.ItemsSource = ChatCooldownComboBox.ItemsSource;
        ChatCooldownComboBox.SelectedIndex = 1;
        ShareCooldownComboBox.SelectedIndex = 1;
        InitializeAudience(current);
        ApplyPlatform();
        // This raises EventTypesListBox_SelectionChanged, which shows the first type's panel
        // before Preselect may choose another type.
        EventTypesListBox.SelectedIndex = 0;
        Preselect(current);
        // Only TikTok loads its catalog, once the window has loaded; Kick's list is read
        // synchronously in ApplyPlatform.
        if (!_kick) Loaded += async (_, _) => await LoadGiftCatalogAsync();
    }

    /// <summary>
    /// Matches the stored EventType against item tags exactly and requires the item to be visible,
    /// so a type hidden for this platform or in gifts-only mode is left unselected. It then
    /// restores that type's settings.
    /// </summary>
    private void Preselect(AssignmentListItem? current) {
        if (current is null || string.IsNullOrWhiteSpace(current.EventType)) return;
        var item = EventTypesListBox.Items.OfType<ListBoxItem>().FirstOrDefault(candidate => string.Equals(candidate.Tag?.ToString(), current.EventType, StringComparison.Ordinal)
            && candidate.Visibility == Visibility.Visible);
        if (item is null) return;
        EventTypesListBox.SelectedItem = item;
        switch (current.EventType) {
            case "Like":
                // A stored threshold of 0 becomes 1.
                LikeThresholdInput.Value = Math.Max(1, current.LikeThreshold);
                break;
            case "Follow":
                FollowOnceCheckBox.IsChecked = current.FollowOncePerViewer;
                break;
            case "Chat":
                ChatValueTextBox.Text = current.ChatMessage;
                // A stored value not in the list, such as 20, leaves the 5 s default selected.
                SelectCooldown(ChatCooldownComboBox, current.CooldownSeconds);
                break;
            case "Share":
                SelectCooldown(ShareCooldownComboBox, current.CooldownSeconds);
                break;
            case "Coins":
                MinimumCoinsInput.Value = current.MinimumCoins;
                // Keeps the maximum between the minimum and 1,000,000; for example, a minimum of
                // 500 with a maximum of 100 gives 500.
                MaximumCoinsInput.Value = Math.Min(1000000, Math.Max(current.MaximumCoins, current.MinimumCoins));
                break;
            case "Reward":
                // CreateReward stores the reward title as the event id, so the id is written back
                // as the title.
                RewardTitleTextBox.Text = current.EventId;
                break;
        }
    }

    /// <summary>
    /// Audience keys removed from the choices when the platform is Kick.
    /// </summary>
    private static readonly string[] kickUnavailable = ["Followers", "Friends", "SuperFans"];

    /// <summary>
    /// If the normalized stored audience is not among the offered options, for example "Followers"
    /// on Kick, the first option is used instead.
    /// </summary>
    private void InitializeAudience(AssignmentListItem? current) {
        var options = LiveAudience.Options.Where(option => !_kick || !kickUnavailable.Contains(option.Key)).Select(option => new AudienceOption(option.Key, option.Label)).ToArray();
        AudienceComboBox.ItemsSource = options;
        var selected = LiveAudience.Normalize(current?.AllowedAudience);
        AudienceComboBox.SelectedItem = options.FirstOrDefault(item => item.Key == selected) ?? options[0];
        AudienceUsersTextBox.Text = current?.AllowedUsers ?? string.Empty;
    }

    /// <summary>
    /// Falls back to "Anyone" when nothing is selected.
    /// </summary>
    private string SelectedAudience => (AudienceComboBox.SelectedItem as AudienceOption)?.Key ?? "Anyone";

    private void AudienceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        // The handler can run before these named elements are assigned, for example while the XAML
        // is still loading.
        if (AudienceUsersPanel is null || AudienceHintText is null) return;

        var audience = SelectedAudience;
        // The user-name box only matters for the "Users" audience.
        AudienceUsersPanel.Visibility = audience == "Users" ? Visibility.Visible : Visibility.Collapsed;
        AudienceHintText.Text = audience switch {
            "Followers" => "Quien sigue tu cuenta. TikTok no siempre lo informa en cada evento: lo que confirma una vez se recuerda hasta el final del LIVE.",
            "Friends" => "Quien te sigue y a quien tú sigues.",
            "Users" => "El @usuario de TikTok o el nombre de usuario de Kick, con o sin arroba.",
            "SuperFans" => "Quien tiene la insignia de Super Fan (suscriptor) de tu LIVE.",
            "TopDonors" => "Quien aparece en el ranking de donadores de este LIVE, según la cantidad de puestos que muestra el ranking.",
            _ => "Cualquier espectador puede disparar este evento."
        };
    }

    private static void SelectCooldown(ComboBox comboBox, int seconds) {
        // If no option matches, the current selection is kept.
        var option = comboBox.Items.OfType<CooldownOption>().FirstOrDefault(item => item.Seconds == seconds);
        if (option is not null) comboBox.SelectedItem = option;
    }
    /// <summary>
    /// Sets the title, shows the event types that apply to the platform, and in gifts-only mode
    /// hides every non-gift type. For Kick, it also loads the known gifts into the lookup and the
    /// pick list.
    /// </summary>
    private void ApplyPlatform() {
        var platform = _kick ? "Kick" : "TikTok";
        Title = _giftsOnly ? $"Seleccionar regalo de {platform}" : $"Seleccionar evento de {platform}";
        HeaderTitleText.Text = Title;
        LikeTypeItem.Visibility = _kick ? Visibility.Collapsed : Visibility.Visible;
        ViewerJoinedTypeItem.Visibility = _kick ? Visibility.Collapsed : Visibility.Visible;
        ShareTypeItem.Visibility = _kick ? Visibility.Collapsed : Visibility.Visible;
        SubscriptionTypeItem.Visibility = _kick ? Visibility.Visible : Visibility.Collapsed;
        SubscriptionGiftTypeItem.Visibility = _kick ? Visibility.Visible : Visibility.Collapsed;
        RewardTypeItem.Visibility = _kick ? Visibility.Visible : Visibility.Collapsed;
        // The Gift item is not in this array, so it stays as the only choice.
        if (_giftsOnly) foreach (var item in new[] { LikeTypeItem, FollowTypeItem, ChatTypeItem, ViewerJoinedTypeItem, ShareTypeItem, SubscriptionTypeItem, SubscriptionGiftTypeItem, RewardTypeItem }) item.Visibility = Visibility.Collapsed;
        if (!_kick) return;
        var gifts = new KickGiftCatalogService().Load();
        _kickGifts = gifts.ToDictionary(gift => gift.Name, gift => gift.Coins, StringComparer.CurrentCultureIgnoreCase);
        KickGiftListBox.ItemsSource = gifts.Select(gift => new KickGiftOption(gift.Name, gift.Coins)).ToArray();
        KickGiftStatusText.Text = gifts.Count == 0
            ? "No hay regalos conocidos. Escribe el nombre exactamente como lo envía Kick."
            : $"{gifts.Count:N0} regalos conocidos. Si Kick añade uno nuevo, aparece aquí solo en cuanto alguien lo envíe.";
    }

    private sealed record KickGiftOption(string Name, int Coins) {
        /// <summary>
        /// A gift whose amount is unknown (0 or less) shows just its name; otherwise the amount
        /// label comes first.
        /// </summary>
        public override string ToString() => Coins <= 0 ? Name : $"{KickGiftCatalogService.AmountLabel(Coins)}  ·  {Name}";
    }

    /// <summary>
    /// Read by the caller after the dialog returns true; it is set only in CreateSelection.
    /// </summary>
    public AssignmentListItem? CreatedAssignment { get; private set; }

    /// <summary>
    /// Shows only the panel for the chosen type, with the gift panel split by platform.
    /// </summary>
    private void EventTypesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        if (EventTypesListBox.SelectedItem is not ListBoxItem item) return;

        _selectedType = item.Tag?.ToString() ?? "Gift";
        var isGift = _selectedType == "Gift";
        GiftPanel.Visibility = isGift && !_kick ? Visibility.Visible : Visibility.Collapsed;
        KickGiftPanel.Visibility = isGift && _kick ? Visibility.Visible : Visibility.Collapsed;
        LikePanel.Visibility = _selectedType == "Like" ? Visibility.Visible : Visibility.Collapsed;
        FollowPanel.Visibility = _selectedType == "Follow" ? Visibility.Visible : Visibility.Collapsed;
        ChatPanel.Visibility = _selectedType == "Chat" ? Visibility.Visible : Visibility.Collapsed;
        CoinsPanel.Visibility = _selectedType == "Coins" ? Visibility.Visible : Visibility.Collapsed;
        ViewerJoinedPanel.Visibility = _selectedType == "ViewerJoined" ? Visibility.Visible : Visibility.Collapsed;
        SharePanel.Visibility = _selectedType == "Share" ? Visibility.Visible : Visibility.Collapsed;
        SubscriptionPanel.Visibility = _selectedType == "Subscription" ? Visibility.Visible : Visibility.Collapsed;
        SubscriptionGiftPanel.Visibility = _selectedType == "SubscriptionGift" ? Visibility.Visible : Visibility.Collapsed;
        RewardPanel.Visibility = _selectedType == "Reward" ? Visibility.Visible : Visibility.Collapsed;
        // Clears any message left by an earlier failed attempt.
        ValidationText.Text = string.Empty;
        // Non-gift types can be confirmed at once, while a Kick gift needs a non-blank name. For a
        // TikTok gift, RefreshOptions disables the button until a card is clicked.
        if (!isGift) SelectButton.IsEnabled = true;
        else if (_kick) SelectButton.IsEnabled = KickGiftNameTextBox.Text.Trim().Length > 0;
        else RefreshOptions();
    }

    private void KickGiftNameTextBox_TextChanged(object sender, TextChangedEventArgs e) {
        // Keeps the button state in step with typing; it has no effect for other types or on
        // TikTok.
        if (_selectedType == "Gift" && _kick) SelectButton.IsEnabled = KickGiftNameTextBox.Text.Trim().Length > 0;
    }

    private void KickGiftListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        // Setting the text raises KickGiftNameTextBox_TextChanged, which enables the Select
        // button.
        if (KickGiftListBox.SelectedItem is KickGiftOption gift) KickGiftNameTextBox.Text = gift.Name;
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e) {
        if (SearchPlaceholderText is not null) {
            // The placeholder shows only for truly empty text; whitespace hides it even though the
            // query is then treated as empty.
            SearchPlaceholderText.Visibility = string.IsNullOrEmpty(SearchTextBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        }
        RefreshOptions();
    }
    private void GiftFilter_Changed(object sender, RoutedEventArgs e) => RefreshOptions();

    /// <summary>
    /// LoadGifts runs on a worker thread, and the code after await resumes on the UI thread, so
    /// setting _giftCatalog and refreshing the cards is done there. A failure shows its message and
    /// leaves the catalog empty.
    /// </summary>
    private async Task LoadGiftCatalogAsync() {
        GiftCatalogStatusText.Text = "Cargando regalos…";
        try {
            var data = await Task.Run(() => new CatalogService().LoadGifts());
            _giftCatalog = data.Select(gift => new EventCatalogOption(gift.Id, gift.Name, gift.Coins, gift.Icon, gift.Summary, gift.ImageUrl)).ToArray();
            RefreshOptions();
        } catch (Exception ex) { GiftCatalogStatusText.Text = "No se pudo cargar el catálogo: " + ex.Message; }
    }

    private void RefreshOptions() {
        // Skips work until the search box exists and whenever a non-gift type is chosen, so the
        // Select button is not disabled for those types.
        if (SearchTextBox is null || _selectedType != "Gift") return;
        var query = SearchTextBox.Text.Trim();
        bool hideUsed = HideUsedCheckBox?.IsChecked == true;
        // A gift passes if it is not a hidden used gift and if the query is blank, appears in its
        // name (case-insensitive), or appears in its coin digits. For example, "10" matches gifts
        // costing 10, 100 or 1000.
        var options = _giftCatalog.Where(option => (!hideUsed || !_usedGiftIds.Contains(option.Id)) && (string.IsNullOrWhiteSpace(query) || option.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) || option.Coins.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(query, StringComparison.OrdinalIgnoreCase))).ToArray();
        _visibleRows.Clear();
        // Twelve matches give rows of 5, 5 and 2 cards.
        foreach (var group in options.Chunk(5)) _visibleRows.Add(new GiftCatalogRow(group));
        // The rebuilt rows create new card buttons, so the old selection is dropped and Select
        // stays disabled until a new click.
        _selectedGift = null;
        _selectedGiftButton = null;
        if (GiftCatalogStatusText is not null) GiftCatalogStatusText.Text = _giftCatalog.Count == 0 ? "Cargando regalos…" : $"{options.Length:N0} regalo(s) · desplázate para ver todos";
        SelectButton.IsEnabled = false;
    }

    private void GiftCard_Click(object sender, RoutedEventArgs e) {
        // Each card's Tag carries its catalog option, and cards without one are ignored.
        if (sender is not Button button || button.Tag is not EventCatalogOption gift) return;

        // ClearValue returns the previous card to its styled background instead of fixing it to a
        // brush.
        if (_selectedGiftButton is not null) _selectedGiftButton.ClearValue(Control.BackgroundProperty);
        _selectedGift = gift;
        _selectedGiftButton = button;
        button.Background = (Brush)FindResource("PrimaryBrush");
        SelectButton.IsEnabled = true;
    }

    private void GiftCard_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
        // A double-click first selects the card and then confirms immediately.
        GiftCard_Click(sender, e);
        CreateSelection();
    }

    private void SelectButton_Click(object sender, RoutedEventArgs e) => CreateSelection();

    /// <summary>
    /// Checks the audience first, then builds the item for the current type. The switch guards
    /// return null for an invalid coin range or an empty reward title, and the checks below turn
    /// that into a message. A TikTok gift with no card chosen returns silently.
    /// </summary>
    private void CreateSelection() {
        ValidationText.Text = string.Empty;

        // The "Users" audience needs at least one parsed user name.
        if (SelectedAudience == "Users" && LiveAudience.ParseUsers(AudienceUsersTextBox.Text).Count == 0) {
            ValidationText.Text = "Escribe al menos un @usuario o elige otra opción en «Disponible para».";
            return;
        }

        if (_selectedType == "Gift" && _kick) {
            var giftName = KickGiftNameTextBox.Text.Trim();
            if (giftName.Length == 0) { ValidationText.Text = "Escribe el nombre del regalo de Kicks."; return; }
            // An unknown name yields 0, so the label falls back to the typed name and a generic
            // summary; the event id is always the typed name.
            var staticKicks = _kickGifts.GetValueOrDefault(giftName);
            CreatedAssignment = CreateBase("Gift", giftName, staticKicks > 0 ? KickGiftCatalogService.AmountLabel(staticKicks) : giftName, "◎", staticKicks > 0 ? "Entrega de " + KickGiftCatalogService.AmountLabel(staticKicks) : "Entrega de Kicks", KickGiftCatalogService.KicksIconPath());
        }
        else if (_selectedType == "Gift") {
            if (_selectedGift is not { } gift) return;
            CreatedAssignment = CreateBase("Gift", gift.Id, gift.Name, gift.Icon, gift.Summary, gift.ImageUrl);
        }
        else CreatedAssignment = _selectedType switch {
            "Like" => CreateLike(),
            "Follow" => CreateFollow(),
            "Chat" => CreateChat(),
            "Coins" when MinimumCoinsInput.Value <= MaximumCoinsInput.Value => CreateCoins(),
            "ViewerJoined" => CreateBase("ViewerJoined", "viewer_joined", "Espectador se unió", "◉", "Entrada al directo"),
            "Share" => CreateShare(),
            "Subscription" => CreateBase("Subscription", "subscription", "Suscripción", "★", "Suscripción nueva o renovada"),
            "SubscriptionGift" => CreateBase("SubscriptionGift", "subscription_gift", "Suscripción regalada", "✦", "Alguien regala suscripciones"),
            "Reward" when RewardTitleTextBox.Text.Trim().Length > 0 => CreateReward(),
            _ => null
        };

        // For Coins, null can only come from the minimum being larger than the maximum.
        if (_selectedType == "Coins" && CreatedAssignment is null) {
            ValidationText.Text = "El valor mínimo de monedas no puede ser mayor que el máximo.";
            return;
        }
        if (_selectedType == "Reward" && CreatedAssignment is null) {
            ValidationText.Text = "Escribe el título de la recompensa del canal.";
            return;
        }
        // Any other null, such as an unrecognized type, leaves the dialog open without a message.
        if (CreatedAssignment is null) return;

        ApplyAudience(CreatedAssignment);
        // Setting DialogResult closes a window opened with ShowDialog.
        DialogResult = true;
    }

    private void ApplyAudience(AssignmentListItem item) {
        item.AllowedAudience = SelectedAudience;
        item.AllowedUsers = item.AllowedAudience == "Users"
            ? string.Join(", ", LiveAudience.ParseUsers(AudienceUsersTextBox.Text).Select(user => "@" + user))
            : string.Empty;

        var summary = LiveAudience.Summary(item.AllowedAudience, item.AllowedUsers);
        if (summary.Length > 0)
            item.EventSummary = string.IsNullOrWhiteSpace(item.EventSummary) ? summary : item.EventSummary + " · " + summary;
    }

    private AssignmentListItem CreateReward() {
        var title = RewardTitleTextBox.Text.Trim();
        // The trimmed title serves as both the event id and the event name.
        return CreateBase("Reward", title, title, "◈", "Recompensa de puntos del canal");
    }
    private static AssignmentListItem CreateBase(string type, string id, string name, string icon, string summary, string? image = null) => new() { EventType = type, EventId = id, EventName = name, EventIcon = icon, EventImageUrl = image, EventSummary = summary };
    private AssignmentListItem CreateLike() { var item = CreateBase("Like", "like", "Me gusta", "♥", $"{LikeThresholdInput.Value} Me gusta por persona"); item.LikeThreshold = LikeThresholdInput.Value; return item; }
    private AssignmentListItem CreateFollow() { var once = FollowOnceCheckBox.IsChecked == true; var item = CreateBase("Follow", "follow", "Seguir", "＋", once ? "Una vez por espectador" : "Cada seguimiento"); item.FollowOncePerViewer = once; return item; }
    /// <summary>
    /// Blank text means any message triggers the event; "hola" with a 5 s cooldown gives the
    /// summary "Texto: hola · Límite 5 s por usuario".
    /// </summary>
    private AssignmentListItem CreateChat() { var text = ChatValueTextBox.Text.Trim(); var cooldown = SelectedCooldownValue(ChatCooldownComboBox); var item = CreateBase("Chat", "chat", "Chat", "●", string.IsNullOrWhiteSpace(text) ? "Cualquier mensaje · " + SelectedCooldown(ChatCooldownComboBox) : "Texto: " + text + " · " + SelectedCooldown(ChatCooldownComboBox)); item.ChatMessage = text; item.CooldownSeconds = cooldown; return item; }
    private AssignmentListItem CreateCoins() {
        // Kick ranges are labeled in Kicks with the Kicks icon, and TikTok ranges in monedas.
        var item = _kick
            ? CreateBase("Coins", "coins_range", "Kicks", "◎", $"{MinimumCoinsInput.Value:N0} a {MaximumCoinsInput.Value:N0} Kicks", KickGiftCatalogService.KicksIconPath())
            : CreateBase("Coins", "coins_range", "Monedas", "◆", $"{MinimumCoinsInput.Value:N0} a {MaximumCoinsInput.Value:N0} monedas");
        item.MinimumCoins = MinimumCoinsInput.Value;
        item.MaximumCoins = MaximumCoinsInput.Value;
        return item;
    }
    private AssignmentListItem CreateShare() { var item = CreateBase("Share", "share", "Compartir", "➜", SelectedCooldown(ShareCooldownComboBox)); item.CooldownSeconds = SelectedCooldownValue(ShareCooldownComboBox); return item; }
    /// <summary>
    /// Uses 5 when nothing is selected, matching the default chosen in the constructor.
    /// </summary>
    private static int SelectedCooldownValue(ComboBox comboBox) => comboBox.SelectedItem is CooldownOption option ? option.Seconds : 5;
    /// <summary>
    /// 0 gives "Sin límite por usuario" and 10 gives "Límite 10 s por usuario".
    /// </summary>
    private static string SelectedCooldown(ComboBox comboBox) { var seconds = SelectedCooldownValue(comboBox); return seconds == 0 ? "Sin límite por usuario" : $"Límite {seconds} s por usuario"; }
    /// <summary>
    /// Closes the dialog with a false result.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
