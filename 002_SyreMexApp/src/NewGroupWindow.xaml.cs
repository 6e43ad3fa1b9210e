/*
 * Modal picker that creates a new group for one game chosen from a fixed catalog. The search box
 * filters the catalog by display name into an observable collection, which the list shows under a
 * header for each catalog group. Create or a double-click builds a GroupListItem for the selected
 * game with a new Guid and the game's default connector URL. It stores the result in CreatedGroup
 * and closes with DialogResult true, so callers read CreatedGroup only after a true result.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using SyreMex.App.Services;
using SyreMex.App.ViewModels;

namespace SyreMex.App;

public partial class NewGroupWindow : Window
{
    private const string RobloxGroup = "Juegos Roblox";
    private const string IndependentGroup = "Juegos independientes";
    private const string OtherGroup = "Otros juegos";

    /// <summary>
    /// One catalog entry: game key, display name, icon text, logo path resolved from the key, and
    /// the group header it is listed under.
    /// </summary>
    private sealed record GameChoice(string GameKey, string DisplayName, string Icon, string LogoPath, string Group);

    private readonly IReadOnlyList<GameChoice> _catalog =
    [
        new("roblox_parque", "Discoteca Roblox", "🪩", GroupListItem.ResolveGameLogoPath("roblox_parque"), RobloxGroup),
        new("roblox_carrera", "Carrera DLG", "🏎", GroupListItem.ResolveGameLogoPath("roblox_carrera"), RobloxGroup),
        new("roblox_batalla", "Batalla DLG", "⚔", GroupListItem.ResolveGameLogoPath("roblox_batalla"), RobloxGroup),
        new("roblox_bolera", "Bolera DLG", "🎳", GroupListItem.ResolveGameLogoPath("roblox_bolera"), RobloxGroup),
        new("camionlive", "CamionLive", "🚚", GroupListItem.ResolveGameLogoPath("camionlive"), IndependentGroup),
        new("asediolive", "AsedioLive", "🏰", GroupListItem.ResolveGameLogoPath("asediolive"), IndependentGroup),
        new("pvz_fusion", "PvZ Fusion", "♟", GroupListItem.ResolveGameLogoPath("pvz_fusion"), OtherGroup),
        new("mario_kart", "Mario Kart", "◆", GroupListItem.ResolveGameLogoPath("mario_kart"), OtherGroup),
        new("bbr2", "Beach Buggy Racing 2", "🏁", GroupListItem.ResolveGameLogoPath("bbr2"), OtherGroup),
        new("crash_bandicoot", "Crash Bandicoot", "🍊", GroupListItem.ResolveGameLogoPath("crash_bandicoot"), OtherGroup),
        new("mario_strikers", "Mario Smash Football", "⚽", GroupListItem.ResolveGameLogoPath("mario_strikers"), OtherGroup)
    ];

    /// <summary>
    /// Holds the filtered subset. The list is bound to it, so clearing and refilling it updates the
    /// display.
    /// </summary>
    private readonly ObservableCollection<GameChoice> _visibleGames = [];

    public NewGroupWindow()
    {
        InitializeComponent();
        GamesListBox.ItemsSource = _visibleGames;

        // Grouping is set on the collection's default view, so each refill is regrouped by the
        // Group property without further setup.
        var view = CollectionViewSource.GetDefaultView(_visibleGames);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(GameChoice.Group)));
        RefreshCatalog();
    }

    public GroupListItem? CreatedGroup { get; private set; }

    private void SearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        RefreshCatalog();
    }

    private void RefreshCatalog()
    {
        // Returns only while the window is not loaded and the search box field is still null. A
        // TextChanged raised while InitializeComponent builds the controls therefore does nothing.
        if (!IsLoaded && SearchTextBox is null)
            return;

        var query = SearchTextBox.Text.Trim();
        _visibleGames.Clear();

        // Case-insensitive substring match in the current culture. An empty query matches every
        // entry, so clearing the search shows the whole catalog.
        foreach (var game in _catalog.Where(game =>
                     game.DisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
        {
            _visibleGames.Add(game);
        }

        // Refilling the collection can drop the selected game, so the Create button is checked
        // again against the current selection.
        CreateButton.IsEnabled = GamesListBox.SelectedItem is GameChoice;
    }

    private void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        CreateSelectedGame();
    }

    private void GamesListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        CreateSelectedGame();
    }

    private void CreateSelectedGame()
    {
        // With no game selected, both Create and a double-click do nothing and the dialog stays
        // open.
        if (GamesListBox.SelectedItem is not GameChoice game)
            return;

        // The new group is named after the game with " 1" appended, e.g. a game shown as "Demo"
        // gives "Demo 1". The connector URL comes from the game key.
        CreatedGroup = new GroupListItem(Guid.NewGuid(), $"{game.DisplayName} 1", game.GameKey, game.DisplayName)
        {
            ConnectorBaseUrl = GameConnectorClientFactory.DefaultBaseUrl(game.GameKey)
        };
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void GamesListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        CreateButton.IsEnabled = GamesListBox.SelectedItem is GameChoice;
    }
}
