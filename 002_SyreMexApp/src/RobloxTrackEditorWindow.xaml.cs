/*
 * A modal dialog that collects a track's name and audio code and, for event tracks, an emote code
 * and duration, then returns them as a RobloxTrackDraft in Result. Result is set only after Save
 * passes validation, and it is set together with a true DialogResult. An existing track prefills
 * the fields for editing.
 */
using System.Windows;
using SyreMex.App.Services;
namespace SyreMex.App;

public partial class RobloxTrackEditorWindow : Window
{
    private readonly bool _isEvent;
    public RobloxTrackDraft? Result { get; private set; }

    public RobloxTrackEditorWindow(string kind, bool official, RobloxTrack? existing = null)
    {
        InitializeComponent();
        // Only the exact string "event" counts as an event; any other kind is treated as
        // background.
        _isEvent = kind == "event";
        // The official flag changes only the wording, not what is saved.
        var where = official ? "la Biblioteca oficial" : "Mi biblioteca";
        HeadingText.Text = (existing is null ? "Añadir " : "Editar ") + (_isEvent ? "música de evento" : "música de fondo");
        DescriptionText.Text = _isEvent
            ? $"Se guarda en {where}. Aparece como acción de la Discoteca para asignarla a un regalo."
            : $"Se guarda en {where}. Suena de fondo en la Discoteca mientras no hay músicas de regalos.";
        NameHintText.Text = _isEvent ? "Es el que sale en el cartel: «Gracias @usuario por la música …»."
            : "Sólo para reconocerla en la lista.";
        EventFields.Visibility = _isEvent ? Visibility.Visible : Visibility.Collapsed;
        if (existing is not null)
        {
            NameTextBox.Text = existing.DisplayName; AudioTextBox.Text = existing.AudioId;
            EmoteTextBox.Text = existing.EmoteId ?? string.Empty;
            // A track without a duration shows 20 seconds.
            DurationInput.Value = existing.DurationSeconds ?? 20;
        }
        // Selecting all of the text on load lets typing replace an existing name.
        Loaded += (_, _) => { NameTextBox.Focus(); NameTextBox.SelectAll(); };
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var name = NameTextBox.Text.Trim();
        var audio = AudioTextBox.Text.Trim();
        var emote = EmoteTextBox.Text.Trim();
        // Only the first missing field is reported, in the order name, audio, emote, and the emote
        // is required only for events. Whitespace-only input counts as empty after Trim.
        var missing = name.Length == 0 ? "el nombre"
            : audio.Length == 0 ? "el código de audio"
            : _isEvent && emote.Length == 0 ? "el código del emote" : null;
        if (missing is not null)
        {
            MessageBox.Show(this, $"Falta {missing}.", "Música de Roblox", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Background tracks always carry a null duration and emote, even if the hidden fields hold
        // text.
        Result = new RobloxTrackDraft(name, audio, _isEvent ? DurationInput.Value : null, _isEvent ? emote : null);
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
