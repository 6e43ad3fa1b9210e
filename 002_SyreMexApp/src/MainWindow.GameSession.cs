/*
 * Runs the game side of a live session: it starts and stops a game delivery session, test-fires an
 * assignment's commands against a game connector, makes sure that connector is up before either
 * happens, and loads and saves the window's configuration. Starting a session checks its
 * preconditions, readies the connector, then opens an unbounded channel that a single
 * ProcessGameDeliveryQueueAsync loop drains until StopGameSession completes and cancels it. Tests
 * use their own long-lived channel, except PvZ, which is delivered inline one by one.
 * _queuedGameDeliveries is shared by both paths and changed with Interlocked. _runningTests tracks
 * the test batches of each assignment. SetActivityStatus keeps the last calm message so
 * CalmActivityStatus can restore it.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Threading;
using SyreMex.App.ViewModels;
using SyreMex.App.Services;
using SyreMex.Core.Live;

namespace SyreMex.App;

public partial class MainWindow
{
    /// <summary>
    /// Acts as a toggle: while a session runs it stops it, otherwise it walks a chain of checks
    /// that each explain the problem and return. Cheap local checks come before the access check
    /// and the network health check.
    /// </summary>
    private async void GameSessionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_gameSessionActive)
        {
            StopGameSession("Envío de eventos al juego detenido por el usuario");
            return;
        }

        if (!EnsureGamesAvailable())
        {
            return;
        }

        // Game delivery needs a connected live account, since the session only forwards live
        // events.
        if (ActiveBridge.State != LiveConnectionState.Connected)
        {
            MessageBox.Show(this, "Primero conecta una cuenta que tenga un TikTok LIVE activo.", "TikTok no conectado", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Only the first group flagged IsOperating is used; LoadState makes sure such a group
        // exists whenever the list is not empty.
        var group = _groups.FirstOrDefault(item => item.IsOperating);
        if (group is null)
        {
            MessageBox.Show(this, "Selecciona un grupo operativo antes de activar el juego.", "Grupo requerido", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A plan limit counts groups by their position in the list. With Groups = 2, the third
        // group (index 2) is refused but stays saved. A null limit object means no restriction.
        if (ActiveAccountLimits?.Groups is { } plannedGroups
            && _groups.IndexOf(group) >= plannedGroups)
        {
            MessageBox.Show(
                this,
                $"El acceso limitado sólo activa los primeros {plannedGroups} grupos. El grupo seleccionado permanece guardado.",
                "Grupo fuera del límite",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // A group with no entry in the map and a group with an empty list are both refused.
        if (!_assignmentsByGroup.TryGetValue(group.Id, out var assignments) || assignments.Count == 0)
        {
            MessageBox.Show(this, $"El grupo '{group.Name}' no tiene asignaciones.", "Asignaciones requeridas", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!GameConnectorClientFactory.IsSupported(group.GameKey))
        {
            MessageBox.Show(this, "Este juego todavía no tiene un conector compatible.", "Juego no compatible", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // The button stays disabled across the awaits so a second click cannot start a
            // parallel activation. The finally re-enables it on every exit, including the early
            // returns.
            GameSessionButton.IsEnabled = false;
            if (!await EnsureOperationalAccessAsync("activar el juego"))
            {
                return;
            }
            // ── Comprobación y arranque automático del bridge ──
            var health = await EnsureGameConnectorReadyAsync(group);
            // PvZ is accepted even when not Ready, as long as the game itself reports ready. The
            // session then starts and the status says it is waiting for a match.
            var pvzBridgeWaitingForScene = group.GameKey == "pvz_fusion"
                && health.GameReady == true;
            if (!health.Ready && !pvzBridgeWaitingForScene)
            {
                MessageBox.Show(this, health.Message, "Juego no preparado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Any leftover token source is disposed before it is replaced; a normal stop has
            // already nulled it.
            _gameSessionCancellation?.Dispose();
            var cancellation = new CancellationTokenSource();
            _gameSessionCancellation = cancellation;
            // Single reader because exactly one ProcessGameDeliveryQueueAsync loop drains it;
            // several writers because deliveries are enqueued from independent tasks. Synchronous
            // continuations are off so a writer never runs the reader's work inline.
            _gameDeliveryQueue = Channel.CreateUnbounded<QueuedGameDelivery>(new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false,
                AllowSynchronousContinuations = false
            });
            // Per-session counters are reset so nothing from a previous session carries over into
            // this one.
            _queuedGameDeliveries = 0;
            _lastBBR2DeliveryAt = DateTimeOffset.MinValue;
            _activeGameSessionKey = group.GameKey;
            if (GameConnectorClientFactory.IsRobloxGame(group.GameKey))
            {
                _roblox.ActiveGameKey = group.GameKey;
            }
            // Fire-and-forget; the loop is ended by the token that StopGameSession cancels.
            _ = ProcessGameDeliveryQueueAsync(_gameDeliveryQueue.Reader, cancellation.Token);
            // The flag is set only after the queue and its reader exist, so a stop always finds
            // something to tear down.
            _gameSessionActive = true;
            RefreshGameSessionButton();
            var status = pvzBridgeWaitingForScene && health.SceneReady != true
                ? $"PvZ activo, esperando una partida · {group.Name} · entrega directa sin FIFO"
                : $"Envío al juego activo · {group.Name} · {EffectiveAssignmentCount(assignments.Count)} asignación(es) activas";
            SetActivityStatus(status);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, $"No se pudo comprobar el juego.\n\n{exception.Message}",
                "No se pudo activar el juego", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            GameSessionButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Teardown order matters. Clearing the flag and completing the writer stops new work first.
    /// Cancelling then ends the reader and any waiting deliveries, and only after that are the
    /// source disposed and the fields nulled.
    /// </summary>
    private void StopGameSession(string status)
    {
        _gameSessionActive = false;
        _gameDeliveryQueue?.Writer.TryComplete();
        _gameSessionCancellation?.Cancel();
        _gameSessionCancellation?.Dispose();
        _gameSessionCancellation = null;
        _gameDeliveryQueue = null;
        // The counter is reset with Interlocked because the producers increment it the same way.
        Interlocked.Exchange(ref _queuedGameDeliveries, 0);
        _activeGameSessionKey = null;
        // With the counter back at zero, any BBR2 backlog warning is cleared.
        SetBBR2QueueWarning(0);
        // Detiene el conector SÓLO si este proceso lo arrancó. Si ya estaba
        // en ejecución al pulsar el botón, no se toca.
        _marioKartConnectorProcess.StopOwnedProcess();
        // Each connector is stopped independently; a connector this process did not start is left
        // alone.
        _bbr2ConnectorProcess.StopOwnedProcess();
        _crashConnectorProcess.StopOwnedProcess();
        _strikersConnectorProcess.StopOwnedProcess();
        RefreshGameSessionButton();
        SetActivityStatus(status);
    }

    private void RefreshGameSessionButton()
    {
        // The label and paint both follow _gameSessionActive, so call this after every change to
        // that flag.
        GameSessionButton.Content = _gameSessionActive ? "Detener juego" : "Activar juego";
        PaintActionButton(GameSessionButton, _gameSessionActive);
    }

    /// <summary>
    /// Creates the test channel and its reader loop lazily, once, and reuses them for every later
    /// test. This lets tests run with no active session. StopGameSession does not touch this queue
    /// or its token source.
    /// </summary>
    private Channel<QueuedGameDelivery> EnsureTestDeliveryQueue()
    {
        if (_testDeliveryQueue is not null)
        {
            return _testDeliveryQueue;
        }

        var cancellation = new CancellationTokenSource();
        var queue = Channel.CreateUnbounded<QueuedGameDelivery>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        });
        _testDeliveryCancellation = cancellation;
        _testDeliveryQueue = queue;
        _ = ProcessGameDeliveryQueueAsync(queue.Reader, cancellation.Token);
        return queue;
    }

    private async void TestAssignmentButton_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag carries the row; rows with no commands do nothing.
        if (sender is not Button { Tag: AssignmentListItem assignment } || assignment.Commands.Count == 0)
        {
            return;
        }

        if (!EnsureGamesAvailable())
        {
            return;
        }

        // Same plan rule as for groups, applied to the row's position in the current group's list.
        if (ActiveAccountLimits?.AssignmentsPerGroup is { } plannedAssignments
            && _activeAssignments.IndexOf(assignment) >= plannedAssignments)
        {
            MessageBox.Show(
                this,
                $"Esta asignación permanece guardada, pero está fuera de las {plannedAssignments} asignaciones activas del acceso limitado.",
                "Asignación inactiva por el plan",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Tests use the group currently shown on screen, not the operating group.
        if (_activeGroup is null || !GameConnectorClientFactory.IsSupported(_activeGroup.GameKey))
        {
            MessageBox.Show(this, "Este juego todavía no tiene un conector compatible.", "Juego no compatible", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var group = _activeGroup;
        var isPvZ = group.GameKey == "pvz_fusion";
        var totalActions = assignment.EventQuantity;
        // This client is created only to read MinimumIntervalMs and is disposed when the method
        // ends.
        using var intervalClient = GameConnectorClientFactory.Create(group.GameKey, group.ConnectorBaseUrl);
        // The connector's minimum gap applies only when there are gaps. For example, IntervalMs
        // 50, a minimum of 200 and 3 actions give 200 ms; with 1 action the 50 stays but is never
        // waited.
        var effectiveIntervalMs = totalActions > 1
            ? Math.Max(intervalClient.MinimumIntervalMs, assignment.IntervalMs)
            : assignment.IntervalMs;
        // A row can have several batches in flight. Yes adds another batch, No cancels every
        // pending batch for the row, and Cancel or closing the dialog does nothing.
        if (_runningTests.TryGetValue(assignment.Id, out var existingBatches) && existingBatches.Count > 0)
        {
            var repeat = MessageBox.Show(
                this,
                $"Esta fila ya se está probando.\n\nSí: añade otras {totalActions} acciones a la cola, como un regalo repetido en el LIVE.\nNo: detiene lo que le quede pendiente a esta fila.",
                "Prueba en curso",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);
            if (repeat == MessageBoxResult.No)
            {
                foreach (var batchCancellation in existingBatches.ToArray())
                {
                    // Each cancelled batch later removes itself from the list in its own finally
                    // block.
                    batchCancellation.Cancel();
                }
                return;
            }

            if (repeat != MessageBoxResult.Yes)
            {
                return;
            }
        }

        var testButton = (Button)sender;
        // Every press gets its own token source in the row's list. The button reads «Probando…»
        // until the last batch of that row finishes.
        var testCancellation = new CancellationTokenSource();
        if (!_runningTests.TryGetValue(assignment.Id, out var batches))
        {
            _runningTests[assignment.Id] = batches = [];
        }
        batches.Add(testCancellation);
        testButton.Content = "Probando…";
        testButton.ToolTip = "Pulsa para repetir la tanda o detener lo pendiente";
        var results = new List<string>();
        var delivered = 0;
        var stopped = false;
        try
        {
            // ── Comprobación y arranque automático del bridge (botón probar) ──
            var health = await EnsureGameConnectorReadyAsync(group);
            if (!health.Ready)
            {
                MessageBox.Show(this, health.Message, "Conector no disponible", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Test events carry the fixed display name DLG.
            var liveTestEvent = TestOverlayEvent(assignment) with { DisplayName = "DLG" };
            // PvZ deliveries are sent and awaited strictly in sequence. DelayMs is waited once
            // before the first delivery.
            if (isPvZ)
            {
                // Fusión tiene un único procesador de comandos. No puede
                // participar en la cola compartida de BBR2, Mario Strikers ni Roblox.
                using var pvzClient = new PvZGameClient(group.ConnectorBaseUrl);
                if (assignment.DelayMs > 0) await Task.Delay(assignment.DelayMs, testCancellation.Token);

                for (var appearance = 1; appearance <= totalActions; appearance++)
                {
                    // A random command is picked for each appearance, so the same command can
                    // repeat.
                    var command = assignment.Commands[Random.Shared.Next(assignment.Commands.Count)];
                    var deliveryId = Guid.NewGuid();
                    // Each delivery gets a fresh GUID as its identifier.
                    var result = await pvzClient.DeliverQueuedAsync(command, deliveryId.ToString("D"), liveTestEvent, testCancellation.Token);
                    if (result.Success) delivered++;
                    results.Add(
                        $"{appearance}/{totalActions} · {command.Name}: {(result.Success ? "confirmada" : result.Unknown ? "resultado incierto" : "no ejecutada")} · {result.Status ?? "sin estado"} · {result.Message}");
                    // Sin esta espera, un «mazo de inicio ×100» inundaría el
                    // juego de repeticiones seguidas. El intervalo actúa como
                    // hueco entre cada copia, igual que en una tanda real.
                    if (appearance < totalActions && effectiveIntervalMs > 0)
                    {
                        await Task.Delay(effectiveIntervalMs, testCancellation.Token);
                    }
                }
            }
            else
            {
                // Other games schedule every delivery up front with a due time, then await their
                // outcomes in order.
                var queue = EnsureTestDeliveryQueue();
                // Due times form a timeline. With DelayMs 1000, an interval of 200 and 3 actions,
                // deliveries fall due at +1000, +1200 and +1400 ms.
                var dueAt = DateTimeOffset.UtcNow.AddMilliseconds(assignment.DelayMs);
                var pending = new List<(
                    int Appearance,
                    AssignmentCommandItem Command,
                    Task<GameDeliveryOutcome> Task,
                    int SuccessCount)>();
                // El «combo de mazo» de Battle converge las entregas EXACTAS
                // (las que se añaden de una vez, como un regalo con
                // repeat_count) en UN SOLO evento de cliente: según Roblox
                // Studio el servidor rechaza dos eventos del mismo cliente en el
                // mismo frame. Las entregas sueltas no participan: conservan su
                // hueco de frame entre sí. PVZ y BBR2 también se quedan FUERA.
                var battleExactRows = group.GameKey == "roblox_batalla"
                    ? RobloxBridge.CollapseBattleCombo(assignment.Commands, totalActions)
                    : null;
                // When Battle rows are collapsed, the loop runs once per collapsed row instead of
                // once per action.
                var appearanceCount = battleExactRows?.Count ?? totalActions;
                for (var appearance = 1; appearance <= appearanceCount; appearance++)
                {
                    var command = battleExactRows is null
                        ? assignment.Commands[Random.Shared.Next(assignment.Commands.Count)]
                        : battleExactRows[appearance - 1].Command;
                    // A collapsed row without a command falls back to a random pick.
                    if (command is null)
                    {
                        command = assignment.Commands[Random.Shared.Next(assignment.Commands.Count)];
                    }
                    // Un paquete colapsado representa YA «lote × repetición».
                    var successCount = battleExactRows?[appearance - 1].Count ?? 1;
                    if (appearance > 1) dueAt = dueAt.AddMilliseconds(effectiveIntervalMs);
                    // BBR2 commands that bypass the queue are scheduled directly with a weight of
                    // 1 and never touch the queued counter.
                    if (group.GameKey == "bbr2"
                        && BBR2GameClient.SkipsDeliveryQueue(command.Key))
                    {
                        pending.Add((
                            appearance,
                            command,
                            DeliverBBR2DirectWhenDueAsync(
                                group,
                                command,
                                liveTestEvent,
                                Guid.NewGuid().ToString("D"),
                                dueAt,
                                testCancellation.Token),
                            1));
                        continue;
                    }
                    // Continuations run asynchronously so the queue loop completing this outcome
                    // does not run this handler's code inline.
                    var outcome = new TaskCompletionSource<GameDeliveryOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // Counted before enqueueing so RefreshGameDeliveryQueueStatus already includes
                    // these deliveries.
                    Interlocked.Increment(ref _queuedGameDeliveries);
                    // Roblox games receive a viewer event built from the command key instead of
                    // the plain test event.
                    var deliveryEvent = GameConnectorClientFactory.IsRobloxGame(group.GameKey)
                        ? RobloxTestViewerEvent(liveTestEvent, command.Key)
                        : liveTestEvent;
                    // Fire-and-forget: the helper waits until dueAt before writing to the channel,
                    // and the queue processor completes the outcome.
                    _ = EnqueueGameDeliveryWhenDueAsync(queue.Writer,
                        new QueuedGameDelivery(group, command, deliveryEvent, Guid.NewGuid().ToString("D"), dueAt,
                            testCancellation.Token, outcome, successCount),
                        testCancellation.Token);
                    pending.Add((appearance, command, outcome.Task, successCount));
                }

                RefreshGameDeliveryQueueStatus();
                foreach (var item in pending)
                {
                    // A null outcome is treated as a stopped delivery and is left out of the
                    // results.
                    var outcome = await item.Task;
                    if (outcome is null)
                    {
                        stopped = true;
                        continue;
                    }

                    if (outcome.Success) delivered += item.SuccessCount;
                    // Collapsed rows are labelled with their multiplier, for example «Name ×5».
                    var commandLabel = item.SuccessCount > 1 ? $"{item.Command.Name} ×{item.SuccessCount}" : item.Command.Name;
                    results.Add(
                        $"{item.Appearance}/{appearanceCount} · {commandLabel}: {(outcome.Success ? "confirmada" : outcome.Unknown ? "resultado incierto" : "no ejecutada")} · {outcome.Status ?? "sin estado"} · {outcome.Message}");
                }
            }
        }
        catch (OperationCanceledException) when (testCancellation.IsCancellationRequested)
        {
            stopped = true;
        }
        catch (Exception exception)
        {
            // On error the method returns before logging and status, but the finally block still
            // cleans up this batch.
            MessageBox.Show(this, "La prueba se detuvo sin bloquear la interfaz.\n\n" + exception.Message,
                "Error de prueba", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        finally
        {
            // The batch leaves the list first. The button and the map entry reset only when it was
            // the row's last batch.
            batches.Remove(testCancellation);
            if (batches.Count == 0)
            {
                _runningTests.Remove(assignment.Id);
                testButton.Content = "Probar";
                testButton.ToolTip = null;
            }
            // Disposed only after removal, so a later No answer cannot call Cancel on a disposed
            // source.
            testCancellation.Dispose();
        }

        // Results are logged only after a completed or stopped run.
        foreach (var result in results)
        {
            _activityLogService.Append($"Prueba {assignment.EventName} · {result}");
        }
        // delivered is weighted by SuccessCount, so it is reported against totalActions rather
        // than against the number of rows.
        SetActivityStatus(stopped
            ? $"Prueba detenida: {delivered}/{totalActions} confirmadas."
            : $"Prueba {assignment.EventName}: {delivered}/{totalActions} confirmadas.");
    }

    // ── Comprobación + arranque automático del bridge de un juego ──
    private async Task<ConnectorHealth> EnsureGameConnectorReadyAsync(GroupListItem group, CancellationToken cancellationToken = default)
    {
        // MKDD: aplica PrimeSpawn + el modo de bloques ANTES del primer health
        // check. Si están correctos y el bridge sigue vivo, Ready llega aquí y
        // no se reiniciará; si exige reinicio, el siguiente paso arranca uno.
        if (group.GameKey == "mario_kart")
        {
            // Mario Kart's block mode is applied before any health check. A failure returns a
            // not-ready result with its message and never contacts the connector.
            var cubeMode = _marioKartCubeMode.Configure(
                group.DirectoryPath, group.MarioKartPlayWithoutItemBoxes);
            if (!cubeMode.Success)
            {
                return new ConnectorHealth(false, null, null, null, cubeMode.Message, null, null);
            }
        }

        // The health-check client is disposed before any connector process is started.
        using (var client = GameConnectorClientFactory.Create(group.GameKey, group.ConnectorBaseUrl))
        {
            var health = await client.CheckHealthAsync(cancellationToken);
            if (health.Ready)
            {
                // A ready BBR2 or Strikers connector still goes through its group-specific
                // preparation; other games return the health result as-is.
                return group.GameKey switch
                {
                    "bbr2" => await PrepareBBR2GroupAsync(group, cancellationToken, health),
                    "mario_strikers" => await PrepareStrikersGroupAsync(group, cancellationToken, health),
                    _ => health
                };
            }
            // Only these four games can be started from here; any other game's failed health
            // result is returned unchanged.
            if (group.GameKey is not ("mario_kart" or "bbr2" or "crash_bandicoot" or "mario_strikers")) return health;
        }

        if (group.GameKey == "mario_strikers")
        {
            SetActivityStatus("Iniciando StrikersConnector…");
            // Strikers is prepared only when the freshly started connector reports ready.
            var started = await _strikersConnectorProcess.EnsureStartedAsync(group.ConnectorBaseUrl, cancellationToken);
            return started.Ready ? await PrepareStrikersGroupAsync(group, cancellationToken, started) : started;
        }
        if (group.GameKey == "crash_bandicoot")
        {
            // Versión transitoria: el puente Crash necesita PCSX-Redux-LiveGame
            // abierto y con el disco cargado; el usuario lo abre con el botón
            // «Abrir PCSX-Redux» y no se arranca ni se cierra desde aquí.
            if (!await _pcsxReduxLauncher.IsReadyAsync(cancellationToken))
            {
                return new ConnectorHealth(false, null, "emulator_not_ready", null,
                    "PCSX-Redux no está listo. Ábrelo con el botón «Abrir PCSX-Redux» de la pantalla del grupo y carga el disco de Crash Bandicoot.",
                    null, null);
            }
            SetActivityStatus("Iniciando CrashConnector…");
            return await _crashConnectorProcess.EnsureStartedAsync(group.ConnectorBaseUrl, cancellationToken);
        }
        if (group.GameKey == "mario_kart")
        {
            SetActivityStatus("Iniciando el conector portable de Mario Kart…");
            return await _marioKartConnectorProcess.EnsureStartedAsync(
                group.DirectoryPath,
                group.ConnectorBaseUrl,
                cancellationToken);
        }
        // By elimination the only game left here is BBR2, which is started and then prepared like
        // the ready path.
        SetActivityStatus("Iniciando BBR2Connector…");
        var bbr2 = await _bbr2ConnectorProcess.EnsureStartedAsync(
            group.DirectoryPath, group.ConnectorBaseUrl, cancellationToken);
        return bbr2.Ready
            ? await PrepareBBR2GroupAsync(group, cancellationToken, bbr2)
            : bbr2;
    }

    private void DeleteAssignmentButton_Click(object sender, RoutedEventArgs e)
    {
        // Removing the row also refreshes the count and the empty panel, then persists the change.
        if (sender is Button { Tag: AssignmentListItem item })
        {
            _activeAssignments.Remove(item);
            RefreshAssignmentState();
            SaveState();
        }
    }

    private void LoadState()
    {
        // Each loaded group and its assignment list are registered under the group's Id.
        var loaded = _stateService.Load();
        foreach (var item in loaded.Groups)
        {
            _groups.Add(item.Group);
            _assignmentsByGroup[item.Group.Id] = item.Assignments;
        }

        // Guarantees an operating group whenever groups exist by marking the first one.
        if (!_groups.Any(group => group.IsOperating) && _groups.Count > 0)
        {
            _groups[0].IsOperating = true;
        }

        // A null handle list is treated as empty.
        foreach (var handle in loaded.RecentTikTokHandles ?? Array.Empty<string>())
        {
            _recentTikTokHandles.Add(handle);
        }

        if (_recentTikTokHandles.Count > 0)
        {
            // The first stored handle prefills both handle text boxes.
            TikTokHandleTextBox.Text = _recentTikTokHandles[0];
            TikTokHandleEntryBox.Text = _recentTikTokHandles[0];
        }

        ActiveLivePlatform.Current = loaded.Platform;
        // Kick maps to index 1; every other platform maps to index 0.
        PlatformComboBox.SelectedIndex = ActiveLivePlatform.Current == LivePlatform.Kick ? 1 : 0;
        ApplyPlatformToTopBar();
        // Calls the state handler directly so the UI matches the bridge's current state without
        // waiting for an event.
        LiveBridge_StateChanged(this, ActiveBridge.State);

        EmptyGroupsPanel.Visibility = _groups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        GroupsListBox.Visibility = _groups.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        if (loaded.Warning is not null)
        {
            // The warning waits for Loaded so the message box has a visible owner window.
            Loaded += (_, _) => MessageBox.Show(this, loaded.Warning, "Configuración no cargada", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SaveState(bool showError = true)
    {
        // Plan visuals are refreshed and the active group's count is synced before anything is
        // written.
        RefreshPlanAvailabilityVisuals();
        if (_activeGroup is not null)
        {
            _activeGroup.AssignmentCount = _activeAssignments.Count;
        }

        var result = _stateService.Save(_groups, _assignmentsByGroup, _recentTikTokHandles, ActiveLivePlatform.Current);
        // Passing showError as false saves quietly and ignores failures.
        if (!result.Success && showError)
        {
            MessageBox.Show(this, "No se pudo guardar la configuración.\n\n" + result.Error,
                "Error al guardar", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RefreshAssignmentState()
    {
        // Uses the singular form only for exactly one assignment.
        AssignmentCountText.Text = _activeAssignments.Count == 1
            ? "1 asignación"
            : $"{_activeAssignments.Count} asignaciones";

        EmptyAssignmentsPanel.Visibility = _activeAssignments.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        AssignmentsListBox.Visibility = _activeAssignments.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SetActivityStatus(string message)
    {
        LastEventText.Text = message;
        // Problem messages do not overwrite _lastCalmStatus, so CalmActivityStatus can return to
        // the last normal text. Every message is logged.
        if (!IsProblemMessage(message))
        {
            _lastCalmStatus = message;
        }

        ApplyActivityStatusStyle(IsProblemMessage(message));
        _activityLogService.Append(message);
    }

    private void ReportBridgeDiagnostic(ILiveEventBridge? origin, string message)
    {
        // Diagnostics reach the screen only while the bridge is connecting, connected or faulted;
        // in any other state, or with a null origin, they are only logged.
        if (origin?.State is LiveConnectionState.Connecting or LiveConnectionState.Connected or LiveConnectionState.Faulted)
        {
            SetActivityStatus(message);
            return;
        }

        _activityLogService.Append(message);
    }

    private void CalmActivityStatus()
    {
        // Does nothing unless a problem is on screen, in which case it restores the last calm
        // message and its normal style.
        if (!_activityStatusProblem)
        {
            return;
        }

        LastEventText.Text = _lastCalmStatus;
        ApplyActivityStatusStyle(false);
    }
}
