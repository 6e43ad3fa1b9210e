/*
 * Drives the main window's side sections: linking and unlinking the streaming account, the
 * subscription card, and the ranking and "latest activity" overlay layers. Button handlers read
 * values from the controls, store them through the settings services, and then push fresh data to
 * `_overlayServer`, whose public URLs are shown in text boxes and copied to the clipboard.
 * `ActiveAccountLimits` caps the ranking counts and the number of visible latest-activity kinds.
 * Live ranking lists are rebuilt through a 500 ms dispatcher timer, so a burst of updates causes
 * only one rebuild.
 */
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using SyreMex.App.Services;
using SyreMex.App.ViewModels;
using Color = System.Windows.Media.Color;
using Path = System.IO.Path;
using Point = System.Windows.Point;

namespace SyreMex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Works as a toggle. When an account is linked, it asks for confirmation, disconnects the
    /// active bridge, unlinks, clears `_kickLink` and refreshes the top bar. Otherwise it opens the
    /// authorization page in the browser. It then waits on a modal message box until the user
    /// returns, and re-reads the link state.
    /// </summary>
    private async void KickLinkButton_Click(object sender, RoutedEventArgs e)
    {
        // No link client exists while signed out, so the handler only explains that sign-in is
        // needed.
        if (_kickLinkClient == null)
        {
            MessageBox.Show(this, "Inicia sesión en SelvaLix para vincular Kick.", "Sesión requerida", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            if (_kickLink is { Linked: true })
            {
                var result = MessageBox.Show(this,
                    $"¿Desvincular el canal {_kickLink.ChannelSlug} de esta computadora?\n\nSe eliminarán sus datos y sus suscripciones de eventos.",
                    "Desvincular Kick", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes)
                {
                    return;
                }

                // The bridge is disconnected before unlinking, so no live connection keeps using a
                // channel whose data is about to be removed.
                await ActiveBridge.DisconnectAsync(CancellationToken.None);
                await _kickLinkClient.UnlinkAsync();
                _kickLink = null;
                ApplyPlatformToTopBar();
                SetActivityStatus("Cuenta de Kick desvinculada");
                return;
            }

            // The button stays disabled during the flow so a second flow cannot start while this
            // one is awaiting. The `finally` block re-enables it on every exit from the `try`,
            // including the early returns.
            KickLinkButton.IsEnabled = false;
            var url = await _kickLinkClient.StartLinkAsync();
            // `UseShellExecute` hands the URL to the shell, which opens the default browser. If no
            // handler exists, the resulting `Win32Exception` is caught below.
            Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true });
            // This modal box is the only wait point for the browser authorization. Nothing polls,
            // so the link state is checked once, after the user presses OK.
            MessageBox.Show(this,
                "Autoriza SelvaLix en la ventana del navegador que se abrió.\n\nCuando Kick confirme, vuelve aquí y pulsa Aceptar.",
                "Vincular Kick", MessageBoxButton.OK, MessageBoxImage.Information);
            await RefreshKickLinkAsync();
            // The message reads `_kickLink` after the refresh, so it reports whatever state that
            // refresh left behind.
            SetActivityStatus(_kickLink is { Linked: true }
                ? $"Kick vinculado: {_kickLink.ChannelSlug}"
                : "La autorización de Kick no se completó.");
        }
        catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException or TaskCanceledException or Win32Exception)
        {
            // Only the four listed exception types are turned into this warning. Any other
            // exception is not handled here.
            MessageBox.Show(this, exception.Message, "No se pudo vincular Kick", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            KickLinkButton.IsEnabled = true;
        }
    }

    private void GroupsMenuButton_Click(object sender, RoutedEventArgs e)
    {
        ShowSection("groups");
    }

    private void AlertsMenuButton_Click(object sender, RoutedEventArgs e)
    {
        ShowSection("alerts");
        // Opening Alerts always lands on the general subsection, whatever subsection was shown
        // last time.
        ShowAlertSection("general");
    }

    private void LayersMenuButton_Click(object sender, RoutedEventArgs e)
    {
        ShowSection("layers");
        // Opening Layers always resets to the ranking subsection.
        ShowLayerSection("ranking");
    }

    private void TtsMenuButton_Click(object sender, RoutedEventArgs e)
    {
        ShowSection(TtsFeatureKey);
    }

    private void LibraryMenuButton_Click(object sender, RoutedEventArgs e)
    {
        ShowSection("library");
    }

    private void SupportMenuButton_Click(object sender, RoutedEventArgs e)
    {
        ShowSection("support");
    }

    private void SubscriptionMenuButton_Click(object sender, RoutedEventArgs e)
    {
        ShowSection("subscription");
    }

    private void OpenSupportLinkButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's `Tag` carries the link. Only absolute URIs pass, so an empty, relative or
        // malformed tag is ignored without any message.
        if (sender is not Button { Tag: string url } || !Uri.TryCreate(url, UriKind.Absolute, out _))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            // A failure to launch the browser is reported in the status line, not in a dialog.
            SetActivityStatus($"No se pudo abrir el navegador: {url}");
        }
    }

    private void RefreshSubscriptionCard()
    {
        // `access` is null while signed out. Every line below maps that null to sign-in prompts
        // and disables copying.
        var access = _accountAccess?.Current;
        SubscriptionCodeText.Text = access?.AccountCode ?? "Inicia sesión para verlo";
        CopyAccountCodeButton.IsEnabled = access != null;

        // The switch arms are checked in order. An administrator therefore reads as Administrator
        // even when `HasFullAccess` is also true.
        SubscriptionPlanText.Text = access switch
        {
            null => "Inicia sesión para ver tu plan.",
            { IsAdministrator: true } => "Tu plan: Administrador.",
            { HasFullAccess: true } => "Tu plan: Acceso total.",
            _ => "Tu plan: Acceso limitado (gratis)."
        };

        // Administrators never get an expiry line, even when `FullAccessUntil` is set. Without a
        // date, the text is emptied and collapsed.
        var expiry = access is { IsAdministrator: false } ? access.FullAccessUntil : null;
        var line = expiry is { } until
            ? ExpiryLine(access!, until, DateTimeOffset.Now, date => date.Value.ToLocalTime().ToString("dd 'de' MMMM 'de' yyyy")!)
            : null;
        SubscriptionExpiryText.Text = line ?? string.Empty;
        SubscriptionExpiryText.Visibility = line == null ? Visibility.Collapsed : Visibility.Visible;
        // The grace period is highlighted in an amber brush. Every other state uses the theme's
        // muted brush.
        SubscriptionExpiryText.Foreground = access is { InGrace: true }
            ? new SolidColorBrush(Color.FromRgb(255, 179, 71))
            : (SolidColorBrush)FindResource("MutedTextBrush");
    }

    // Frase sobre el vencimiento del acceso total: vigente, por vencer, o en gracia.
    private static string ExpiryLine(
        AccountAccessSnapshot access,
        DateTimeOffset until,
        DateTimeOffset now,
        Func<DateTimeOffset?, string> date)
    {
        // Grace is checked first, so its text wins regardless of the other flags. Lost access
        // without grace only reports the expired date.
        if (access.InGrace)
        {
            return $"Venció el {date(until)}. Días de gracia hasta el {date(access.GraceUntil)}: renueva para no perder el acceso.";
        }

        if (!access.HasFullAccess)
        {
            return $"Tu acceso total venció el {date(until)}.";
        }

        // Partial days round up. With 36 hours left, 1.5 becomes 2 ("quedan 2 días"). With 2 hours
        // left, about 0.08 becomes 1 ("queda 1 día"). An expiry already past while access is still
        // full gives 0 or less, which shows "vence hoy".
        var remaining = (int)Math.Ceiling((until - now).TotalDays);
        var due = remaining <= 0 ? "vence hoy" : remaining == 1 ? "queda 1 día" : $"quedan {remaining} días";
        return $"Vence el {date(until)} ({due}).";
    }

    private void CopyPaypalEmailButton_Click(object sender, RoutedEventArgs e)
    {
        System.Windows.Clipboard.SetText(PaypalEmail);
        ShowSaveConfirmation("Correo de PayPal copiado");
    }

    private void CopyAccountCodeButton_Click(object sender, RoutedEventArgs e)
    {
        // No account code exists while signed out, so nothing is copied and no confirmation
        // appears.
        var code = _accountAccess?.Current?.AccountCode;
        if (string.IsNullOrEmpty(code))
        {
            return;
        }

        System.Windows.Clipboard.SetText(code);
        ShowSaveConfirmation("Código copiado");
    }

    private void RefreshPublicLinks()
    {
        GeneralAlertsPanel.RefreshPublicUrl();
        ChallengeAlertsPanel.RefreshPublicUrl();
        RefreshLayerUrls();
    }

    private void ApplyLeaderboardSettingsToControls()
    {
        // Without account limits the upper bound defaults to 20. `Clamp` keeps the shown count
        // between 1 and that bound: a stored 50 with a limit of 10 shows 10, and a stored 0 shows
        // 1.
        var maxEntries = ActiveAccountLimits?.RankingEntries ?? 20;
        DonorsTitleTextBox.Text = _leaderboardSettings.Donors.Title;
        DonorsCountInput.Value = Math.Clamp(_leaderboardSettings.Donors.VisibleCount, 1, maxEntries);
        DonorsAvatarsCheckBox.IsChecked = _leaderboardSettings.Donors.ShowAvatars;
        // Only "Right" (case-insensitive) selects index 1. Any other stored value, including an
        // empty one, shows as left-aligned.
        DonorsAlignmentComboBox.SelectedIndex = string.Equals(_leaderboardSettings.Donors.Alignment, "Right", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

        LikesTitleTextBox.Text = _leaderboardSettings.Likes.Title;
        LikesCountInput.Value = Math.Clamp(_leaderboardSettings.Likes.VisibleCount, 1, maxEntries);
        LikesAvatarsCheckBox.IsChecked = _leaderboardSettings.Likes.ShowAvatars;
        LikesAlignmentComboBox.SelectedIndex = string.Equals(_leaderboardSettings.Likes.Alignment, "Right", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

        RefreshLayerUrls();
    }

    private void RefreshLayerUrls()
    {
        // Returns when the URL text boxes are not available yet, so calls made before the layout
        // exists do nothing.
        if (DonorsUrlTextBox == null)
        {
            return;
        }

        DonorsUrlTextBox.Text = _publicUrls.PublicLayerUrl(LeaderboardKind.Donors);
        LikesUrlTextBox.Text = _publicUrls.PublicLayerUrl(LeaderboardKind.Likes);
        LastFollowerUrlTextBox.Text = _publicUrls.PublicLastActivityUrl(LastActivityKind.Follower);
        LastGifterUrlTextBox.Text = _publicUrls.PublicLastActivityUrl(LastActivityKind.Gifter);
        LastLikeUrlTextBox.Text = _publicUrls.PublicLastActivityUrl(LastActivityKind.Like);
        LastShareUrlTextBox.Text = _publicUrls.PublicLastActivityUrl(LastActivityKind.Share);
        LastChatterUrlTextBox.Text = _publicUrls.PublicLastActivityUrl(LastActivityKind.Chatter);
        LastSubscriberUrlTextBox.Text = _publicUrls.PublicLastActivityUrl(LastActivityKind.Subscriber);
        VictoryBarUrlTextBox.Text = _publicUrls.PublicVictoryBarUrl();
        // The victory bar and the unified victory view show the same public URL.
        VictoryUnifiedUrlTextBox.Text = _publicUrls.PublicVictoryBarUrl();
        WinGoalUrlTextBox.Text = _publicUrls.PublicWinGoalUrl();
        // These two boxes are checked separately, because they may be absent even when the rest
        // are present.
        if (CongratulationsUrlTextBox != null)
        {
            CongratulationsUrlTextBox.Text = _publicUrls.PublicCongratulationsUrl();
        }
        if (FreeMediaUrlTextBox != null)
        {
            FreeMediaUrlTextBox.Text = _publicUrls.PublicFreeMediaUrl();
        }
        TtsPanel?.RefreshPublicUrl();
    }

    private void RefreshLeaderboards()
    {
        // Unlike the controls path, there is no default cap here. Without limits, the stored count
        // passes through unchanged.
        var maxEntries = ActiveAccountLimits?.RankingEntries;
        // `with` copies the configuration, so only the overlay gets the capped count. For example,
        // stored 25 with a limit of 10 sends 10, while `_leaderboardSettings` keeps 25.
        var donors = _leaderboardSettings.Donors with
        {
            VisibleCount = Math.Min(_leaderboardSettings.Donors.VisibleCount, maxEntries ?? _leaderboardSettings.Donors.VisibleCount)
        };
        var likes = _leaderboardSettings.Likes with
        {
            VisibleCount = Math.Min(_leaderboardSettings.Likes.VisibleCount, maxEntries ?? _leaderboardSettings.Likes.VisibleCount)
        };

        _overlayServer.UpdateLeaderboard(LeaderboardKind.Donors, donors, _leaderboards.Snapshot(LeaderboardKind.Donors, donors.VisibleCount));
        _overlayServer.UpdateLeaderboard(LeaderboardKind.Likes, likes, _leaderboards.Snapshot(LeaderboardKind.Likes, likes.VisibleCount));
        ScheduleLiveRankingLists();
    }

    private void ScheduleLiveRankingLists()
    {
        // The timer is created once, on first use. Its tick stops it before refreshing, so each
        // start gives exactly one refresh.
        if (_liveRankingTimer == null)
        {
            _liveRankingTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _liveRankingTimer.Tick += (_, _) =>
            {
                _liveRankingTimer.Stop();
                RefreshLiveRankingLists();
            };
        }

        // A running timer is not restarted. Many updates within 500 ms all share the one refresh
        // due about 500 ms after the first update, which makes this a throttle rather than a
        // sliding delay.
        if (!_liveRankingTimer.IsEnabled)
        {
            _liveRankingTimer.Start();
        }
    }

    // Conteo en vivo (todos los espectadores) de donadores y Me gusta.
    private void RefreshLiveRankingLists()
    {
        FillLiveRankingList(LeaderboardKind.Donors, _leaderboardSettings.Donors.ShowAvatars, DonorsLiveList, DonorsLiveCountText);
        FillLiveRankingList(LeaderboardKind.Likes, _leaderboardSettings.Likes.ShowAvatars, LikesLiveList, LikesLiveCountText);
    }

    private void FillLiveRankingList(LeaderboardKind kind, bool showAvatars, ItemsControl list, TextBlock countText)
    {
        // `SnapshotAll` returns every entry, not the capped count sent to the overlay. These lists
        // therefore show all viewers.
        var entries = _leaderboards.SnapshotAll(kind);
        var likes = kind == LeaderboardKind.Likes;
        // The initial is the first text element, not the first `char`. An emoji or a letter with a
        // combining mark is therefore kept whole, and an empty name shows "?".
        list.ItemsSource = entries.Select(entry => new LiveRankingRow(
            entry.Position,
            entry.DisplayName,
            string.IsNullOrEmpty(entry.DisplayName)
                ? "?"
                : StringInfo.GetNextTextElement(entry.DisplayName).ToUpperInvariant(),
            showAvatars ? LiveRankingAvatar(entry.AvatarUrl) : null,
            entry.Value.ToString("N0", RankingCulture),
            entry.Position == 1,
            likes,
            showAvatars)).ToList();
        // An empty snapshot shows a waiting message. Otherwise the viewer count is formatted with
        // digit grouping.
        countText.Text = entries.Count == 0
            ? "En vivo · Esperando eventos del LIVE…"
            : $"En vivo · {entries.Count:N0} espectador(es)";
    }

    private ImageSource? LiveRankingAvatar(string url)
    {
        // A blank or non-absolute URL gets no image, so the row has a null avatar.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // Images are cached by the exact URL string. A repeated viewer reuses the same
        // `BitmapImage` instead of loading it again on each 500 ms refresh.
        if (_liveRankingAvatars.TryGetValue(url, out var existing))
        {
            return existing;
        }

        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.UriSource = uri;
        // Decoding at 96 pixels wide keeps the memory per avatar small. `OnLoad` keeps the decoded
        // pixels once loading finishes.
        image.DecodePixelWidth = 96;
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.EndInit();
        _liveRankingAvatars[url] = image;
        return image;
    }

    private void ApplyLastActivitySettingsToControls()
    {
        LastFollowerTitleTextBox.Text = _lastActivitySettings.FollowerTitle;
        LastGifterTitleTextBox.Text = _lastActivitySettings.GifterTitle;
        LastLikeTitleTextBox.Text = _lastActivitySettings.LikeTitle;
        LastShareTitleTextBox.Text = _lastActivitySettings.ShareTitle;
        LastChatterTitleTextBox.Text = _lastActivitySettings.ChatterTitle;
        LastSubscriberTitleTextBox.Text = _lastActivitySettings.SubscriberTitle;
    }

    private LastActivitySettings ReadLastActivitySettings()
    {
        // The raw text of all six boxes goes through `Normalize` before it is used as the stored
        // settings.
        return new LastActivitySettings(
            LastFollowerTitleTextBox.Text,
            LastGifterTitleTextBox.Text,
            LastLikeTitleTextBox.Text,
            LastShareTitleTextBox.Text,
            LastChatterTitleTextBox.Text,
            LastSubscriberTitleTextBox.Text).Normalize();
    }

    private void RefreshLastActivities()
    {
        foreach (var kind in LastActivityKinds.All)
        {
            RefreshLastActivity(kind);
        }
    }

    private void RefreshLastActivity(LastActivityKind kind)
    {
        // Only the first N kinds, in the order of `LastActivityKinds.All`, are visible, where N is
        // `RecentEntries`. With a limit of 3, the fourth and later kinds still get their title but
        // receive a null snapshot. Without limits, every kind is visible.
        var visibleKinds = LastActivityKinds.All.Take(ActiveAccountLimits?.RecentEntries ?? LastActivityKinds.All.Count);
        var isVisible = visibleKinds.Contains(kind);
        _overlayServer.UpdateLastActivity(
            kind,
            _lastActivitySettings.Title(kind),
            isVisible ? _lastActivities.Snapshot(kind) : null);
    }

    private void SaveLastActivitySettings()
    {
        // The order matters: read, persist, then write the normalized values back into the boxes
        // so they show what was stored, and only then push to the overlays. If `Save` throws, the
        // in-memory settings are already replaced; callers catch the exception.
        _lastActivitySettings = ReadLastActivitySettings();
        _lastActivitySettingsService.Save(_lastActivitySettings);
        ApplyLastActivitySettingsToControls();
        RefreshLastActivities();
    }

    private void SaveLastActivitySettingsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SaveLastActivitySettings();
            SetActivityStatus("Descripciones de Últimos guardadas");
            ShowSaveConfirmation("Descripciones guardadas");
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, $"No se pudieron guardar las descripciones.\n\n{exception.Message}", "Últimos", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CopyLastActivityUrlButton_Click(object sender, RoutedEventArgs e)
    {
        // Copying requires the public sources to be ready, and that check runs before the tag is
        // even parsed.
        if (!EnsurePublicSourcesReady())
        {
            return;
        }

        if (sender is not Button { Tag: string tag } || !LastActivityKinds.TryParse(tag, out var kind))
        {
            return;
        }

        System.Windows.Clipboard.SetText(_publicUrls.PublicLastActivityUrl(kind));
        SetActivityStatus($"URL de {_lastActivitySettings.Title(kind)} copiada");
        ShowSaveConfirmation("Enlace copiado");
    }

    private void TestLastActivityButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag } || !LastActivityKinds.TryParse(tag, out var kind))
        {
            return;
        }

        try
        {
            // The current titles are saved first, so the sample appears under the text now in the
            // boxes. Only the tested kind is refreshed.
            SaveLastActivitySettings();
            _lastActivities.SetSample(kind);
            RefreshLastActivity(kind);
            SetActivityStatus($"Datos de prueba enviados a {_lastActivitySettings.Title(kind)}");
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, $"No se pudo probar la capa.\n\n{exception.Message}", "Últimos", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ResetLastActivitiesButton_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(this, "¿Deseas limpiar los cinco espectadores recientes?", "Últimos", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // Clears every kind at once, then pushes the emptied snapshots to all overlays.
        _lastActivities.Reset();
        RefreshLastActivities();
        SetActivityStatus("Capas de Últimos reiniciadas");
    }

    private void SaveLeaderboardsButton_Click(object sender, RoutedEventArgs e)
    {
        // A blank title falls back to a default. Any other title is trimmed.
        var donorTitle = string.IsNullOrWhiteSpace(DonorsTitleTextBox.Text) ? "Principales donadores" : DonorsTitleTextBox.Text.Trim();
        var likeTitle = string.IsNullOrWhiteSpace(LikesTitleTextBox.Text) ? "Principales de Me gusta" : LikesTitleTextBox.Text.Trim();
        // The field is replaced before saving. If `Save` throws, the new values stay in memory
        // even though they were not persisted.
        _leaderboardSettings = new LeaderboardSettings(
            new LeaderboardConfiguration(
                donorTitle,
                RankingCountToSave(_leaderboardSettings.Donors.VisibleCount, DonorsCountInput.Value),
                DonorsAvatarsCheckBox.IsChecked == true,
                SelectedAlignment(DonorsAlignmentComboBox)),
            new LeaderboardConfiguration(
                likeTitle,
                RankingCountToSave(_leaderboardSettings.Likes.VisibleCount, LikesCountInput.Value),
                LikesAvatarsCheckBox.IsChecked == true,
                SelectedAlignment(LikesAlignmentComboBox)));

        try
        {
            _leaderboardSettingsService.Save(_leaderboardSettings);
            RefreshLeaderboards();
            SetActivityStatus("Configuración de capas guardada");
            ShowSaveConfirmation("Configuración de capas guardada");
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, $"No se pudo guardar la configuración.\n\n{exception.Message}", "Capas", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private int RankingCountToSave(int previous, int selected)
    {
        var maxEntries = ActiveAccountLimits?.RankingEntries;
        // Without limits, the selected count is stored as chosen.
        if (maxEntries is not { } maximum)
        {
            return selected;
        }

        // A count larger than the current limit survives a save when the input still shows the
        // clamped maximum. For example, previous 50, maximum 20 and selected 20 keep 50. Otherwise
        // the selection is capped: previous 10 with selected 30 and maximum 20 stores 20.
        return previous > maximum && selected == maximum
            ? previous
            : Math.Min(selected, maximum);
    }

    private static string SelectedAlignment(System.Windows.Controls.ComboBox comboBox)
    {
        // Anything other than a `ComboBoxItem` tagged "Right", including no selection, is saved as
        // "Left".
        return comboBox.SelectedItem is ComboBoxItem { Tag: string value } && value == "Right"
            ? "Right"
            : "Left";
    }

    private void TestLeaderboardsButton_Click(object sender, RoutedEventArgs e)
    {
        // Saving runs first through the save handler. If it fails, its warning appears, but the
        // sample data is still added and pushed.
        SaveLeaderboardsButton_Click(sender, e);
        _leaderboards.AddSampleData();
        RefreshLeaderboards();
        SetActivityStatus("Datos de prueba enviados a las capas");
    }

    private void ResetLeaderboardsButton_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(this, "¿Deseas borrar el conteo actual de donadores y Me gusta?", "Reiniciar rankings", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // Clears both rankings, then republishes them.
        _leaderboards.Reset();
        RefreshLeaderboards();
        SetActivityStatus("Rankings de la transmisión reiniciados");
    }

    private void CopyLayerUrlButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsurePublicSourcesReady())
        {
            return;
        }

        if (sender is not Button { Tag: string tag })
        {
            return;
        }

        // Any tag other than "donors" copies the likes layer URL.
        System.Windows.Clipboard.SetText(_publicUrls.PublicLayerUrl(tag == "donors" ? LeaderboardKind.Donors : LeaderboardKind.Likes));
        ShowSaveConfirmation("Enlace copiado");
    }

    private void ShowAlertSectionButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string section })
        {
            ShowAlertSection(section);
        }
    }

    private void ShowAlertSection(string section)
    {
        // Only the challenges key shows the challenge panel. Any other section tag shows the
        // general alerts.
        var showChallenges = section == ChallengesFeatureKey;
        GeneralAlertsPanel.Visibility = showChallenges ? Visibility.Collapsed : Visibility.Visible;
        ChallengeAlertsPanel.Visibility = showChallenges ? Visibility.Visible : Visibility.Collapsed;
        var selected = new SolidColorBrush(Color.FromRgb(47, 129, 247));
        var normal = new SolidColorBrush(Color.FromRgb(34, 39, 46));
        IndependentAlertsMenuButton.Background = showChallenges ? normal : selected;
        ChallengeAlertsMenuButton.Background = showChallenges ? selected : normal;
    }

    private void ShowLayerSectionButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string section })
        {
            ShowLayerSection(section);
        }
    }

    /// <summary>
    /// Shows exactly one layer panel and highlights its menu button. Any section name not matched
    /// below, including "ranking", falls through to the ranking panel, which is the default.
    /// </summary>
    private void ShowLayerSection(string section)
    {
        var victories = section == "victories";
        var winGoal = section == "win";
        var congratulations = section == "congratulations";
        var lastActivity = section == "latest";
        var freeMedia = section == "media";
        var ranking = !(victories || winGoal || congratulations || lastActivity || freeMedia);
        RankingLayersPanel.Visibility = ranking ? Visibility.Visible : Visibility.Collapsed;
        LastActivityLayersPanel.Visibility = lastActivity ? Visibility.Visible : Visibility.Collapsed;
        VictoryLayersPanel.Visibility = victories ? Visibility.Visible : Visibility.Collapsed;
        WinGoalLayersPanel.Visibility = winGoal ? Visibility.Visible : Visibility.Collapsed;
        CongratulationsLayersPanel.Visibility = congratulations ? Visibility.Visible : Visibility.Collapsed;
        FreeMediaLayersPanel.Visibility = freeMedia ? Visibility.Visible : Visibility.Collapsed;
        var selected = new SolidColorBrush(Color.FromRgb(47, 129, 247));
        var normal = new SolidColorBrush(Color.FromRgb(34, 39, 46));
        RankingLayerMenuButton.Background = ranking ? selected : normal;
        LastActivityLayerMenuButton.Background = lastActivity ? selected : normal;
        VictoryLayerMenuButton.Background = victories ? selected : normal;
        WinGoalLayerMenuButton.Background = winGoal ? selected : normal;
        CongratulationsLayerMenuButton.Background = congratulations ? selected : normal;
        FreeMediaLayerMenuButton.Background = freeMedia ? selected : normal;
    }

}
