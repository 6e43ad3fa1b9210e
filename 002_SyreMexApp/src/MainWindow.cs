/*
 * Moves two overlay settings groups between the window's controls and persisted settings objects:
 * four numbered free media options and four congratulations cards (Donors, Likes, Donors2,
 * Likes2). For each group, an Apply method pushes a settings object into the controls, and a
 * Read/Save path builds a new object from the controls and hands it to a settings service. Show
 * handlers save first and then publish the chosen option or card through _overlayServer. Buttons
 * name their target through a string Tag. Media text boxes keep the full local path in Tag and
 * show only a short name in Text. Two legacy methods refresh the victory/defeat counters and lay
 * out their preview bar.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Channels;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using SyreMex.App.Controls;
using SyreMex.App.Services;


namespace SyreMex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loads the cached free media settings into the four option rows, in order 1 to 4, and shows
    /// the public free media URL. Besides filling the controls, it resets the four cloud reference
    /// fields from the settings. ReadFreeMediaSettings later pairs each row with those fields,
    /// because no control holds the reference.
    /// </summary>
    private void ApplyFreeMediaSettingsToControls()
    {
        // Normalize is applied to a local copy; _freeMediaSettings itself is not reassigned here.
        FreeMediaLayerSettings settings = _freeMediaSettings.Normalize();
        // The reference fields must be set here, not only in the picker handler, so that a later
        // save writes back the saved reference rather than a stale one.
        _freeMedia1Reference = settings.Option1.MediaReference;
        _freeMedia2Reference = settings.Option2.MediaReference;
        _freeMedia3Reference = settings.Option3.MediaReference;
        _freeMedia4Reference = settings.Option4.MediaReference;
        ApplyFreeMediaOption(settings.Option1, FreeMedia1MediaTextBox, FreeMedia1MessageTextBox, FreeMedia1ColorTextBox, FreeMedia1ColorSwatch, FreeMedia1FontFamilyComboBox, FreeMedia1PositionComboBox, FreeMedia1FontSizeInput, FreeMedia1DurationInput);
        ApplyFreeMediaOption(settings.Option2, FreeMedia2MediaTextBox, FreeMedia2MessageTextBox, FreeMedia2ColorTextBox, FreeMedia2ColorSwatch, FreeMedia2FontFamilyComboBox, FreeMedia2PositionComboBox, FreeMedia2FontSizeInput, FreeMedia2DurationInput);
        ApplyFreeMediaOption(settings.Option3, FreeMedia3MediaTextBox, FreeMedia3MessageTextBox, FreeMedia3ColorTextBox, FreeMedia3ColorSwatch, FreeMedia3FontFamilyComboBox, FreeMedia3PositionComboBox, FreeMedia3FontSizeInput, FreeMedia3DurationInput);
        ApplyFreeMediaOption(settings.Option4, FreeMedia4MediaTextBox, FreeMedia4MessageTextBox, FreeMedia4ColorTextBox, FreeMedia4ColorSwatch, FreeMedia4FontFamilyComboBox, FreeMedia4PositionComboBox, FreeMedia4FontSizeInput, FreeMedia4DurationInput);
        FreeMediaUrlTextBox.Text = _publicUrls.PublicFreeMediaUrl();
    }

    /// <summary>
    /// Writes one option's values into its controls. The full path goes into Tag and only the file
    /// name into Text: for example, "C:\media\clip.mp4" shows "clip.mp4". The read side takes the
    /// path from Tag, so the visible text never changes the stored path.
    /// </summary>
    private static void ApplyFreeMediaOption(
        FreeMediaLayerOptionSettings settings,
        TextBox mediaBox,
        TextBox messageBox,
        TextBox colorBox,
        Border colorSwatch,
        ComboBox fontBox,
        ComboBox positionBox,
        NumericUpDown fontSize,
        NumericUpDown duration)
    {
        mediaBox.Tag = settings.MediaPath;
        // A blank or whitespace path shows empty text instead of going through GetFileName.
        mediaBox.Text = string.IsNullOrWhiteSpace(settings.MediaPath) ? string.Empty : Path.GetFileName(settings.MediaPath);
        messageBox.Text = settings.Message;
        colorBox.Text = settings.TextColor;
        // The swatch is always derived from the same hex text that the color box shows, so the two
        // stay in step.
        colorSwatch.Background = BrushFromHex(settings.TextColor);
        // If no item's Tag matches the stored value, SelectComboValue falls back to the first
        // item.
        SelectComboValue(fontBox, settings.FontFamily);
        SelectComboValue(positionBox, settings.TextPosition);
        fontSize.Value = settings.FontSize;
        duration.Value = settings.DurationMs;
    }

    /// <summary>
    /// Rebuilds the whole settings object from the four rows. Argument order must stay 1 to 4 to
    /// match the Option1 to Option4 properties used by Apply and Show. The combined object is
    /// normalized once more after each option is normalized.
    /// </summary>
    private FreeMediaLayerSettings ReadFreeMediaSettings()
    {
        return new FreeMediaLayerSettings(
            ReadFreeMediaOption(FreeMedia1MediaTextBox, _freeMedia1Reference, FreeMedia1MessageTextBox, FreeMedia1ColorTextBox, FreeMedia1FontFamilyComboBox, FreeMedia1PositionComboBox, FreeMedia1FontSizeInput, FreeMedia1DurationInput),
            ReadFreeMediaOption(FreeMedia2MediaTextBox, _freeMedia2Reference, FreeMedia2MessageTextBox, FreeMedia2ColorTextBox, FreeMedia2FontFamilyComboBox, FreeMedia2PositionComboBox, FreeMedia2FontSizeInput, FreeMedia2DurationInput),
            ReadFreeMediaOption(FreeMedia3MediaTextBox, _freeMedia3Reference, FreeMedia3MessageTextBox, FreeMedia3ColorTextBox, FreeMedia3FontFamilyComboBox, FreeMedia3PositionComboBox, FreeMedia3FontSizeInput, FreeMedia3DurationInput),
            ReadFreeMediaOption(FreeMedia4MediaTextBox, _freeMedia4Reference, FreeMedia4MessageTextBox, FreeMedia4ColorTextBox, FreeMedia4FontFamilyComboBox, FreeMedia4PositionComboBox, FreeMedia4FontSizeInput, FreeMedia4DurationInput)).Normalize();
    }

    /// <summary>
    /// The media path comes from the box's Tag, not its Text; a missing or non-string Tag gives an
    /// empty path. Font and position fall back to "Segoe UI" and "Center" when the combo has no
    /// selected item carrying a string Tag.
    /// </summary>
    private static FreeMediaLayerOptionSettings ReadFreeMediaOption(
        TextBox mediaBox,
        CloudMediaReference? reference,
        TextBox messageBox,
        TextBox colorBox,
        ComboBox fontBox,
        ComboBox positionBox,
        NumericUpDown fontSize,
        NumericUpDown duration)
    {
        return new FreeMediaLayerOptionSettings(
            mediaBox.Tag as string ?? string.Empty,
            reference,
            messageBox.Text,
            colorBox.Text,
            fontSize.Value,
            SelectedComboValue(fontBox, "Segoe UI"),
            SelectedComboValue(positionBox, "Center"),
            duration.Value).Normalize();
    }

    /// <summary>
    /// Order matters: read the controls, store the result in the field, persist it, then re-apply
    /// it. Re-applying makes the controls show the normalized values and resets the reference
    /// fields. If Save throws, the field already holds the new values but the controls are not
    /// re-applied; callers catch the exception.
    /// </summary>
    private void SaveFreeMediaSettings()
    {
        _freeMediaSettings = ReadFreeMediaSettings();
        _freeMediaSettingsService.Save(_freeMediaSettings);
        ApplyFreeMediaSettingsToControls();
    }

    /// <summary>
    /// Any exception from reading or saving is reported with its message in a warning box, and the
    /// status line is left unchanged.
    /// </summary>
    private void SaveFreeMediaButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SaveFreeMediaSettings();
            SetActivityStatus("Configuración de Videos / Imágenes guardada");
            ShowSaveConfirmation("Configuración de Videos / Imágenes guardada");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "No se pudo guardar la configuración.\n\n" + ex.Message, "Videos / Imágenes", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Reads the option number from the button's string Tag. "3" gives 3, "7" is clamped to 4 and
    /// "0" to 1. A non-numeric Tag, a missing Tag or a sender that is not a Button gives 1.
    /// </summary>
    private static int FreeMediaOption(object sender)
    {
        return sender is Button { Tag: string key } && int.TryParse(key, out int option)
            ? Math.Clamp(option, 1, 4)
            : 1;
    }

    /// <summary>
    /// Any option other than 2, 3 or 4 maps to row 1, matching FreeMediaOption's fallback.
    /// </summary>
    private TextBox FreeMediaMediaBox(int option) => option switch
    {
        2 => FreeMedia2MediaTextBox,
        3 => FreeMedia3MediaTextBox,
        4 => FreeMedia4MediaTextBox,
        _ => FreeMedia1MediaTextBox
    };

    /// <summary>
    /// The default branch covers option 1 and any other value, mirroring FreeMediaMediaBox so the
    /// path and reference land in the same row.
    /// </summary>
    private void SetFreeMediaReference(int option, CloudMediaReference? reference)
    {
        switch (option)
        {
            case 2:
                _freeMedia2Reference = reference;
                break;
            case 3:
                _freeMedia3Reference = reference;
                break;
            case 4:
                _freeMedia4Reference = reference;
                break;
            default:
                _freeMedia1Reference = reference;
                break;
        }
    }

    /// <summary>
    /// Lets the user pick an image or video from the cloud library. The local path goes into the
    /// row's Tag and the asset's display name into its Text, and the row's reference is set from
    /// the asset. Nothing is persisted until Save or Show runs.
    /// </summary>
    private void SelectFreeMediaButton_Click(object sender, RoutedEventArgs e)
    {
        int option = FreeMediaOption(sender);
        // Without a library client, the handler warns and returns before any dialog is built.
        if (_cloudLibraryClient is null)
        {
            MessageBox.Show(this, "La Biblioteca en la nube no está disponible.", "Biblioteca", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        CloudMediaPickerWindow picker = new(
            _cloudLibraryClient,
            _cloudMediaCache,
            new[] { "image", "video" },
            "Imagen o video libre",
            false)
        {
            // Setting Owner ties the modal picker to this window.
            Owner = this
        };

        // ShowDialog returns a nullable bool, so "!= true" treats both cancel and null as no
        // choice. The asset and its local path must both be present before any control is touched.
        if (picker.ShowDialog() != true || picker.SelectedAsset is null || picker.SelectedLocalPath is null)
        {
            return;
        }

        TextBox mediaBox = FreeMediaMediaBox(option);
        mediaBox.Tag = picker.SelectedLocalPath;
        // This shows the asset's display name. After the next save re-applies the settings, the
        // box will instead show the file name of the stored path.
        mediaBox.Text = picker.SelectedAsset.DisplayName;
        SetFreeMediaReference(option, CloudMediaReference.FromAsset(picker.SelectedAsset));
    }

    /// <summary>
    /// Clears both the path Tag and the visible text, and drops the cloud reference. The row
    /// becomes empty in the next save.
    /// </summary>
    private void RemoveFreeMediaButton_Click(object sender, RoutedEventArgs e)
    {
        int option = FreeMediaOption(sender);
        TextBox mediaBox = FreeMediaMediaBox(option);
        mediaBox.Tag = null;
        mediaBox.Clear();
        SetFreeMediaReference(option, null);
    }

    /// <summary>
    /// Picks the color box and swatch of the clicked option, seeds the system color dialog with the
    /// current color, and writes the result back as "#RRGGBB". The alpha channel is dropped.
    /// </summary>
    private void SelectFreeMediaColorButton_Click(object sender, RoutedEventArgs e)
    {
        int option = FreeMediaOption(sender);
        TextBox textBox = option switch
        {
            2 => FreeMedia2ColorTextBox,
            3 => FreeMedia3ColorTextBox,
            4 => FreeMedia4ColorTextBox,
            _ => FreeMedia1ColorTextBox
        };
        Border swatch = option switch
        {
            2 => FreeMedia2ColorSwatch,
            3 => FreeMedia3ColorSwatch,
            4 => FreeMedia4ColorSwatch,
            _ => FreeMedia1ColorSwatch
        };

        System.Windows.Media.Color current = BrushFromHex(textBox.Text).Color;
        // On cancel, the text and swatch keep their old values.
        if (!WindowsColorPickerService.TryChooseColor(this, current, out System.Windows.Media.Color selected))
        {
            return;
        }

        // Two uppercase hex digits per channel: R=255, G=128, B=0 becomes "#FF8000".
        string hex = $"#{selected.R:X2}{selected.G:X2}{selected.B:X2}";
        textBox.Text = hex;
        swatch.Background = BrushFromHex(hex);
    }

    /// <summary>
    /// Both checks must pass, in this order, before the URL reaches the clipboard; either one
    /// returning false ends the handler silently here.
    /// </summary>
    private void CopyFreeMediaUrlButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLayerUsable("free-media", "Videos / Imágenes"))
        {
            return;
        }

        if (!EnsurePublicSourcesReady())
        {
            return;
        }

        Clipboard.SetText(_publicUrls.PublicFreeMediaUrl());
        SetActivityStatus("URL de Videos / Imágenes copiada");
        ShowSaveConfirmation("Enlace copiado");
    }

    /// <summary>
    /// Sends one option to the overlay. All four rows are saved first, so the published values
    /// match what is on screen and are persisted. The option is then taken from the freshly saved
    /// settings. It needs a media file or a message, and a chosen file must still exist locally.
    /// </summary>
    private void ShowFreeMediaButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLayerUsable("free-media", "Videos / Imágenes"))
        {
            return;
        }

        try
        {
            SaveFreeMediaSettings();
            int option = FreeMediaOption(sender);
            FreeMediaLayerOptionSettings settings = option switch
            {
                2 => _freeMediaSettings.Option2,
                3 => _freeMediaSettings.Option3,
                4 => _freeMediaSettings.Option4,
                _ => _freeMediaSettings.Option1
            };
            // Whitespace-only paths and messages count as empty.
            bool hasMedia = !string.IsNullOrWhiteSpace(settings.MediaPath);
            bool hasMessage = !string.IsNullOrWhiteSpace(settings.Message);
            if (!hasMedia && !hasMessage)
            {
                MessageBox.Show(this, "Selecciona una imagen o video, o escribe un mensaje.", "Videos / Imágenes", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The file check runs only when a path is set, so a message-only option is published
            // without touching the disk.
            if (hasMedia && !File.Exists(settings.MediaPath))
            {
                MessageBox.Show(this, "El archivo seleccionado ya no está disponible en esta PC. Vuelve a elegirlo desde la Biblioteca.", "Videos / Imágenes", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The option number goes along with the settings so the overlay can tell the four
            // options apart.
            _overlayServer.PublishFreeMedia(settings, option);
            SetActivityStatus($"Opción {option} de Videos / Imágenes enviada a TikTok LIVE Studio");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "No se pudo mostrar el contenido.\n\n" + ex.Message, "Videos / Imágenes", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Selects the ComboBoxItem whose Tag equals the value, ignoring case, so "center" matches a
    /// Tag of "Center". Otherwise it selects the first ComboBoxItem. If the combo has no
    /// ComboBoxItem at all, the selection becomes null.
    /// </summary>
    private static void SelectComboValue(ComboBox comboBox, string value)
    {
        comboBox.SelectedItem = comboBox.Items
            .OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag as string, value, StringComparison.OrdinalIgnoreCase))
            ?? comboBox.Items.OfType<ComboBoxItem>().FirstOrDefault();
    }

    /// <summary>
    /// Only a selected ComboBoxItem with a string Tag yields a value; anything else yields the
    /// caller's fallback.
    /// </summary>
    private static string SelectedComboValue(ComboBox comboBox, string fallback)
    {
        return comboBox.SelectedItem is ComboBoxItem { Tag: string value }
            ? value
            : fallback;
    }

    /// <summary>
    /// Fills the four congratulations cards in the order Donors, Likes, Donors2, Likes2. Each
    /// card's configuration is normalized inside ApplyCongratulationsCard, not here.
    /// </summary>
    private void ApplyCongratulationsSettingsToControls()
    {
        ApplyCongratulationsCard(
            _congratulationsSettings.Donors, DonorsCongratulationsMediaTextBox, DonorsCongratulationsTitleTextBox, DonorsCongratulationsDurationInput, DonorsCongratulationsAvatarCheckBox, DonorsCongratulationsColorTextBox, DonorsCongratulationsColorSwatch, DonorsCongratulationsFontFamilyComboBox, DonorsCongratulationsPositionComboBox, DonorsCongratulationsFontSizeInput);
        ApplyCongratulationsCard(
            _congratulationsSettings.Likes, LikesCongratulationsMediaTextBox, LikesCongratulationsTitleTextBox, LikesCongratulationsDurationInput, LikesCongratulationsAvatarCheckBox, LikesCongratulationsColorTextBox, LikesCongratulationsColorSwatch, LikesCongratulationsFontFamilyComboBox, LikesCongratulationsPositionComboBox, LikesCongratulationsFontSizeInput);
        ApplyCongratulationsCard(
            _congratulationsSettings.Donors2, Donors2CongratulationsMediaTextBox, Donors2CongratulationsTitleTextBox, Donors2CongratulationsDurationInput, Donors2CongratulationsAvatarCheckBox, Donors2CongratulationsColorTextBox, Donors2CongratulationsColorSwatch, Donors2CongratulationsFontFamilyComboBox, Donors2CongratulationsPositionComboBox, Donors2CongratulationsFontSizeInput);
        ApplyCongratulationsCard(
            _congratulationsSettings.Likes2, Likes2CongratulationsMediaTextBox, Likes2CongratulationsTitleTextBox, Likes2CongratulationsDurationInput, Likes2CongratulationsAvatarCheckBox, Likes2CongratulationsColorTextBox, Likes2CongratulationsColorSwatch, Likes2CongratulationsFontFamilyComboBox, Likes2CongratulationsPositionComboBox, Likes2CongratulationsFontSizeInput);
        CongratulationsUrlTextBox.Text = _publicUrls.PublicCongratulationsUrl();
    }

    private static void ApplyCongratulationsCard(
        CongratulationsConfiguration configuration,
        TextBox mediaBox,
        TextBox titleBox,
        NumericUpDown duration,
        CheckBox avatarCheckBox,
        TextBox colorBox,
        Border colorSwatch,
        ComboBox fontBox,
        ComboBox positionBox,
        NumericUpDown fontSize)
    {
        CongratulationsConfiguration normalized = configuration.Normalize();
        // The media box gets a trimmed path in Tag and only the file name as its text.
        SetCongratulationsMediaBox(mediaBox, normalized.MediaPath);
        titleBox.Text = normalized.Title;
        duration.Value = normalized.DurationMs;
        avatarCheckBox.IsChecked = normalized.ShowAvatar;
        colorBox.Text = normalized.TitleColor;
        colorSwatch.Background = BrushFromHex(normalized.TitleColor);
        SelectComboValue(fontBox, normalized.TitleFontFamily);
        SelectComboValue(positionBox, normalized.TitlePosition);
        fontSize.Value = normalized.TitleFontSize;
    }

    /// <summary>
    /// Constructor argument order must match the Donors, Likes, Donors2, Likes2 mapping used by
    /// Apply and Show. Unlike the free media save, the controls are not re-applied afterwards, so
    /// they keep the text as typed.
    /// </summary>
    private void SaveCongratulationsSettings()
    {
        _congratulationsSettings = new CongratulationsSettings(
            ReadCongratulationsCard(DonorsCongratulationsMediaTextBox, DonorsCongratulationsTitleTextBox, DonorsCongratulationsDurationInput, DonorsCongratulationsAvatarCheckBox, DonorsCongratulationsColorTextBox, DonorsCongratulationsFontFamilyComboBox, DonorsCongratulationsPositionComboBox, DonorsCongratulationsFontSizeInput),
            ReadCongratulationsCard(LikesCongratulationsMediaTextBox, LikesCongratulationsTitleTextBox, LikesCongratulationsDurationInput, LikesCongratulationsAvatarCheckBox, LikesCongratulationsColorTextBox, LikesCongratulationsFontFamilyComboBox, LikesCongratulationsPositionComboBox, LikesCongratulationsFontSizeInput),
            ReadCongratulationsCard(Donors2CongratulationsMediaTextBox, Donors2CongratulationsTitleTextBox, Donors2CongratulationsDurationInput, Donors2CongratulationsAvatarCheckBox, Donors2CongratulationsColorTextBox, Donors2CongratulationsFontFamilyComboBox, Donors2CongratulationsPositionComboBox, Donors2CongratulationsFontSizeInput),
            ReadCongratulationsCard(Likes2CongratulationsMediaTextBox, Likes2CongratulationsTitleTextBox, Likes2CongratulationsDurationInput, Likes2CongratulationsAvatarCheckBox, Likes2CongratulationsColorTextBox, Likes2CongratulationsFontFamilyComboBox, Likes2CongratulationsPositionComboBox, Likes2CongratulationsFontSizeInput));
        _congratulationsSettingsService.Save(_congratulationsSettings);
        SetActivityStatus("Configuración de felicitaciones guardada");
    }

    /// <summary>
    /// Builds one card from its controls. The title is trimmed, and an indeterminate avatar
    /// checkbox counts as unchecked because only IsChecked == true is true. The position fallback
    /// is "Top", not the "Center" used for free media.
    /// </summary>
    private static CongratulationsConfiguration ReadCongratulationsCard(
        TextBox mediaBox,
        TextBox titleBox,
        NumericUpDown duration,
        CheckBox avatarCheckBox,
        TextBox colorBox,
        ComboBox fontBox,
        ComboBox positionBox,
        NumericUpDown fontSize)
    {
        return new CongratulationsConfiguration(
            CongratulationsMediaPath(mediaBox),
            duration.Value,
            avatarCheckBox.IsChecked == true,
            titleBox.Text.Trim(),
            colorBox.Text,
            fontSize.Value,
            SelectedComboValue(fontBox, "Segoe UI"),
            SelectedComboValue(positionBox, "Top")).Normalize();
    }

    private void SelectCongratulationsColorButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string key })
        {
            return;
        }

        // Only "donors", "likes" and "donors-2" are matched by name; every other key, including
        // any unexpected one, targets the Likes2 card.
        var (textBox, swatch) = key switch
        {
            "donors" => (DonorsCongratulationsColorTextBox, DonorsCongratulationsColorSwatch),
            "likes" => (LikesCongratulationsColorTextBox, LikesCongratulationsColorSwatch),
            "donors-2" => (Donors2CongratulationsColorTextBox, Donors2CongratulationsColorSwatch),
            _ => (Likes2CongratulationsColorTextBox, Likes2CongratulationsColorSwatch)
        };

        System.Windows.Media.Color current = BrushFromHex(textBox.Text).Color;
        if (!WindowsColorPickerService.TryChooseColor(this, current, out System.Windows.Media.Color selected))
        {
            return;
        }

        // Same "#RRGGBB" format as the free media color picker, without alpha.
        string hex = $"#{selected.R:X2}{selected.G:X2}{selected.B:X2}";
        textBox.Text = hex;
        swatch.Background = BrushFromHex(hex);
    }

    private void SaveCongratulationsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // SaveCongratulationsSettings already sets the status line, so only the confirmation
            // is shown here.
            SaveCongratulationsSettings();
            ShowSaveConfirmation("Configuración de felicitaciones guardada");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "No se pudo guardar la configuración.\n\n" + ex.Message, "Felicitaciones", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Same picker flow as for free media, but only the local path and display name are stored.
    /// Congratulations cards keep no cloud reference.
    /// </summary>
    private void SelectCongratulationsMediaButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string key })
        {
            return;
        }

        if (_cloudLibraryClient is null)
        {
            MessageBox.Show(this, "La Biblioteca en la nube no está disponible.", "Biblioteca", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        CloudMediaPickerWindow picker = new(
            _cloudLibraryClient,
            _cloudMediaCache,
            new[] { "image", "video" },
            "Imagen o video de felicitación",
            false)
        {
            Owner = this
        };

        if (picker.ShowDialog() != true || picker.SelectedAsset is null || picker.SelectedLocalPath is null)
        {
            return;
        }

        TextBox mediaBox = CongratulationsMediaBox(key);
        mediaBox.Tag = picker.SelectedLocalPath;
        mediaBox.Text = picker.SelectedAsset.DisplayName;
    }

    private void RemoveCongratulationsMediaButton_Click(object sender, RoutedEventArgs e)
    {
        // A sender without a string Tag leaves every card untouched.
        if (sender is Button { Tag: string key })
        {
            TextBox mediaBox = CongratulationsMediaBox(key);
            mediaBox.Tag = null;
            mediaBox.Clear();
        }
    }

    private void CopyCongratulationsUrlButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLayerUsable("congratulations", "Felicitaciones"))
        {
            return;
        }

        if (!EnsurePublicSourcesReady())
        {
            return;
        }

        Clipboard.SetText(_publicUrls.PublicCongratulationsUrl());
        ShowSaveConfirmation("Enlace copiado");
    }

    /// <summary>
    /// The key chooses the board and the rank. "donors" gives Donors/1, "donors-2" gives Donors/2
    /// and "likes-2" gives Likes/2. Any key not starting with "donors" means Likes, and any key not
    /// ending in "-2" means rank 1.
    /// </summary>
    private void ShowCongratulationsButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string key })
        {
            return;
        }

        if (!EnsureLayerUsable("congratulations", "Felicitaciones"))
        {
            return;
        }

        try
        {
            // Saving first makes the published configuration match the current controls.
            SaveCongratulationsSettings();
            LeaderboardKind kind = key.StartsWith("donors", StringComparison.Ordinal)
                ? LeaderboardKind.Donors
                : LeaderboardKind.Likes;
            int rank = key.EndsWith("-2", StringComparison.Ordinal) ? 2 : 1;
            // The snapshot is requested with a second argument of 1, and its first entry is used
            // for either rank. The rank picks the configuration and is passed on to the overlay.
            LeaderboardEntry? entry = _leaderboards.Snapshot(kind, 1).FirstOrDefault();
            // An empty board stops here with an informational message instead of publishing.
            if (entry is null)
            {
                MessageBox.Show(this, "El ranking todavía no tiene participantes. Puedes usar Datos de prueba en la sección Ranking.", "Felicitaciones", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Rank 2 falls through to the Donors2 pattern for donors; every remaining case is
            // Likes2.
            CongratulationsConfiguration configuration = (kind, rank) switch
            {
                (LeaderboardKind.Donors, 1) => _congratulationsSettings.Donors,
                (LeaderboardKind.Likes, 1) => _congratulationsSettings.Likes,
                (LeaderboardKind.Donors, _) => _congratulationsSettings.Donors2,
                _ => _congratulationsSettings.Likes2
            };
            _overlayServer.PublishCongratulations(kind, rank, entry, configuration);
            SetActivityStatus("Felicitación mostrada para " + entry.DisplayName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "No se pudo mostrar la felicitación.\n\n" + ex.Message, "Felicitaciones", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Same key mapping as the color handler; unmatched keys go to the Likes2 media box.
    /// </summary>
    private TextBox CongratulationsMediaBox(string key) => key switch
    {
        "donors" => DonorsCongratulationsMediaTextBox,
        "likes" => LikesCongratulationsMediaTextBox,
        "donors-2" => Donors2CongratulationsMediaTextBox,
        _ => Likes2CongratulationsMediaTextBox
    };

    /// <summary>
    /// A null path becomes an empty string, so Tag always holds a string after apply. A whitespace
    /// path shows no text.
    /// </summary>
    private static void SetCongratulationsMediaBox(TextBox box, string? path)
    {
        string normalized = path?.Trim() ?? string.Empty;
        box.Tag = normalized;
        box.Text = string.IsNullOrWhiteSpace(normalized) ? string.Empty : Path.GetFileName(normalized);
    }

    /// <summary>
    /// A cleared box has a null Tag, which reads back as an empty path.
    /// </summary>
    private static string CongratulationsMediaPath(TextBox box)
    {
        return box.Tag as string ?? string.Empty;
    }

    /// <summary>
    /// Pushes the counts, both entities and the appearance to the overlay server, then updates the
    /// window's counters and preview labels. Defeats are shown with a minus sign, as in "− 2".
    /// </summary>
    private void LegacyRefreshVictoryDefeat()
    {
        _overlayServer.UpdateVictoryDefeat(_victoryDefeat.Victories, _victoryDefeat.Defeats, _victoryDefeat.DefeatEntity, _victoryDefeat.VictoryEntity, _victoryDefeat.Appearance);
        VictoriesCountText.Text = _victoryDefeat.Victories.ToString();
        DefeatsCountText.Text = _victoryDefeat.Defeats.ToString();
        VictoryPreviewWinsText.Text = $"+ {_victoryDefeat.Victories}";
        VictoryPreviewDefeatsText.Text = $"− {_victoryDefeat.Defeats}";
        UpdateVictoryPreviewLayout();
    }

    /// <summary>
    /// Sizes the preview bar's defeat and win columns by star widths equal to the counts. With 1
    /// defeat and 3 wins, the columns are 1* and 3*; with no results both are 1*. It then places
    /// the VS badge on the boundary between the columns.
    /// </summary>
    private void LegacyUpdateVictoryPreviewLayout()
    {
        // The grid can be null when this runs before the controls exist.
        if (VictoryPreviewGrid is null)
        {
            return;
        }

        int wins = _victoryDefeat.Victories;
        int defeats = _victoryDefeat.Defeats;
        int total = wins + defeats;
        double defeatStar = total == 0 ? 1 : defeats;
        double winStar = total == 0 ? 1 : wins;
        VictoryPreviewDefeatColumn.Width = new GridLength(defeatStar, GridUnitType.Star);
        VictoryPreviewWinColumn.Width = new GridLength(winStar, GridUnitType.Star);
        // The badge is hidden once one side has results and the other has none; with no results at
        // all it stays visible.
        VictoryPreviewVs.Visibility = total > 0 && (wins == 0 || defeats == 0) ? Visibility.Collapsed : Visibility.Visible;

        // ActualWidth is 0 until a layout pass has run, so positioning waits for a later call.
        if (VictoryPreviewGrid.ActualWidth <= 0 || VictoryPreviewVs.Visibility != Visibility.Visible)
        {
            return;
        }

        // With no results, the boundary sits at the middle.
        double defeatWidth = total == 0 ? 0.5 : (double)defeats / total;
        // The badge is centered on the boundary and kept inside the grid. For a 400-wide grid, 1
        // of 4 results as defeats and a 40-wide badge: 400 × 0.25 − 20 = 80, which lies within 0
        // to 360.
        double left = Math.Clamp(VictoryPreviewGrid.ActualWidth * defeatWidth - VictoryPreviewVs.Width / 2d, 0, Math.Max(0, VictoryPreviewGrid.ActualWidth - VictoryPreviewVs.Width));
        VictoryPreviewVs.Margin = new Thickness(left, 0, 0, 0);
    }
}
