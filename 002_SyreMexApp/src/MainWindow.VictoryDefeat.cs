/*
 * Drives the victory/defeat scoreboard and the win-goal counter. Button handlers change the shared
 * `_victoryDefeat` and `_winGoal` state through wrapper methods that catch errors. The matching
 * Refresh method then pushes the new values to the overlay server and repaints the in-window
 * previews. The victory/defeat preview has a bar and a semicircle form, whose proportions,
 * percentages and marker positions are computed from the two counts. Appearance and entity choices
 * come from text boxes and dialogs, are stored, and are then read back into the controls. Section
 * navigation, copying public overlay links and a short list of recent TikTok handles sit here as
 * well.
 */
using Microsoft.Win32;
using SyreMex.App.ViewModels;
using SyreMex.App.Services;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Net.Http.Json;
using System.Windows.Media.TextFormatting;

namespace SyreMex.App;

public partial class MainWindow
{
    /// <summary>
    /// Copies the stored appearance into the editing controls. Any display mode other than
    /// "semicircle" selects index 0. The swatches go through BrushFromHex, so a stored color that
    /// cannot be parsed shows as white instead of throwing.
    /// </summary>
    private void ApplyVictoryAppearanceToControls()
    {
        var appearance = _victoryDefeat.Appearance;
        VictoryDisplayModeComboBox.SelectedIndex = appearance.DisplayMode == "semicircle" ? 1 : 0;
        DefeatDescriptionTextBox.Text = appearance.DefeatDescription;
        VictoryDescriptionTextBox.Text = appearance.VictoryDescription;
        DefeatColorTextBox.Text = appearance.DefeatColor;
        VictoryColorTextBox.Text = appearance.VictoryColor;
        DefeatColorSwatch.Background = BrushFromHex(appearance.DefeatColor);
        VictoryColorSwatch.Background = BrushFromHex(appearance.VictoryColor);
    }

    private void RefreshVictoryDefeat()
    {
        // The overlay server is updated before the window, so viewers get the new state even if a
        // later preview step fails. Every successful change reaches this method through the Adjust
        // wrapper, the save handler or entity selection.
        _overlayServer.UpdateVictoryDefeat(
            _victoryDefeat.Victories,
            _victoryDefeat.Defeats,
            _victoryDefeat.DefeatEntity,
            _victoryDefeat.VictoryEntity,
            _victoryDefeat.Appearance);
        NewVictoriesCountText.Text = _victoryDefeat.Victories.ToString();
        NewDefeatsCountText.Text = _victoryDefeat.Defeats.ToString();
        NewVictoryPreviewWinsText.Text = _victoryDefeat.Victories.ToString();
        NewVictoryPreviewDefeatsText.Text = _victoryDefeat.Defeats.ToString();
        SemicircleVictoriesCountText.Text = _victoryDefeat.Victories.ToString();
        SemicircleDefeatsCountText.Text = _victoryDefeat.Defeats.ToString();
        // Each call loads the entity image once and shares it across three image/fallback pairs:
        // the editor card, the bar preview and the semicircle preview.
        ApplyVictoryEntity(_victoryDefeat.DefeatEntity, (DefeatEntityImage, DefeatEntityFallbackText), (VictoryBarDefeatImage, VictoryBarDefeatFallbackText), (SemicircleDefeatImage, SemicircleDefeatFallbackText));
        ApplyVictoryEntity(_victoryDefeat.VictoryEntity, (VictoryEntityImage, VictoryEntityFallbackText), (VictoryBarVictoryImage, VictoryBarVictoryFallbackText), (SemicircleVictoryImage, SemicircleVictoryFallbackText));
        DefeatEntityNameText.Text = _victoryDefeat.DefeatEntity.EntityName;
        DefeatEntityGameText.Text = _victoryDefeat.DefeatEntity.GameDisplayName;
        VictoryEntityNameText.Text = _victoryDefeat.VictoryEntity.EntityName;
        VictoryEntityGameText.Text = _victoryDefeat.VictoryEntity.GameDisplayName;
        VictoryBarDefeatNameText.Text = _victoryDefeat.DefeatEntity.EntityName;
        VictoryBarVictoryNameText.Text = _victoryDefeat.VictoryEntity.EntityName;
        // Appearance is applied before layout, so labels and colors are current when the
        // proportions and positions are recomputed.
        ApplyVictoryAppearanceToPreview();
        UpdateVictoryPreviewLayout();
    }

    /// <summary>
    /// Paints the preview with the stored colors. Bar fills and semicircle sectors get each side's
    /// color, counts and labels drawn over colored areas are forced to white, and only the two
    /// control labels use the side color as text. The descriptions are then copied into the bar,
    /// semicircle and control labels.
    /// </summary>
    private void ApplyVictoryAppearanceToPreview()
    {
        var appearance = _victoryDefeat.Appearance;
        var defeatBrush = BrushFromHex(appearance.DefeatColor);
        var victoryBrush = BrushFromHex(appearance.VictoryColor);
        VictoryBarDefeatFillBorder.Background = defeatBrush;
        VictoryBarVictoryFillBorder.Background = victoryBrush;
        SemicircleDefeatSector.Fill = defeatBrush; SemicircleDefeatSector.Stroke = defeatBrush;
        SemicircleVictorySector.Fill = victoryBrush; SemicircleVictorySector.Stroke = victoryBrush;
        var white = new SolidColorBrush(Colors.White);
        NewVictoryPreviewDefeatsText.Foreground = white;
        NewVictoryPreviewWinsText.Foreground = white;
        SemicircleDefeatsCountText.Foreground = white;
        SemicircleVictoriesCountText.Foreground = white;
        VictoryBarDefeatLabelText.Foreground = white;
        VictoryBarVictoryLabelText.Foreground = white;
        SemicircleDefeatLabelText.Foreground = white;
        SemicircleVictoryLabelText.Foreground = white;
        DefeatControlLabelText.Foreground = defeatBrush;
        VictoryControlLabelText.Foreground = victoryBrush;
        VictoryBarDefeatLabelText.Text = appearance.DefeatDescription; VictoryBarVictoryLabelText.Text = appearance.VictoryDescription;
        SemicircleDefeatLabelText.Text = appearance.DefeatDescription; SemicircleVictoryLabelText.Text = appearance.VictoryDescription;
        DefeatControlLabelText.Text = appearance.DefeatDescription; VictoryControlLabelText.Text = appearance.VictoryDescription;
    }


    private static SolidColorBrush BrushFromHex(string value)
    {
        // Accepts anything ColorConverter understands, such as "#FF2D55" or a named color. Any
        // parse failure, including null or empty text, yields white, so callers pass raw text box
        // contents without checking them.
        try { return new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(value)); }
        catch { return new SolidColorBrush(Colors.White); }
    }

    private void UpdateVictoryPreviewLayout()
    {
        // Returns early while the preview grid field is still null, because every later line
        // touches named preview elements.
        if (NewVictoryPreviewGrid is null) return;
        var wins = _victoryDefeat.Victories;
        var defeats = _victoryDefeat.Defeats;
        var total = wins + defeats;
        // With no games played, both columns get one star so the bar splits evenly instead of both
        // collapsing to zero width. For example, 3 wins and 1 defeat give a 1* defeat column and a
        // 3* win column.
        var defeatColumn = total == 0 ? 1 : defeats;
        var victoryColumn = total == 0 ? 1 : wins;
        NewVictoryPreviewDefeatColumn.Width = new GridLength(defeatColumn, GridUnitType.Star);
        NewVictoryPreviewWinColumn.Width = new GridLength(victoryColumn, GridUnitType.Star);
        var defeatRatio = total == 0 ? 0.5 : (double)defeats / total;
        // The defeat share is rounded away from zero, and the victory share is 100 minus it, so
        // the two always add to 100. For example, 1 defeat in 8 games gives 12.5, which rounds to
        // 13%, so victories show 87%; 1 in 3 gives 33% and 67%.
        var defeatPercent = (int)Math.Round(defeatRatio * 100, MidpointRounding.AwayFromZero);
        var victoryPercent = 100 - defeatPercent;
        NewVictoryPreviewDefeatPercentText.Text = $"{defeatPercent}%";
        NewVictoryPreviewVictoryPercentText.Text = $"{victoryPercent}%";
        SemicircleDefeatPercentText.Text = $"{defeatPercent}%";
        SemicircleVictoryPercentText.Text = $"{victoryPercent}%";
        // The semicircle is updated before the width check. It uses fixed coordinates, while the
        // remaining bar steps need the grid's laid-out width and are skipped while that width is
        // still zero.
        UpdateSemicirclePreview(defeatRatio);
        if (NewVictoryPreviewGrid.ActualWidth <= 0) return;
        // Centers the "VS" separator on the split point. The ratio is held to 6–94% so lopsided
        // scores do not push it onto the edge, and the margin is then clamped to [0, width −
        // separator width]. For example, a width of 400, a ratio of 0.25 and a separator width of
        // 40 give 400·0.25 − 20 = 80.
        var separatorPosition = Math.Clamp(NewVictoryPreviewGrid.ActualWidth * Math.Clamp(defeatRatio, 0.06, 0.94) - NewVictoryPreviewVs.Width / 2, 0, Math.Max(0, NewVictoryPreviewGrid.ActualWidth - NewVictoryPreviewVs.Width));
        NewVictoryPreviewVs.Margin = new Thickness(separatorPosition, 0, 0, 0);
        // The defeat icon sits 2 units left of the separator and the victory icon 2 units right of
        // it, each kept at least 4 from both edges. Math.Max keeps the upper bound at or above 4,
        // because Math.Clamp throws when max is below min, which would happen on a very narrow
        // grid.
        var defeatIconOffset = Math.Clamp(separatorPosition - VictoryBarDefeatIconHost.Width - 2, 4, Math.Max(4, NewVictoryPreviewGrid.ActualWidth - VictoryBarDefeatIconHost.Width - 4));
        var victoryIconOffset = Math.Clamp(separatorPosition + NewVictoryPreviewVs.Width + 2, 4, Math.Max(4, NewVictoryPreviewGrid.ActualWidth - VictoryBarVictoryIconHost.Width - 4));
        VictoryBarDefeatIconHost.Margin = new Thickness(defeatIconOffset, 0, 0, 0);
        VictoryBarVictoryIconHost.Margin = new Thickness(victoryIconOffset, 0, 0, 0);
    }

    private void UpdateSemicirclePreview(double defeatRatio)
    {
        // The semicircle has center (270,210) and radius 180. Defeat spans from the left end
        // (angle π) to the split, and victory from the split to the right end (angle 0). For
        // example, a ratio of 0.25 gives a split angle of 0.75π (135°) and a split point of about
        // (142.7, 82.7). The y term is subtracted because screen y grows downward.
        var defeatRatio01 = Math.Clamp(defeatRatio, 0, 1);
        var splitAngle = Math.PI - defeatRatio01 * Math.PI;
        var center = new Point(270, 210); var defeatStart = new Point(90, 210); var victoryEnd = new Point(450, 210);
        var split = new Point(270 + 180 * Math.Cos(splitAngle), 210 - 180 * Math.Sin(splitAngle));
        // At a ratio of exactly 0 or 1, one sector would be a zero-length arc, so that sector gets
        // empty geometry and only the other one is drawn.
        SemicircleDefeatSector.Data = defeatRatio01 <= 0 ? Geometry.Empty : CreateSemicircleSector(center, defeatStart, split);
        SemicircleVictorySector.Data = defeatRatio01 >= 1 ? Geometry.Empty : CreateSemicircleSector(center, split, victoryEnd);
        // Clamp marker points only for radius 118 (outside counters) so tiny winner
        // percentages stay inside the semicircle and remain readable at extreme ratios.
        var markerRatio = Math.Clamp(defeatRatio01, 0.08, 0.92); var markerSplitAngle = Math.PI - markerRatio * Math.PI;
        const double defeatPercentOffsetDegrees = 12.857142857142859;
        // Each metric is moved by the fixed offset angle away from the split into its own sector:
        // defeat toward π, victory toward 0. Math.Min and Math.Max keep both angles on the upper
        // half.
        PositionSemicircleMetric(SemicircleDefeatMetric, Math.Min(Math.PI, markerSplitAngle + defeatPercentOffsetDegrees * (Math.PI / 180)));
        PositionSemicircleMetric(SemicircleVictoryMetric, Math.Max(0, markerSplitAngle - defeatPercentOffsetDegrees * (Math.PI / 180)));
    }

    private static void PositionSemicircleMetric(FrameworkElement metric, double angle)
    {
        // Places the metric on a radius-118 circle at the given angle, centered horizontally by
        // half its declared Width and raised 27 units. Because it uses Width rather than a
        // measured size, each metric needs an explicit width.
        var x = 270 + 118 * Math.Cos(angle) - metric.Width / 2; var y = 210 - 118 * Math.Sin(angle) - 27;
        metric.Margin = new Thickness(x, y, 0, 0);
    }

    private static Geometry CreateSemicircleSector(Point center, Point start, Point end)
    {
        // Builds a closed pie slice: a line from the center to start, a radius-180 arc to end,
        // then closure back to the center. Clockwise on screen runs from the left end over the
        // top, and a large arc is never needed because a slice never exceeds half a circle.
        var figure = new PathFigure { StartPoint = center, IsClosed = true, IsFilled = true };
        figure.Segments.Add(new LineSegment(start, true));
        figure.Segments.Add(new ArcSegment(end, new Size(180, 180), 0, false, SweepDirection.Clockwise, true));
        var geometry = new PathGeometry(); geometry.Figures.Add(figure); return geometry;
    }

    private static void ApplyVictoryEntity(VictoryDefeatEntitySelection entity, params (Image Image, TextBlock Fallback)[] targets)
    {
        // If the image is missing or unreadable, every Image is collapsed and the fallback shows
        // the entity's icon text; otherwise the reverse applies. The fallback text is set in both
        // cases.
        var image = LoadLocalBitmap(entity.ImagePath);
        foreach (var (target, fallback) in targets)
        {
            target.Source = image;
            target.Visibility = image is null ? Visibility.Collapsed : Visibility.Visible;
            fallback.Text = entity.EntityIcon;
            fallback.Visibility = image is null ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private static BitmapImage? LoadLocalBitmap(string path)
    {
        // Returns null for a blank path, a missing file or any decoding error. OnLoad caching
        // reads the whole image during EndInit, so the stream can be closed when the using scope
        // ends. Freeze makes the bitmap immutable before it is handed out.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            using var stream = File.OpenRead(path);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    private void AdjustVictoryDefeat(Action adjustment)
    {
        // Runs the change and then the refresh. If the change throws, the refresh is skipped, and
        // an exception from either step is shown as a warning instead of escaping the click
        // handler.
        try { adjustment(); RefreshVictoryDefeat(); }
        catch (Exception ex) { MessageBox.Show(this, "No se pudo actualizar el contador.\n\n" + ex.Message, "Victorias/Derrotas", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Each counter button passes a step of +1 or −1 through the wrapper, so every change is
    /// followed by a refresh.
    /// </summary>
    private void IncreaseVictoriesButton_Click(object sender, RoutedEventArgs e) => AdjustVictoryDefeat(() => _victoryDefeat.AdjustVictories(1));
    private void DecreaseVictoriesButton_Click(object sender, RoutedEventArgs e) => AdjustVictoryDefeat(() => _victoryDefeat.AdjustVictories(-1));
    private void IncreaseDefeatsButton_Click(object sender, RoutedEventArgs e) => AdjustVictoryDefeat(() => _victoryDefeat.AdjustDefeats(1));
    private void DecreaseDefeatsButton_Click(object sender, RoutedEventArgs e) => AdjustVictoryDefeat(() => _victoryDefeat.AdjustDefeats(-1));
    private void ResetVictoryDefeatButton_Click(object sender, RoutedEventArgs e)
    {
        // The counts are reset only on Yes; No or closing the dialog leaves them as they are.
        if (MessageBox.Show(this, "¿Deseas reiniciar victorias y derrotas a 0?", "Resetear contador", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        AdjustVictoryDefeat(_victoryDefeat.Reset);
    }

    private void RefreshWinGoal()
    {
        _overlayServer.UpdateWinGoal(_winGoal.Title, _winGoal.Current, _winGoal.Goal);
        // A negative current value is drawn in red-pink in both the editor and the preview.
        // Otherwise the editor uses the theme's TextBrush resource and the preview uses white.
        var primaryColor = _winGoal.Current < 0 ? new SolidColorBrush(Color.FromRgb(0xFF, 0x2D, 0x55)) : (Brush)FindResource("TextBrush");
        WinGoalCurrentText.Text = _winGoal.Current.ToString(); WinGoalCurrentText.Foreground = primaryColor;
        WinGoalGoalText.Text = _winGoal.Goal.ToString(); WinGoalTitleTextBox.Text = _winGoal.Title;
        WinGoalPreviewTitleText.Text = _winGoal.Title; WinGoalPreviewCurrentText.Text = _winGoal.Current.ToString();
        WinGoalPreviewCurrentText.Foreground = _winGoal.Current < 0 ? primaryColor : Brushes.White;
        WinGoalPreviewGoalText.Text = _winGoal.Goal.ToString();
    }

    private void AdjustWinGoal(Action adjustment)
    {
        // Follows the same pattern as AdjustVictoryDefeat, with its own dialog title.
        try { adjustment(); RefreshWinGoal(); }
        catch (Exception ex) { MessageBox.Show(this, "No se pudo actualizar el contador.\n\n" + ex.Message, "Contador Win", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void IncreaseWinCurrentButton_Click(object sender, RoutedEventArgs e) => AdjustWinGoal(() => _winGoal.AdjustCurrent(1));
    private void DecreaseWinCurrentButton_Click(object sender, RoutedEventArgs e) => AdjustWinGoal(() => _winGoal.AdjustCurrent(-1));
    private void IncreaseWinGoalButton_Click(object sender, RoutedEventArgs e) => AdjustWinGoal(() => _winGoal.AdjustGoal(1));
    private void DecreaseWinGoalButton_Click(object sender, RoutedEventArgs e) => AdjustWinGoal(() => _winGoal.AdjustGoal(-1));
    private void ApplyWinGoalTitleButton_Click(object sender, RoutedEventArgs e) => AdjustWinGoal(() => _winGoal.SetTitle(WinGoalTitleTextBox.Text));
    private void ResetWinGoalButton_Click(object sender, RoutedEventArgs e)
    {
        // Only the current value is reset, as the prompt says; the goal is kept.
        if (MessageBox.Show(this, "¿Deseas poner el valor actual en 0? La meta se conserva.", "Resetear contador", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        AdjustWinGoal(_winGoal.Reset);
    }

    private void CopyWinGoalUrlButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // If the public sources are not ready, the helper has already told the user, so nothing is
        // copied.
        if (!EnsurePublicSourcesReady()) return;
        System.Windows.Clipboard.SetText(_publicUrls.PublicWinGoalUrl());
        ShowSaveConfirmation("Enlace copiado");
    }

    private void CopyVictoryBarUrlButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The victory bar link first requires the layer to be usable, then the public sources. The
        // win-goal link checks only the public sources.
        if (!EnsureLayerUsable("victory-defeat", "Victorias / Derrotas")) return;
        if (!EnsurePublicSourcesReady()) return;
        System.Windows.Clipboard.SetText(_publicUrls.PublicVictoryBarUrl());
        ShowSaveConfirmation("Enlace copiado");
    }

    private bool EnsurePublicSourcesReady()
    {
        // When the public URLs are not ready, the status text from `_publicUrls` is shown as an
        // information message and the method returns false.
        if (_publicUrls.IsReady) return true;
        System.Windows.MessageBox.Show(this, _publicUrls.Status,
            "Fuentes de TikTok LIVE Studio", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }


    private void SaveVictoryAppearanceButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only a selected item tagged "semicircle" keeps that mode; any other tag, or no
            // selection, is stored as "bar".
            var mode = (VictoryDisplayModeComboBox.SelectedItem as ComboBoxItem)?.Tag as string == "semicircle" ? "semicircle" : "bar";
            _victoryDefeat.SetAppearance(new VictoryDefeatAppearance(
                mode,
                DefeatDescriptionTextBox.Text,
                VictoryDescriptionTextBox.Text,
                DefeatColorTextBox.Text,
                VictoryColorTextBox.Text));
            // Reading the stored appearance back into the controls shows what SetAppearance kept,
            // not just what was typed.
            ApplyVictoryAppearanceToControls();
            RefreshVictoryDefeat();
            SetActivityStatus("Diseño de Victorias/Derrotas guardado");
            ShowSaveConfirmation("Diseño de victorias y derrotas guardado");
        }
        catch (Exception ex) { MessageBox.Show(this, "No se pudo guardar el diseño.\n\n" + ex.Message, "Victorias/Derrotas", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void SelectVictoryColorButton_Click(object sender, RoutedEventArgs e)
    {
        // A Tag of "defeat" edits the defeat color; any other string edits the victory color.
        // Senders that are not a Button with a string Tag are ignored.
        if (sender is not Button button || button.Tag is not string target) return;
        var textBox = target == "defeat" ? DefeatColorTextBox : VictoryColorTextBox;
        var swatch = target == "defeat" ? DefeatColorSwatch : VictoryColorSwatch;
        // The picker starts from the current text's color, or white if that text does not parse.
        var initialColor = BrushFromHex(textBox.Text).Color;
        if (!WindowsColorPickerService.TryChooseColor(this, initialColor, out var selectedColor)) return;
        // The chosen color is written as #RRGGBB, with alpha dropped. Only the text box and swatch
        // change; nothing is stored until the appearance is saved.
        var hexColor = $"#{selectedColor.R:X2}{selectedColor.G:X2}{selectedColor.B:X2}";
        textBox.Text = hexColor; swatch.Background = BrushFromHex(hexColor);
    }

    private void SelectVictoryDefeatEntityButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string target }) return;
        // The catalog comes from the first operating group, then the active group, then the first
        // group. With no groups at all, the user is told and selection stops.
        var group = _groups.FirstOrDefault(item => item.IsOperating) ?? _activeGroup ?? _groups.FirstOrDefault();
        if (group is null) { MessageBox.Show(this, "Crea un grupo de juego antes de seleccionar las entidades del marcador.", "Victorias/Derrotas", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // When falling back to a non-operating group, the notice is shown but selection continues
        // with that group's catalog.
        if (!_groups.Any(item => item.IsOperating)) MessageBox.Show(this, "No hay un grupo operativo. Se usará temporalmente el catálogo de " + group.Name + ". Para cambiar de juego, marca primero su grupo como operativo.", "Catálogo del marcador", MessageBoxButton.OK, MessageBoxImage.Information);
        var dialog = new EntitySelectionWindow(group.GameKey, group.GameDisplayName, true) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.SelectedCommand is not { } command) return;
        // The selection records the game key and name of the group used at that moment, together
        // with the chosen command's key, name, icon and image path.
        var selection = new VictoryDefeatEntitySelection(group.GameKey, group.GameDisplayName, command.Key, command.Name, command.Icon, command.ImagePath);
        if (target == "defeat") _victoryDefeat.SetDefeatEntity(selection); else _victoryDefeat.SetVictoryEntity(selection);
        RefreshVictoryDefeat(); SetActivityStatus("Entidad del marcador actualizada: " + command.Name);
    }

    private void ShowSection(string section)
    {
        // Shows the view matching the section key and hides the rest. DetailView is always hidden,
        // and the subscription card is refreshed each time that section opens.
        GroupsView.Visibility = section == "groups" ? Visibility.Visible : Visibility.Collapsed;
        DetailView.Visibility = Visibility.Collapsed;
        AlertsView.Visibility = section == "alerts" ? Visibility.Visible : Visibility.Collapsed;
        LayersView.Visibility = section == "layers" ? Visibility.Visible : Visibility.Collapsed;
        TtsPanel.Visibility = section == TtsFeatureKey ? Visibility.Visible : Visibility.Collapsed;
        MediaLibraryPanel.Visibility = section == "library" ? Visibility.Visible : Visibility.Collapsed;
        SupportView.Visibility = section == "support" ? Visibility.Visible : Visibility.Collapsed;
        SubscriptionView.Visibility = section == "subscription" ? Visibility.Visible : Visibility.Collapsed;
        if (section == "subscription") RefreshSubscriptionCard();
        // The matching menu button gets the accent color and every other button the normal color.
        // New brushes are created on each call.
        var accent = new SolidColorBrush(Color.FromRgb(0x2F, 0x81, 0xF7)); var normal = new SolidColorBrush(Color.FromRgb(0x22, 0x27, 0x2E));
        GroupsMenuButton.Background = section == "groups" ? accent : normal;
        AlertsMenuButton.Background = section == "alerts" ? accent : normal;
        LayersMenuButton.Background = section == "layers" ? accent : normal;
        TtsMenuButton.Background = section == TtsFeatureKey ? accent : normal;
        LibraryMenuButton.Background = section == "library" ? accent : normal;
        SupportMenuButton.Background = section == "support" ? accent : normal;
        SubscriptionMenuButton.Background = section == "subscription" ? accent : normal;
    }

    private void RememberTikTokHandle(string? value)
    {
        // Trims the handle and ignores blank input and the placeholder "@usuario_tiktok". A
        // missing leading '@' is added, so "abc" becomes "@abc".
        var handle = value?.Trim();
        if (string.IsNullOrWhiteSpace(handle) || handle == "@usuario_tiktok") return;
        if (!handle.StartsWith('@')) handle = "@" + handle;

        // A case-insensitive match is removed before inserting at the front, so a handle appears
        // once, in its newest spelling. For example, "Abc" with [@abc, @x] gives [@Abc, @x].
        var existing = _recentTikTokHandles.FirstOrDefault(item => string.Equals(item, handle, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
            _recentTikTokHandles.Remove(existing);

        _recentTikTokHandles.Insert(0, handle);
        // Drops the oldest entries from the end until at most 5 remain.
        while (_recentTikTokHandles.Count > 5)
            _recentTikTokHandles.RemoveAt(_recentTikTokHandles.Count - 1);

        // Both handle boxes show the normalized handle, including the added '@'.
        TikTokHandleTextBox.Text = handle;
        TikTokHandleEntryBox.Text = handle;
    }
}
