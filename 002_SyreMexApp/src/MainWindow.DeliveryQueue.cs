/*
 * Handles the queue that delivers game commands, and the window's group management.
 * EnqueueGameDeliveryWhenDueAsync waits until a delivery is due and writes it into a channel.
 * ProcessGameDeliveryQueueAsync reads the channel and runs one delivery at a time. Each delivery
 * passes through only one of these two paths: either the enqueue task or the consumer loop
 * completes its Completion and decrements the shared _queuedGameDeliveries counter. The counter
 * drives the status line and the BBR2 warning banner, which are always updated through the
 * Dispatcher. BBR2 deliveries can also skip the channel through DeliverBBR2DirectWhenDueAsync. The
 * rest of the file publishes overlay alerts, builds test events, and handles the group list
 * buttons.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Windows;
using System.Threading;
using System.Threading.Channels;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using SyreMex.App.Services;
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;

namespace SyreMex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns one cached client per base URL string, so callers that pass the same URL share a
    /// single instance. The lock keeps the lookup and the insert together when two threads ask for
    /// the same new URL at once.
    /// </summary>
    private PvZGameClient SharedPvZClient(string baseUrl)
    {
        lock (_pvzClients)
        {
            if (!_pvzClients.TryGetValue(baseUrl, out var client))
                _pvzClients[baseUrl] = client = new(baseUrl);
            return client;
        }
    }

    /// <summary>
    /// Sends a BBR2 command directly with a fresh client that is disposed afterwards, after waiting
    /// until scheduledFor. It returns null only when the caller's token was cancelled. Any other
    /// exception is logged and becomes a failed outcome with status "client_exception", marked as
    /// unknown.
    /// </summary>
    private async Task<GameDeliveryOutcome?> DeliverBBR2DirectWhenDueAsync(
        GroupListItem group,
        AssignmentCommandItem command,
        NormalizedLiveEvent liveEvent,
        string requestId,
        DateTimeOffset scheduledFor,
        CancellationToken cancellationToken)
    {
        try
        {
            // A scheduled time in the past gives a negative delay, so the delivery runs at once. A
            // time two seconds ahead waits two seconds, or less if the token fires first.
            var delay = scheduledFor - DateTimeOffset.UtcNow;
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, cancellationToken);

            using var client = new BBR2GameClient(group.ConnectorBaseUrl);
            var direct = await client.DeliverQueuedAsync(command, requestId, liveEvent, cancellationToken);
            _activityLogService.Append(direct.Success
                ? $"BBR2 directo - {requestId} · {command.Key} · {direct.Message}"
                : $"BBR2 directo ! {requestId} · {command.Key} · {direct.Status ?? "sin estado"} · {direct.Message}");
            return new GameDeliveryOutcome(direct.Success, direct.Unknown, direct.Status, direct.Message);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Null means cancelled rather than failed, so callers can tell a stopped delivery
            // apart from a reported result.
            return null;
        }
        catch (Exception exception)
        {
            _activityLogService.Append($"BBR2 directo ! {requestId} · {command.Key} · {exception.GetType().Name}: {exception.Message}");
            return new GameDeliveryOutcome(false, true, "client_exception", exception.Message);
        }
    }

    private async Task EnqueueGameDeliveryWhenDueAsync(
        ChannelWriter<QueuedGameDelivery> writer,
        QueuedGameDelivery delivery,
        CancellationToken cancellationToken)
    {
        // Records whether the channel now owns the delivery. After a successful write the consumer
        // loop completes and releases it. Before that point, the finally block below does.
        var written = false;
        try
        {
            var delay = delivery.ScheduledFor - DateTimeOffset.UtcNow;
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, cancellationToken);
            // WriteAsync can itself wait when the channel cannot accept more items; cancellation
            // during that wait also counts as not written.
            await writer.WriteAsync(delivery, cancellationToken);
            written = true;
            if (delivery.Group.GameKey == "bbr2")
                _activityLogService.Append($"BBR2 FIFO + {delivery.RequestId} · {delivery.Command.Key} · {Volatile.Read(ref _queuedGameDeliveries)} pendiente(s)");
            else if (delivery.Group.GameKey == "pvz_fusion")
                _activityLogService.Append($"PvZ FIFO + {delivery.RequestId} · {delivery.Command.Key} · {Volatile.Read(ref _queuedGameDeliveries)} pendiente(s)");
            RefreshGameDeliveryQueueStatus();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception)
        {
            _activityLogService.Append($"FIFO ! {delivery.RequestId} · no se pudo programar {delivery.Command.Key} · {exception.GetType().Name}: {exception.Message}");
        }
        finally
        {
            // An unwritten delivery is completed with null and removed from the pending count, so
            // anything awaiting Completion does not hang and the counter does not stay inflated.
            if (!written)
            {
                delivery.Completion?.TrySetResult(null);
                ReleaseQueuedGameDelivery();
                RefreshGameDeliveryQueueStatus();
            }
        }
    }

    /// <summary>
    /// A single consumer processes deliveries strictly in channel order, awaiting each one before
    /// reading the next. The queue token ends the loop quietly. A delivery's own token, linked to
    /// the queue token, stops only that delivery.
    /// </summary>
    private async Task ProcessGameDeliveryQueueAsync(ChannelReader<QueuedGameDelivery> reader, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var delivery in reader.ReadAllAsync(cancellationToken))
            {
                GameDeliveryOutcome? outcome = null;
                // The linked source exists only when the delivery carries its own token. It is
                // disposed at the end of each iteration.
                using var perDelivery = delivery.Cancellation is { } token
                    ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, token)
                    : null;
                try
                {
                    outcome = await ExecuteQueuedGameDeliveryAsync(delivery, perDelivery?.Token ?? cancellationToken);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // This cancellation came from the delivery's own token, because the queue
                    // token is not cancelled. The item is dropped and the loop goes on. If the
                    // queue token is cancelled, the exception skips this catch and ends the loop,
                    // but the finally below still runs.
                    _activityLogService.Append(delivery.Group.GameDisplayName + " · " + delivery.Command.Key + " · prueba detenida; la cola continúa");
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Other failures leave the outcome null and only update the status line, so
                    // one bad item does not stop the rest of the queue.
                    SetGameDeliveryQueueMessage("Elemento de la cola detenido de forma segura: " + exception.Message);
                }
                finally
                {
                    // Runs for every delivery the loop read, including a failed or cancelled one;
                    // the outcome is null in those cases.
                    delivery.Completion?.TrySetResult(outcome);
                    ReleaseQueuedGameDelivery();
                    RefreshGameDeliveryQueueStatus();
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
    }

    /// <summary>
    /// Returns true only when the status differs from the last one stored for this game and command
    /// pair, comparing ordinally. A null status is stored as "sin estado". Example: "timeout" then
    /// "timeout" for "bbr2:x" returns true, then false; a later "ok" returns true again.
    /// </summary>
    private bool RememberDeliveryOutcome(string gameKey, string commandKey, string? status)
    {
        var key = gameKey + ":" + commandKey;
        var value = status ?? "sin estado";
        lock (_lastDeliveryOutcome)
        {
            if (_lastDeliveryOutcome.TryGetValue(key, out var previous) &&
                string.Equals(previous, value, StringComparison.Ordinal))
                return false;
            _lastDeliveryOutcome[key] = value;
            return true;
        }
    }

    /// <summary>
    /// Clearing the entry makes the next RememberDeliveryOutcome call for this pair return true
    /// whatever the status.
    /// </summary>
    private void ForgetDeliveryOutcome(string gameKey, string commandKey)
    {
        lock (_lastDeliveryOutcome)
            _lastDeliveryOutcome.Remove(gameKey + ":" + commandKey);
    }

    /// <summary>
    /// Lists the statuses that each game treats as worth keeping queued. Matching is exact and
    /// case-sensitive. A null status, or any other game key, gives false.
    /// </summary>
    private static bool ShouldKeepQueued(string gameKey, GameDeliveryResult result) => gameKey switch
    {
        "bbr2" => result.Status is "slot_occupied" or "player_not_found" or "memory_not_ready"
            or "connection_error" or "address_not_resolved" or "write_validation_failed" or "timeout",
        "pvz_fusion" => result.Status is "health_not_ready" or "connection_error" or "board_not_ready"
            or "queue_full" or "shutting_down" or "timeout" or "in_progress",
        _ => false
    };

    /// <summary>
    /// Decrements the pending counter without ever taking it below zero. If another thread changes
    /// the value between the read and CompareExchange, the loop reads again and retries. Example: 3
    /// becomes 2, while 0 returns with no change.
    /// </summary>
    private void ReleaseQueuedGameDelivery()
    {
        int current;
        do
        {
            current = Volatile.Read(ref _queuedGameDeliveries);
            if (current <= 0)
                return;
        }
        while (Interlocked.CompareExchange(ref _queuedGameDeliveries, current - 1, current) != current);
    }

    private void RefreshGameDeliveryQueueStatus()
    {
        // Clamps to zero so a negative counter never shows. The BBR2 banner is refreshed before
        // the PvZ early return, so it stays current in every case.
        var pending = Math.Max(0, Volatile.Read(ref _queuedGameDeliveries));
        SetBBR2QueueWarning(pending);
        if (string.Equals(_activeGameSessionKey, "pvz_fusion", StringComparison.OrdinalIgnoreCase))
        { SetGameDeliveryQueueMessage("PvZ: entrega directa activa · sin FIFO"); return; }
        var label = string.Equals(_activeGameSessionKey, "pvz_fusion", StringComparison.OrdinalIgnoreCase)
            ? "entidades PvZ"
            : "potenciadores";
        // Zero pending shows the queue as processed; otherwise the count is shown.
        SetGameDeliveryQueueMessage(pending == 0
            ? "Cola de " + label + " procesada"
            : $"Cola de {label}: {pending} pendiente(s)");
    }

    /// <summary>
    /// Callers may run on pool threads, so the banner change is posted to the UI thread when
    /// needed. InvokeAsync is not awaited, so the change can land slightly later.
    /// </summary>
    private void SetBBR2QueueWarning(int pending)
    {
        if (Dispatcher.CheckAccess()) ApplyBBR2QueueWarning(pending);
        else Dispatcher.InvokeAsync(() => ApplyBBR2QueueWarning(pending));
    }

    /// <summary>
    /// Shows the banner only during an active BBR2 session with at least one pending item, and
    /// picks one of three tiers. Example: pending 1 below both thresholds reads "Cola BBR2: 1
    /// pendiente", and pending 2 adds the plural "s".
    /// </summary>
    private void ApplyBBR2QueueWarning(int pending)
    {
        var active = _gameSessionActive &&
                     string.Equals(_activeGameSessionKey, "bbr2", StringComparison.OrdinalIgnoreCase);
        if (!active || pending == 0)
        {
            BBR2QueueWarningBorder.Visibility = Visibility.Collapsed;
            return;
        }

        // Critical counts as warning too, so the nested conditionals check it first.
        var critical = pending >= BBR2QueueCriticalThreshold;
        var warning = critical || pending >= BBR2QueueWarningThreshold;
        BBR2QueueWarningText.Text = critical
            ? $"⚠ Cola BBR2 crítica: {pending:N0} pendientes"
            : warning
                ? $"⚠ Cola BBR2 creciendo: {pending:N0} pendientes"
                : $"Cola BBR2: {pending:N0} pendiente{(pending == 1 ? string.Empty : "s")}";
        // Text, background and border brushes follow the same three-tier choice. New brushes are
        // created on every call.
        BBR2QueueWarningText.Foreground = new SolidColorBrush(critical
            ? System.Windows.Media.Color.FromRgb(0xFF, 0xB0, 0xAB)
            : warning
                ? System.Windows.Media.Color.FromRgb(0xF2, 0xCC, 0x60)
                : System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF));
        BBR2QueueWarningBorder.Background = new SolidColorBrush(critical
            ? System.Windows.Media.Color.FromRgb(0x35, 0x17, 0x1A)
            : warning
                ? System.Windows.Media.Color.FromRgb(0x2B, 0x24, 0x14)
                : System.Windows.Media.Color.FromRgb(0x1F, 0x24, 0x2B));
        BBR2QueueWarningBorder.BorderBrush = new SolidColorBrush(critical
            ? System.Windows.Media.Color.FromRgb(0xF8, 0x51, 0x49)
            : warning
                ? System.Windows.Media.Color.FromRgb(0xD2, 0x99, 0x22)
                : System.Windows.Media.Color.FromRgb(0x30, 0x36, 0x3D));
        BBR2QueueWarningBorder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Posts to the UI thread in the same way as SetBBR2QueueWarning, since queue callbacks arrive
    /// from background tasks.
    /// </summary>
    private void SetGameDeliveryQueueMessage(string message)
    {
        if (Dispatcher.CheckAccess()) SetActivityStatus(message);
        else Dispatcher.InvokeAsync(() => SetActivityStatus(message));
    }

    private void PublishAssignmentMedia(
        AssignmentListItem assignment,
        NormalizedLiveEvent liveEvent,
        AssignmentCommandItem? command = null,
        long? likeTotal = null)
    {
        // Returns without publishing anything when the assignment has neither alert nor sound
        // enabled.
        if (!assignment.AlertEnabled && !assignment.SoundEnabled) return;
        // La prueba pausa el resto un instante para que siempre se vean ambas señales.
        if (assignment.AlertEnabled && liveEvent.ActorSessionId == "overlay-test" &&
            _tts.Settings.AudioCoordination == TtsAudioCoordination.Mix)
            _tts.DeferFor(TimeSpan.FromMilliseconds(assignment.AlertDurationMs + 250));
        // Without an explicit command the first configured one is used. With none, the name falls
        // back to the entity display name.
        command ??= assignment.Commands.FirstOrDefault();
        var viewer = string.IsNullOrWhiteSpace(liveEvent.DisplayName) ? "Espectador" : liveEvent.DisplayName;
        var commandName = command?.Name ?? assignment.EntityDisplayName;
        var presentation = LiveAlertEventPresentation.Resolve(
            assignment.EventType, assignment.EventName, assignment.EventImageUrl,
            assignment.MinimumCoins, assignment.MaximumCoins, liveEvent,
            CatalogService.LoadGiftsForActivePlatform());
        // Each placeholder is replaced in turn, ignoring case under the current culture. A null
        // alert text becomes an empty message.
        var texto = (assignment.AlertText ?? string.Empty)
            .Replace("{usuario}", viewer, StringComparison.CurrentCultureIgnoreCase)
            .Replace("{evento}", presentation.Name, StringComparison.CurrentCultureIgnoreCase)
            .Replace("{cantidad}", assignment.EventQuantity.ToString(), StringComparison.CurrentCultureIgnoreCase)
            .Replace("{entidad}", commandName, StringComparison.CurrentCultureIgnoreCase)
            .Replace("{mensaje}", liveEvent.Message ?? string.Empty, StringComparison.CurrentCultureIgnoreCase);
        var mediaPath = assignment.PickRandomAlertMediaPath();
        var avatar = liveEvent.AvatarUri?.ToString()
                     ?? (liveEvent.ActorSessionId == "overlay-test" ? "/assets/test-avatar.svg" : null);
        // Like and TapBatch use the running like total when given, otherwise the threshold with a
        // minimum of 1. The long total is capped before the cast, so 5,000,000,000 becomes
        // int.MaxValue. Other events use the event quantity with a minimum of 1.
        var quantity = assignment.EventType is "Like" or "TapBatch"
            ? (int)Math.Min(int.MaxValue, likeTotal ?? Math.Max(1, assignment.LikeThreshold))
            : Math.Max(1, liveEvent.Quantity);
        _overlayServer.Publish(new AlertLiveMessage(
            assignment.Id, assignment.AlertEnabled, texto, assignment.AlertDurationMs,
            assignment.SoundEnabled, assignment.SoundFilePath, assignment.SoundVolume, assignment.SoundDelayMs,
            avatar, presentation.ImagePath,
            AlertChannels.Game(EffectiveGameAlertChannel(assignment.GameAlertChannel)), mediaPath,
            null,
            null, null, false, assignment.AlertShowAvatar, assignment.AlertPosition, assignment.AlertSize,
            assignment.AlertEnterAnimation, assignment.AlertExitAnimation,
            viewer, assignment.EventType, presentation.Name, quantity,
            Math.Max(liveEvent.Coins, assignment.MinimumCoins), liveEvent.Message));
    }


    /// <summary>
    /// Builds a synthetic event for previewing an assignment. Its actor id "overlay-test" is what
    /// PublishAssignmentMedia checks to defer speech and use the test avatar.
    /// </summary>
    private static NormalizedLiveEvent TestOverlayEvent(AssignmentListItem assignment)
    {
        // The result is ignored. An event type name that does not parse case-sensitively leaves
        // the enum's default value.
        Enum.TryParse<LiveEventType>(assignment.EventType, out var type);
        return new(Guid.NewGuid(), type, assignment.EventId,
            assignment.EventType is "Like" or "TapBatch" ? Math.Max(1, assignment.LikeThreshold) : 1,
            assignment.EventType == "Coins" ? Math.Max(1, assignment.MinimumCoins) : 0,
            true, "overlay-test", "Usuario de prueba", null,
            string.IsNullOrWhiteSpace(assignment.ChatMessage) ? "Mensaje de prueba" : assignment.ChatMessage,
            DateTimeOffset.Now, false, null, false, false, false);
    }

    /// <summary>
    /// For "queue_priority" a random roster member who is inside is reused, so the test acts on a
    /// real viewer. Otherwise each call gets a new numbered viewer from an atomic counter; if the
    /// counter was 4, the viewer is "prueba-dlg-5" shown as "Prueba 5".
    /// </summary>
    private NormalizedLiveEvent RobloxTestViewerEvent(NormalizedLiveEvent sample, string commandKey)
    {
        if (string.Equals(commandKey, "queue_priority", StringComparison.Ordinal) &&
            _roblox.Roster.Inside() is { Count: > 0 } inside)
        {
            var member = inside[Random.Shared.Next(inside.Count)];
            return sample with { ActorSessionId = member.Viewer, DisplayName = member.Name, UserHandle = member.Viewer };
        }
        var number = Interlocked.Increment(ref _robloxTestViewers);
        var name = "prueba-dlg-" + number;
        return sample with { ActorSessionId = name, DisplayName = $"Prueba {number}", UserHandle = name };
    }

    /// <summary>
    /// With an account limit the channel is clamped into 1..limit, so configured 5 with limit 2
    /// gives 2 and configured 0 gives 1. Without a limit the configured value passes through.
    /// </summary>
    private int EffectiveGameAlertChannel(int configured) =>
        ActiveAccountLimits?.GameAlertChannels is { } limit
            ? Math.Clamp(configured, 1, limit)
            : configured;

    private void NewGroupButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureCapacity(_groups.Count, ActiveAccountLimits?.Groups, "grupos")) return;
        var dialog = new NewGroupWindow { Owner = this };
        if (dialog.ShowDialog() == true && dialog.CreatedGroup != null)
        {
            if (!EnsureGamesAvailable()) return;
            // The number counts existing groups of the same game, so two of them already present
            // gives the new group suffix 3.
            var number = _groups.Count(group => group.GameKey == dialog.CreatedGroup.GameKey) + 1;
            dialog.CreatedGroup.Name = $"{dialog.CreatedGroup.GameDisplayName} {number}";
            // Becomes the operating group only when no other group operates, which keeps at most
            // one operating.
            dialog.CreatedGroup.IsOperating = !_groups.Any(group => group.IsOperating);
            _groups.Add(dialog.CreatedGroup);
            _assignmentsByGroup[dialog.CreatedGroup.Id] = new ObservableCollection<AssignmentListItem>();
            EmptyGroupsPanel.Visibility = Visibility.Collapsed;
            GroupsListBox.Visibility = Visibility.Visible;
            OpenGroup(dialog.CreatedGroup);
            SaveState(true);
        }
    }

    private void GroupOperatingRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton { Tag: GroupListItem selected }) return;
        // Groups past the plan's limit, by list position, stay saved but cannot operate; the check
        // is undone and nothing else changes.
        if (ActiveAccountLimits?.Groups is { } limit &&
            limit > 0 &&
            _groups.IndexOf(selected) >= limit)
        {
            MessageBox.Show(this, $"Este grupo permanece guardado, pero está fuera de los {limit} grupos activos del acceso limitado.", "Grupo inactivo por el plan", MessageBoxButton.OK, MessageBoxImage.Information);
            selected.IsOperating = false;
            return;
        }
        // Switching to a different group stops the running session first, because that session
        // belongs to the previous operating group.
        if (_gameSessionActive &&
            !_groups.Any(group => group.Id == selected.Id && group.IsOperating))
            StopGameSession("Sesión de juego detenida: cambió el grupo operativo");
        foreach (var group in _groups) group.IsOperating = group.Id == selected.Id;
        SetActivityStatus("Grupo operativo: " + selected.Name);
        SaveState(true);
    }

    private void GroupNameTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox { DataContext: GroupListItem group } textBox) return;
        // A blank name falls back to the game display name. The text box is rewritten so it shows
        // the trimmed, stored value.
        group.Name = string.IsNullOrWhiteSpace(textBox.Text) ? group.GameDisplayName : textBox.Text.Trim();
        textBox.Text = group.Name; SaveState(true);
    }

    private void DeleteGroupButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: GroupListItem group }) return;
        if (MessageBox.Show(this, $"Se eliminará el grupo '{group.Name}' y sus {group.AssignmentCount} asignaciones.\n\n¿Está seguro de eliminar este grupo?", "Eliminar grupo", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Read before removal, because the session stop and the promotion below depend on it.
        var wasOperating = group.IsOperating;
        if (wasOperating && _gameSessionActive) StopGameSession("Sesión de juego detenida: se eliminó el grupo operativo");
        _groups.Remove(group);
        _assignmentsByGroup.Remove(group.Id);
        if (_activeGroup?.Id == group.Id)
        {
            _activeGroup = null;
            _activeAssignments = new ObservableCollection<AssignmentListItem>();
        }
        // Promotes the first remaining group so that an operating group still exists after
        // deleting the operating one.
        if (wasOperating && _groups.Count > 0) _groups[0].IsOperating = true;
        EmptyGroupsPanel.Visibility = _groups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        GroupsListBox.Visibility = _groups.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        SaveState(true);
    }

    private void DuplicateGroupButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: GroupListItem source }) return;
        if (!EnsureCapacity(_groups.Count, ActiveAccountLimits?.Groups, "grupos")) return;
        // The copy takes the source's settings but never operates. Its assignments are cloned, up
        // to the per-group limit when one is set above zero.
        var copy = new GroupListItem(Guid.NewGuid(), source.Name + " copia", source.GameKey, source.GameDisplayName)
        {
            DirectoryPath = source.DirectoryPath,
            ConnectorBaseUrl = source.ConnectorBaseUrl,
            IsModInstalled = source.IsModInstalled,
            IsModManaged = source.IsModManaged,
            InstalledModVersion = source.InstalledModVersion,
            IsOperating = false,
            MarioKartPlayWithoutItemBoxes = source.MarioKartPlayWithoutItemBoxes
        };
        var maxAssignments = ActiveAccountLimits?.AssignmentsPerGroup is { } assignmentLimit && assignmentLimit > 0
            ? assignmentLimit
            : int.MaxValue;
        var assignments = _assignmentsByGroup.TryGetValue(source.Id, out var original)
            ? new ObservableCollection<AssignmentListItem>(original.Take(maxAssignments).Select(assignment => assignment.Clone()))
            : new ObservableCollection<AssignmentListItem>();
        copy.AssignmentCount = assignments.Count;
        // Inserted directly after the source so the copy appears next to it.
        _groups.Insert(_groups.IndexOf(source) + 1, copy);
        _assignmentsByGroup[copy.Id] = assignments;
        EmptyGroupsPanel.Visibility = Visibility.Collapsed; GroupsListBox.Visibility = Visibility.Visible;
        SetActivityStatus($"Grupo duplicado: {copy.Name} · {assignments.Count} asignación(es)"); SaveState(true);
    }

    /// <summary>The public hostname that Roblox servers pair with, once the public address answers.</summary>
    private string? PublicHost() => _publicUrls.IsReady ? _publicUrls.Hostname : null;

    private void OpenGroupButton_Click(object sender, RoutedEventArgs e) { if (sender is Button { Tag: GroupListItem group }) OpenGroup(group); }

    private void ConfigureGameButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: GroupListItem group }) return;
        // Roblox games open their own window. ActiveGameKey changes only when no session runs, so
        // editing does not replace a running game. An empty entry URL is passed as null.
        if (GameConnectorClientFactory.IsRobloxGame(group.GameKey))
        {
            // El bridge es único. No arrancarlo al editar y sustituir un parque activo.
            if (!_gameSessionActive) _roblox.ActiveGameKey = group.GameKey;
            var entryUrl = group.GameKey == "roblox_parque" ? _publicUrls.PublicRobloxParkUrl() : string.Empty;
            new ConfigureRobloxWindow(group, _roblox, PublicHost(), entryUrl.Length == 0 ? null : entryUrl) { Owner = this }.ShowDialog();
            SaveState(true);
            return;
        }
        var dialog = new ConfigureGameWindow(group, _cloudAuthentication, _bbr2ConnectorProcess) { Owner = this };
        // The path and connector URL change only when the dialog is confirmed with a directory.
        // State is saved either way.
        if (dialog.ShowDialog() == true && dialog.SelectedDirectoryPath != null)
        {
            group.DirectoryPath = dialog.SelectedDirectoryPath; if (dialog.SelectedConnectorBaseUrl != null) group.ConnectorBaseUrl = dialog.SelectedConnectorBaseUrl;
        }
        SaveState(true);
    }
}
