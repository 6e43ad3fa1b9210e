/*
 * A modal WPF dialog that loads one game's catalog in the background once the window has loaded.
 * The user can narrow the catalog by search text and category, and matches appear as rows of up to
 * five cards. Clicking a selectable card highlights it and enables the select button. A
 * double-click or that button copies the item into SelectedCommand and closes the dialog with
 * DialogResult true. Every filter change rebuilds the rows and clears the current selection, while
 * cancel closes with DialogResult false without setting SelectedCommand.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SyreMex.App.Services;
using SyreMex.App.ViewModels;

namespace SyreMex.App;

public partial class EntitySelectionWindow : Window
{
    private readonly string _gameKey;
    private readonly bool _entitiesOnly;
    /// <summary>
    /// Starts empty so that RefreshCatalog, which XAML events can trigger before loading finishes,
    /// filters nothing instead of touching null.
    /// </summary>
    private IReadOnlyList<GameCatalogItem> _catalog = Array.Empty<GameCatalogItem>();
    /// <summary>
    /// Bound once as the list's ItemsSource in the constructor, so it is cleared and refilled in
    /// place, never replaced; each element is one row of cards.
    /// </summary>
    private readonly ObservableCollection<EntityCatalogRow> _visibleRows = [];
    private GameCatalogItem? _selectedEntity;
    /// <summary>
    /// Remembered so the previous card's highlight can be removed when another card is clicked.
    /// </summary>
    private Button? _selectedEntityButton;

    /// <summary>
    /// Elige un comando del catálogo del juego o, con <paramref name="entitiesOnly"/>, solo una
    /// entidad (no un comando especial del juego).
    /// </summary>
    public EntitySelectionWindow(string gameKey, string gameDisplayName, bool entitiesOnly = false)
    {
        InitializeComponent();
        _gameKey = gameKey;
        _entitiesOnly = entitiesOnly;
        TitleText.Text = $"Seleccionar {(entitiesOnly ? "entidad" : "comando")} · {gameDisplayName}";
        CatalogSummaryText.Text = "Cargando entidades…";
        EntitiesListBox.ItemsSource = _visibleRows;
        // Loading waits for Loaded so the named controls are ready; the handler is an async lambda
        // on an event, so LoadCatalogAsync catches its own exceptions.
        Loaded += async (_, _) => await LoadCatalogAsync();
    }

    /// <summary>
    /// Stays null until SaveSelection runs; callers read it after the dialog returns true.
    /// </summary>
    public AssignmentCommandItem? SelectedCommand { get; private set; }

    private async Task LoadCatalogAsync()
    {
        try
        {
            // Task.Run keeps the catalog load off the UI thread, and the await resumes on the UI
            // thread, which the control updates below need.
            _catalog = await Task.Run(() => new CatalogService().LoadGameCatalog(_gameKey));
            if (_entitiesOnly)
            {
                // Keeps only entities, e.g. 3 items in "Comando" plus 40 others leaves 40, and the
                // summary counts below are taken after this filter.
                _catalog = _catalog.Where(item => item.Category != "Comando").ToArray();
            }
            // Each known game key gets its own per-category counts; any other key only shows the
            // total, formatted with group separators.
            CatalogSummaryText.Text = _gameKey switch
            {
                "pvz_fusion" => $"Catálogo seleccionable: {_catalog.Count(item => item.Category == "Planta")} plantas, {_catalog.Count(item => item.Category == "Zombi")} zombis y {_catalog.Count(item => item.Category == "Comando")} comandos generales.",
                "mario_kart" => $"Catálogo real: {_catalog.Count(item => item.Category == "Objeto")} objetos y {_catalog.Count(item => item.Category == "Efecto")} efectos.",
                "bbr2" => $"Catálogo BBR2: {_catalog.Count(item => item.Category == "Potenciador")} potenciadores a favor y {_catalog.Count(item => item.Category == "Efecto")} efectos en tu contra.",
                "crash_bandicoot" => $"Catálogo Crash: {_catalog.Count(item => item.Category == "Ayuda")} ayudas y {_catalog.Count(item => item.Category == "Castigo")} castigos.",
                "mario_strikers" => $"Catálogo Mario Smash Football: {_catalog.Count(item => item.Category.StartsWith("Objeto", StringComparison.Ordinal))} objetos, {_catalog.Count(item => item.Category == "Marcador")} de marcador y {_catalog.Count(item => item.Category == "Reloj")} de reloj.",
                "roblox_parque" => $"Catálogo Discoteca Roblox: {_catalog.Count(item => item.Category == "Música")} músicas para todos, {_catalog.Count(item => item.Category == "Avatar")} acciones de avatar, {_catalog.Count(item => item.Category == "Discoteca")} de toda la pista, Entrar y Prioridad.",
                "roblox_carrera" => $"Catálogo Carrera DLG: Entrar, {_catalog.Count(item => item.Category == "Avanzar")} para avanzar, {_catalog.Count(item => item.Category == "Atacar")} ataques y {_catalog.Count(item => item.Category == "Proteger")} de protección.",
                "roblox_batalla" => $"Catálogo Batalla DLG: Unirse, {_catalog.Count(item => item.Category == "Arma")} armas y Ki. Cada arma suma además vida: Espada +1, Doble espada +5, Lanza +20, Mazo +30.",
                "roblox_bolera" => $"Catálogo Bolera DLG: {_catalog.Count(item => item.Category == "Zombi")} tipos de zombi, {_catalog.Count(item => item.Category == "Bolo")} bolos y {_catalog.Count(item => item.Category == "Comando")} comandos de podadoras. Cada evento asignado a un zombi mete uno de ese tipo (con el avatar de Roblox de quien escribió su @usuario, o uno genérico); los bolos no meten a nadie.",
                "camionlive" => $"Catálogo CamionLive: {_catalog.Count(item => item.Category == "Ayuda")} ayudas (empujones hacia la meta y gasolina) y {_catalog.Count(item => item.Category == "Castigo")} castigos (retrocesos, fuga de gasolina y obstáculos). Si los empujones salen a la vez, sus metros se suman y se restan.",
                "asediolive" => $"Catálogo AsedioLive: {_catalog.Count(item => item.Category == "Equipo")} para elegir equipo (asígnalas a comentarios «A» y «B»), {_catalog.Count(item => item.Category == "Ataque")} ataques al castillo rival y {_catalog.Count(item => item.Category == "Defensa")} de defensa. Quien regala sin haberse unido entra al equipo con menos gente.",
                _ => $"{_catalog.Count:N0} acciones."
            };
            CategoryComboBox.ItemsSource = new[] { "Todos" }.Concat(_catalog.Select(item => item.Category).Distinct()).ToArray();
            CategoryComboBox.SelectedIndex = 0;
        }
        catch (Exception exception)
        {
            // The combo box is never filled here, so no category selection triggers the first
            // refresh.
            CatalogSummaryText.Text = $"No se pudo cargar el catálogo: {exception.Message}";
        }
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshCatalog();

    private void CategoryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshCatalog();

    private void RefreshCatalog()
    {
        // Handlers wired in XAML can fire during InitializeComponent before these controls are
        // assigned.
        if (SearchTextBox == null || CategoryComboBox == null)
        {
            return;
        }

        var query = SearchTextBox.Text.Trim();
        var category = CategoryComboBox.SelectedItem?.ToString() ?? "Todos";
        var entities = _catalog.Where(entity =>
                (category == "Todos" || entity.Category == category) &&
                (entity.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                 entity.Key.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                 (entity.InternalId?.ToString() ?? string.Empty).Contains(query, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        _visibleRows.Clear();
        // Chunk(5) builds the card rows, so 12 matches give rows of 5, 5 and 2.
        foreach (var row in entities.Chunk(5))
        {
            _visibleRows.Add(new EntityCatalogRow(row));
        }
        // The old card buttons go away with the rows, so the selection is reset and the select
        // button disabled.
        _selectedEntity = null;
        _selectedEntityButton = null;
        EntityCatalogStatusText.Text = $"{entities.Length:N0} entidad(es) · desplázate para ver todas";
        SelectButton.IsEnabled = false;
    }

    private void EntityCard_Click(object sender, RoutedEventArgs e)
    {
        // Clicks on non-selectable items are ignored, so they never become _selectedEntity.
        if (sender is not Button button || button.Tag is not GameCatalogItem entity || !entity.IsSelectable)
        {
            return;
        }
        if (_selectedEntityButton != null)
        {
            // ClearValue returns the card to its styled background instead of setting a fixed
            // brush.
            _selectedEntityButton.ClearValue(BackgroundProperty);
        }
        _selectedEntity = entity;
        _selectedEntityButton = button;
        button.Background = (System.Windows.Media.Brush)FindResource("PrimaryBrush");
        SelectButton.IsEnabled = true;
    }

    private void EntityCard_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Reuses the click logic so the card is selected before saving; SaveSelection returns
        // without closing when nothing is selected.
        EntityCard_Click(sender, e);
        SaveSelection();
    }

    private void SelectButton_Click(object sender, RoutedEventArgs e) => SaveSelection();

    private void SaveSelection()
    {
        var entity = _selectedEntity;
        if (entity == null)
        {
            return;
        }

        SelectedCommand = new AssignmentCommandItem(entity.Key, entity.Name, entity.Category, entity.InternalId, entity.Icon, entity.ImagePath);
        // On a dialog shown with ShowDialog, setting DialogResult closes the window and returns
        // true to the caller.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// One row of up to five catalog items, the unit the list binds to.
    /// </summary>
    private sealed record EntityCatalogRow(IReadOnlyList<GameCatalogItem> Items);
}
