/*
 * Dialog for editing one assignment's sound settings: whether sound is on, a file picked from the
 * cloud media library, volume and delay. The chosen path and media reference are held in fields
 * until the user acts. Snapshot builds a cloned item from those fields and the controls. Test
 * raises TestRequested with that copy and leaves the source untouched. Save writes the five sound
 * fields back into the passed-in assignment and closes with DialogResult true, while Cancel closes
 * with false.
 */
using System;
using System.IO;
using System.Windows;
using SyreMex.App.Services;
using SyreMex.App.ViewModels;

namespace SyreMex.App;

public partial class SoundConfigurationWindow : System.Windows.Window
{
    private readonly AssignmentListItem _source;
    private readonly SelvaLixLibraryClient _library;
    private readonly CloudMediaCacheService _cache;
    /// <summary>
    /// Working copy of the path; it is replaced only by a complete picker result and reaches the
    /// source only on Save.
    /// </summary>
    private string _soundPath;
    private CloudMediaReference? _soundReference;
    public event EventHandler<AssignmentListItem>? TestRequested;

    public SoundConfigurationWindow(AssignmentListItem assignment, SelvaLixLibraryClient library, CloudMediaCacheService cache, bool general = false, bool challenge = false)
    {
        InitializeComponent();
        _source = assignment;
        _library = library;
        _cache = cache;
        _soundPath = assignment.SoundFilePath;
        _soundReference = assignment.SoundMediaReference;
        // When both flags are true, challenge wins.
        HeadingText.Text = challenge ? "Canción o audio del reto" : general ? "Audio de la alerta general" : "Sonido de la asignación";
        // General and challenge audio show only the event name; per-entity assignments add the
        // entity after an arrow.
        AssignmentText.Text = general || challenge ? assignment.EventName : $"{assignment.EventName} → {assignment.EntityDisplayName}";
        EnabledCheckBox.IsChecked = assignment.SoundEnabled;
        FileTextBox.Text = string.IsNullOrWhiteSpace(_soundPath) ? string.Empty : Path.GetFileName(_soundPath);
        VolumeSlider.Value = assignment.SoundVolume;
        DelayInput.Value = assignment.SoundDelayMs;
        VolumeSlider.ValueChanged += (_, _) => UpdateVolumeText();
        UpdateVolumeText();
    }

    private void UpdateVolumeText()
    {
        // P0 shows the slider fraction as a whole percentage, so 0.75 displays as 75 percent.
        VolumeText.Text = VolumeSlider.Value.ToString("P0");
    }

    private void SelectFileButton_Click(object sender, RoutedEventArgs e)
    {
        var picker = new CloudMediaPickerWindow(_library, _cache, new[] { "audio" }, "Sonido de la alerta", false) { Owner = this };
        // A cancelled or incomplete pick leaves the previous selection and text unchanged.
        if (picker.ShowDialog() != true || picker.SelectedAsset == null || picker.SelectedLocalPath == null)
        {
            return;
        }

        _soundPath = picker.SelectedLocalPath;
        _soundReference = CloudMediaReference.FromAsset(picker.SelectedAsset);
        FileTextBox.Text = picker.SelectedAsset.DisplayName;
    }

    private AssignmentListItem Snapshot()
    {
        var item = _source.Clone();
        // Copying Id keeps the snapshot tied to the same assignment as the source.
        item.Id = _source.Id;
        item.SoundEnabled = EnabledCheckBox.IsChecked == true;
        item.SoundFilePath = _soundPath;
        item.SoundMediaReference = _soundReference;
        item.SoundVolume = VolumeSlider.Value;
        item.SoundDelayMs = DelayInput.Value;
        return item;
    }

    private void TestButton_Click(object sender, RoutedEventArgs e)
    {
        // Checked even when the checkbox is off, because the test copy forces sound on.
        if (!File.Exists(_soundPath))
        {
            System.Windows.MessageBox.Show(this, "Selecciona un sonido de la Biblioteca.", "Recurso requerido", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        var test = Snapshot();
        test.SoundEnabled = true;
        // Alert is turned off so the test plays only the sound.
        test.AlertEnabled = false;
        TestRequested?.Invoke(this, test);
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // A missing file blocks saving only when sound is enabled.
        if (EnabledCheckBox.IsChecked == true && !File.Exists(_soundPath))
        {
            System.Windows.MessageBox.Show(this, "Selecciona un sonido de la Biblioteca.", "Recurso requerido", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        var value = Snapshot();
        // Only sound-related properties are written back; the rest of the source is left as it
        // was.
        _source.SoundEnabled = value.SoundEnabled;
        _source.SoundFilePath = value.SoundFilePath;
        _source.SoundMediaReference = value.SoundMediaReference;
        _source.SoundVolume = value.SoundVolume;
        _source.SoundDelayMs = value.SoundDelayMs;
        SyreMex.App.Services.SaveFeedback.Show(this, "Sonido guardado");
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
