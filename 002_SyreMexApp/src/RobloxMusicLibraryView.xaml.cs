/*
 * A WPF control that lists the official and personal music tracks of one kind, event or
 * background, and lets a signed-in user refresh, preview, add, edit and delete them. Until
 * Initialize supplies the services, the handlers return early. Every change that goes through the
 * library runs inside RunAsync, which uses a busy flag to drop overlapping actions and reports any
 * failure in the status line and in a message box. The lists are rebuilt from the library's
 * current snapshot whenever its Changed event fires or the kind radio changes. Permission flags
 * derived from authentication gate the buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SyreMex.App.Services;
namespace SyreMex.App;

public partial class RobloxMusicLibraryView : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// These services are set only by Initialize and are null before it, which is why every handler
    /// checks them first.
    /// </summary>
    private CloudAuthenticationService? _authentication;
    private SelvaLixLibraryClient? _library;
    private RobloxMusicLibrary? _music;
    private RobloxBridge? _bridge;
    /// <summary>
    /// This flag is true only while RunAsync awaits an action. It disables the refresh and add
    /// buttons and makes further RunAsync calls return without running.
    /// </summary>
    private bool _busy;
    private bool _canEditOfficial;
    private bool _canEditPersonal;
    /// <summary>
    /// Unlike the two edit flags, this one has no notifying property, and only DeleteButton_Click
    /// reads it.
    /// </summary>
    private bool _canDeleteOfficial;
    /// <summary>
    /// These properties raise PropertyChanged, so bindings through the DataContext (which the
    /// constructor sets to this control) see permission changes.
    /// </summary>
    public bool CanEditOfficial { get => _canEditOfficial; private set => SetProperty(ref _canEditOfficial, value); }
    public bool CanEditPersonal { get => _canEditPersonal; private set => SetProperty(ref _canEditPersonal, value); }
    public event PropertyChangedEventHandler? PropertyChanged;
    public RobloxMusicLibraryView()
    {
        // Only the hint is filled here, because _music is still null and RefreshLists would return
        // at once.
        InitializeComponent(); DataContext = this; RefreshKindHint();
    }
    /// <summary>
    /// Any state other than the event radio being checked, including a null IsChecked, counts as
    /// background.
    /// </summary>
    private string SelectedKind => EventKindRadio.IsChecked == true ? "event" : "background";
    public void Initialize(CloudAuthenticationService authentication, SelvaLixLibraryClient library,
        RobloxMusicLibrary music, RobloxBridge bridge)
    {
        _authentication = authentication; _library = library; _music = music; _bridge = bridge;
        // Dispatcher.Invoke runs RefreshLists on the control's UI thread whatever thread raises
        // Changed, since RefreshLists sets ItemsSource and Visibility.
        _music.Changed += (_, _) => Dispatcher.Invoke(RefreshLists);
        OnAuthenticationChanged(); RefreshLists();
    }
    public void OnAuthenticationChanged()
    {
        // A null authentication service counts as signed out.
        var signed = _authentication?.IsAuthenticated == true;
        CanEditPersonal = signed;
        // Writing and deleting official tracks are separate permissions. An account can hold write
        // without delete, a case that DeleteButton_Click explains to the user.
        CanEditOfficial = signed && _authentication!.HasPermission("write:official_assets");
        _canDeleteOfficial = signed && _authentication!.HasPermission("delete:official_assets");
        RefreshButtons();
        // When signed in but the library has no RefreshedAt yet, the previous status text stays.
        if (!signed) SetState("Inicia sesión para ver y cambiar las músicas de la Biblioteca.", error: false);
        else if (_music?.RefreshedAt is { } read) SetState($"Listas leídas a las {read:HH:mm}.", error: false);
    }
    private void KindRadio_Checked(object sender, RoutedEventArgs e)
    {
        // A radio checked in markup can raise Checked during InitializeComponent, before named
        // elements are ready; IsInitialized is false until then.
        if (!IsInitialized) return;
        RefreshKindHint(); RefreshLists();
    }
    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        if (_music is null || _library is null) return;
        await RunAsync(async () =>
        {
            await _music.RefreshAsync(_library);
            SetState("Listas actualizadas.", error: false);
        }, "No se pudieron leer las músicas");
    }
    private async void AddPersonalButton_Click(object sender, RoutedEventArgs e) => await AddAsync("personal");
    private async void AddOfficialButton_Click(object sender, RoutedEventArgs e)
    {
        // The permission is checked again here, not left only to the button's enabled state.
        if (CanEditOfficial) await AddAsync("official");
    }
    private async Task AddAsync(string scope)
    {
        // When signed out, the editor is never opened.
        if (_music is null || _library is null || _authentication?.IsAuthenticated != true) return;
        // The kind read now is both shown in the editor and sent with the draft.
        var kind = SelectedKind;
        var editor = new RobloxTrackEditorWindow(kind, official: scope == "official")
        { Owner = Window.GetWindow(this) };
        // Cancelling, closing the window or a null Result ends the method without calling the
        // library.
        if (editor.ShowDialog() != true || editor.Result is not { } draft) return;
        await RunAsync(async () =>
        {
            await _music.CreateAsync(_library, scope, kind, draft);
            SetState($"«{draft.DisplayName}» se añadió.", error: false);
        }, "No se pudo añadir la música");
    }
    private void PreviewButton_Click(object sender, RoutedEventArgs e)
    {
        // List buttons carry their RobloxTrack in Tag, and any other sender is ignored. Preview
        // runs synchronously, and a false Success shows its message in the error colour.
        if (_bridge is null || sender is not Button { Tag: RobloxTrack track }) return;
        var result = _bridge.PreviewTrack(track);
        SetState(result.Message, error: !result.Success);
    }
    private async void EditButton_Click(object sender, RoutedEventArgs e)
    {
        if (_music is null || _library is null || sender is not Button { Tag: RobloxTrack track }) return;
        if (track.IsOfficial && !CanEditOfficial) return;
        // The editor takes the track's own kind and scope, not the radio selection.
        var editor = new RobloxTrackEditorWindow(track.Kind, track.IsOfficial, track)
        { Owner = Window.GetWindow(this) };
        if (editor.ShowDialog() != true || editor.Result is not { } draft) return;
        await RunAsync(async () =>
        {
            await _music.UpdateAsync(_library, track, draft);
            SetState($"«{draft.DisplayName}» se guardó.", error: false);
        }, "No se pudo guardar la música");
    }
    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_music is null || _library is null || sender is not Button { Tag: RobloxTrack track }) return;
        // An account with write but not delete permission gets an explanation instead of a silent
        // return.
        if (track.IsOfficial && !_canDeleteOfficial)
        {
            MessageBox.Show(Window.GetWindow(this), "Tu cuenta puede editar las músicas oficiales, pero no quitarlas.",
                "Quitar música", MessageBoxButton.OK, MessageBoxImage.Information); return;
        }
        var message = track.IsOfficial
            ? $"¿Quitar «{track.DisplayName}» de la Biblioteca oficial para todas las cuentas?"
            : $"¿Quitar «{track.DisplayName}» de tu biblioteca?";
        if (track.IsEvent) message += "\n\nLas asignaciones que la usen dejarán de sonar en Roblox.";
        // Any answer but Yes cancels the deletion.
        if (MessageBox.Show(Window.GetWindow(this), message, "Quitar música",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await RunAsync(async () =>
        {
            await _music.DeleteAsync(_library, track); SetState($"«{track.DisplayName}» se quitó.", error: false);
        }, "No se pudo quitar la música");
    }
    private async Task RunAsync(Func<Task> action, string errorTitle)
    {
        // A second action started while one is running is dropped, not queued.
        if (_busy || _music is null || _library is null) return;
        // Buttons are disabled before the first await, so a click during the action cannot start
        // another one.
        _busy = true; RefreshButtons();
        // Success messages come from the action itself. Only failures are reported here, using
        // errorTitle as the message box caption.
        try { await action(); }
        catch (Exception exception)
        {
            SetState(exception.Message, error: true);
            MessageBox.Show(Window.GetWindow(this), exception.Message, errorTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _busy = false; RefreshButtons(); }
    }
    private void RefreshLists()
    {
        if (_music is null) return;
        // Current is read once, so both lists come from the same snapshot.
        var kind = SelectedKind; var snapshot = _music.Current;
        // Tracks are filtered to the selected kind and sorted by ascending SortOrder. ToArray
        // gives a fixed array for ItemsSource and its Length.
        var official = snapshot.Official.Where(track => track.Kind == kind).OrderBy(track => track.SortOrder).ToArray();
        var personal = snapshot.Personal.Where(track => track.Kind == kind).OrderBy(track => track.SortOrder).ToArray();
        OfficialList.ItemsSource = official; PersonalList.ItemsSource = personal;
        // Each list swaps places with its placeholder. For example, zero official event tracks
        // shows OfficialEmptyText and collapses OfficialList.
        OfficialEmptyText.Visibility = official.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        OfficialList.Visibility = official.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        PersonalEmptyText.Visibility = personal.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        PersonalList.Visibility = personal.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
    private void RefreshKindHint() => KindHintText.Text = EventKindRadio.IsChecked == true
        ? "Cada música de evento es una acción de la Discoteca para asignarla a un regalo: suena dentro de Roblox los segundos indicados mientras todos bailan su emote, con el cartel «Gracias @usuario por la música …»."
        : "Suenan de fondo en la Discoteca, primero las oficiales y después las tuyas. En «Configurar juego» eliges si van en orden o al azar.";
    private void RefreshButtons()
    {
        var signed = _authentication?.IsAuthenticated == true;
        RefreshButton.IsEnabled = signed && !_busy;
        AddPersonalButton.IsEnabled = signed && !_busy;
        // CanEditOfficial already implies signed in, so it is the only condition besides _busy.
        AddOfficialButton.IsEnabled = CanEditOfficial && !_busy;
    }
    private void SetState(string message, bool error)
    {
        // The indicator always takes this colour. On success the text uses the MutedTextBrush
        // resource instead, so only error text is coloured.
        var color = error ? Color.FromRgb(0xEF, 0x53, 0x50) : Color.FromRgb(0x48, 0xC7, 0x74);
        StateText.Text = message;
        StateText.Foreground = error ? new SolidColorBrush(color) : (System.Windows.Media.Brush)FindResource("MutedTextBrush");
        StateIndicator.Fill = new SolidColorBrush(color);
    }
    private void SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Setting an equal value raises no event. CallerMemberName fills in the calling property's
        // name.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
