/*
 * Wires the connector together at mod load and then drives it from the game loop.
 * OnInitializeMelon reads preferences and builds a bounded execution queue, one executor per
 * action family, three keyboard arm controllers sharing one execution gate, and a loopback HTTP
 * server that feeds the queue through a coordinator using that same gate. Each frame, OnUpdate
 * refreshes board readiness first, then polls the arm controllers, drains validated actions
 * through the dispatcher, and pumps the overlay and the icon exporter, all on Unity's main thread.
 * Executors reach the game only through factory methods that return null when no board is ready,
 * and they all report outcomes to one shared logger.
 */
using System;
using System.Collections.Generic;
using Il2Cpp;
using MelonLoader;
using PvZFusionConnector.Configuration;
using PvZFusionConnector.Http;
using PvZFusionConnector.Runtime;
using UnityEngine;

namespace PvZFusionConnector
{
    public sealed class ConnectorMod : MelonMod
    {
        private MainThreadDispatcher? _dispatcher;
        private ViewerOverlayManager? _viewerOverlay;
        private AlmanacIconExporter? _almanacIconExporter;
        private ManualArmController? _armController;
        private PlantArmController? _plantArmController;
        private ZombieArmController? _zombieArmController;
        private bool _zombieSignatureValid;
        private ExclusiveArmPoller? _exclusiveArmPoller;
        private LocalHttpServer? _server;

        /// <summary>
        /// Refreshed once per frame in OnUpdate; the other components read it through the passed
        /// snapshot and board accessor delegates.
        /// </summary>
        private readonly GameReadiness _readiness = new GameReadiness(
            message => MelonLogger.Msg(message),
            CurrentLevelType);

        /// <summary>
        /// The coordinator, all three arm controllers, the poller predicates and CurrentMode share
        /// this one gate, so the HTTP path and the keyboard test modes see the same mode value.
        /// </summary>
        private readonly ExecutionGate _executionGate = new ExecutionGate();

        public override void OnInitializeMelon()
        {
            ConnectorPreferences preferences = ConnectorPreferences.Load();
            // The same instance goes to the coordinator, which fills it, and to the dispatcher,
            // which drains it; its capacity comes from preferences.
            var queue = new ExecutionQueue(preferences.QueueCapacity);
            var sunExecutor = new SunActionExecutor(_readiness.TryGetReadyBoardOnMainThread, LogActionResult);
            var plantExecutor = new PlantActionExecutor(CreatePlantApi, LogActionResult);
            var catalogPlantExecutor = new CatalogPlantActionExecutor(CreatePlantApi, LogActionResult, null);
            var zombieExecutor = new ZombieActionExecutor(CreateZombieApi, LogActionResult, null);
            var mowerExecutor = new MowerActionExecutor(CreateMowerApi, LogActionResult);
            _viewerOverlay = new ViewerOverlayManager();
            _almanacIconExporter = new AlmanacIconExporter();
            var coordinator = new ExecutionCoordinator(_executionGate, queue, _readiness.Snapshot);
            _dispatcher = new MainThreadDispatcher(queue, sunExecutor, plantExecutor, zombieExecutor, catalogPlantExecutor, _viewerOverlay, mowerExecutor);

            _armController = new ManualArmController(
                _executionGate,
                _readiness.Snapshot,
                IsControlHeld,
                IsShiftHeld,
                () => Input.GetKeyDown(KeyCode.F8),
                message => MelonLogger.Msg(message));

            _plantArmController = new PlantArmController(
                _executionGate,
                _readiness.Snapshot,
                IsControlHeld,
                IsShiftHeld,
                () => Input.GetKeyDown(KeyCode.F9),
                plantExecutor.ProbeSafeCellOnMainThread,
                message => MelonLogger.Msg(message));

            // The signature check is passed as a lambda, so the controller reads
            // _zombieSignatureValid when it polls, which is after the assignment below has run.
            _zombieArmController = new ZombieArmController(
                _executionGate,
                _readiness.Snapshot,
                IsControlHeld,
                IsShiftHeld,
                () => Input.GetKeyDown(KeyCode.F12),
                zombieExecutor.ProbeSafeRowOnMainThread,
                zombieExecutor.ProbeZombieCountOnMainThread,
                () => _zombieSignatureValid,
                message => MelonLogger.Msg(message));

            _zombieSignatureValid = RuntimeSignatureValidator.HasExpectedZombieSignature();

            // Each target pairs a predicate with a poll call; the poller receives the controllers
            // bound to F8, F9 and F12 in that order.
            _exclusiveArmPoller = new ExclusiveArmPoller(new[]
            {
                new ArmPollTarget(() => _executionGate.Mode != ExecutionMode.ValidatedOnly, () => _armController!.PollOnMainThread()),
                new ArmPollTarget(() => _executionGate.Mode != ExecutionMode.ValidatedOnly, () => _plantArmController!.PollOnMainThread()),
                new ArmPollTarget(() => _executionGate.Mode != ExecutionMode.ValidatedOnly, () => _zombieArmController!.PollOnMainThread())
            });

            // The server is handed the readiness snapshot, the CurrentMode and CurrentLevelType
            // callbacks, and the coordinator, so requests are checked against live game state.
            _server = new LocalHttpServer(preferences, _readiness.Snapshot, CurrentMode, coordinator, null, CurrentLevelType);
            try
            {
                _server.Start();
                MelonLogger.Msg($"PvZ Fusion Connector 0.12.21 listening on loopback port {preferences.Port}; mode=validated_only; attempt_registry_capacity=4096.");
            }
            catch (Exception exception)
            {
                // Only the exception type name is logged; the server is disposed and cleared, so
                // OnDeinitializeMelon skips it, while the queue, dispatcher and arm controllers
                // keep running each frame.
                MelonLogger.Error("PvZ Fusion Connector could not start its local listener: " + exception.GetType().Name + ".");
                _server.Dispose();
                _server = null;
            }
        }

        public override void OnUpdate()
        {
            // Readiness is refreshed before anything else so the polls and dispatch in this frame
            // see the current board state.
            _readiness.RefreshOnMainThread();
            _exclusiveArmPoller?.PollOnMainThread();
            _dispatcher?.PumpValidatedOnly();
            _viewerOverlay?.PumpOnMainThread();
            _almanacIconExporter?.PollOnMainThread();
        }

        public override void OnDeinitializeMelon()
        {
            // The exporter has no Dispose call and is only dropped; the server and overlay are
            // disposed before being cleared so a second shutdown call does nothing.
            _server?.Dispose();
            _server = null;
            _viewerOverlay?.Dispose();
            _viewerOverlay = null;
            _almanacIconExporter = null;
            MelonLogger.Msg("PvZ Fusion Connector stopped.");
        }

        private static bool IsControlHeld()
            => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

        private static bool IsShiftHeld()
            => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        /// <summary>
        /// Picks a log format by action key: plant keys add column, row and plant counts, zombie
        /// keys add row, x, zombie counts and state flags, and mower keys add mower counts and a
        /// diagnostic. Every other key falls through to the sun format, and any null field prints
        /// as unknown.
        /// </summary>
        private static void LogActionResult(ActionExecutionResult result)
        {
            string balanceBefore = result.BalanceBefore?.ToString() ?? "unknown";
            string balanceAfter = result.BalanceAfter?.ToString() ?? "unknown";

            if (result.ActionKey == "pvz_spawn_basic_plant" || ActionCatalog.IsExplicitCatalogPlant(result.ActionKey))
            {
                string column = result.Column?.ToString() ?? "unknown";
                string row = result.Row?.ToString() ?? "unknown";
                string plantsBefore = result.PlantCountBefore?.ToString() ?? "unknown";
                string plantsAfter = result.PlantCountAfter?.ToString() ?? "unknown";
                MelonLogger.Msg(
                    $"Action result: action_key={result.ActionKey}, column={column}, " +
                    $"row={row}, balance_before={balanceBefore}, balance_after={balanceAfter}, " +
                    $"plants_before={plantsBefore}, " +
                    $"plants_after={plantsAfter}, " +
                    $"external_calls={result.ExternalCalls}, result={result.Status}.");
                return;
            }

            if (result.ActionKey == "pvz_spawn_basic_zombie" || ActionCatalog.IsExplicitCatalogZombie(result.ActionKey))
            {
                string row = result.Row?.ToString() ?? "unknown";
                // The R format writes x so that parsing the logged text gives back the same value.
                string positionX = result.PositionX?.ToString("R") ?? "unknown";
                string zombiesBefore = result.ZombieCountBefore?.ToString() ?? "unknown";
                string zombiesAfter = result.ZombieCountAfter?.ToString() ?? "unknown";
                string active = result.EntityActive?.ToString() ?? "unknown";
                string mindControlled = result.IsMindControlled?.ToString() ?? "unknown";
                MelonLogger.Msg(
                    $"Action result: action_key={result.ActionKey}, row={row}, " +
                    $"x={positionX}, " +
                    $"zombies_before={zombiesBefore}, " +
                    $"zombies_after={zombiesAfter}, " +
                    $"active={active}, " +
                    $"mind_controlled={mindControlled}, " +
                    $"external_calls={result.ExternalCalls}, result={result.Status}.");
                return;
            }

            if (ActionCatalog.IsMowerAction(result.ActionKey))
            {
                string mowersBefore = result.MowersBefore?.ToString() ?? "unknown";
                string mowersAfter = result.MowersAfter?.ToString() ?? "unknown";
                string affected = result.AffectedCount?.ToString() ?? "unknown";
                MelonLogger.Msg(
                    $"Action result: action_key={result.ActionKey}, " +
                    $"mowers_before={mowersBefore}, " +
                    $"mowers_after={mowersAfter}, " +
                    $"affected={affected}, result={result.Status}, " +
                    $"diagnostic={result.Diagnostic ?? "none"}.");
                return;
            }

            MelonLogger.Msg(
                $"Action result: action_key=pvz_add_sun_25, balance_before={balanceBefore}, " +
                $"balance_after={balanceAfter}, result={result.Status}.");
        }

        /// <summary>
        /// Reports the gate's mode to the HTTP server: TestConsumed maps to test_consumed,
        /// ArmedTest to the gate's own mode name, and any other mode to validated_only.
        /// </summary>
        private string CurrentMode()
        {
            if (_executionGate.Mode == ExecutionMode.TestConsumed)
            {
                return "test_consumed";
            }

            var armedModes = new List<string>();
            if (_executionGate.Mode == ExecutionMode.ArmedTest)
            {
                armedModes.Add(_executionGate.ModeName());
            }

            return armedModes.Count switch
            {
                0 => "validated_only",
                1 => armedModes[0],
                _ => "invalid_multiple_armed"
            };
        }

        /// <summary>
        /// Any exception while reading or formatting the game's board type yields unknown instead
        /// of reaching the caller.
        /// </summary>
        private static string CurrentLevelType()
        {
            try
            {
                LevelType levelType = GameAPP.theBoardType;
                return levelType.ToString();
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Used by both plant executors each time they need game access; it returns null when no
        /// board is ready and otherwise wraps the current board in a new API object.
        /// </summary>
        private IPlantGameApi? CreatePlantApi()
        {
            if (_readiness.TryGetReadyBoardOnMainThread() is not Board board)
            {
                return null;
            }

            return new RuntimePlantGameApi(board);
        }

        /// <summary>
        /// When the startup signature check failed, zombie access is refused before the board is
        /// even checked, so the zombie executor gets null.
        /// </summary>
        private IZombieGameApi? CreateZombieApi()
        {
            if (!_zombieSignatureValid)
            {
                return null;
            }

            if (_readiness.TryGetReadyBoardOnMainThread() is not Board board)
            {
                return null;
            }

            return new RuntimeZombieGameApi(board);
        }

        /// <summary>
        /// Same pattern as the plant factory: null without a ready board, otherwise a new wrapper
        /// over the current board.
        /// </summary>
        private IMowerGameApi? CreateMowerApi()
        {
            if (_readiness.TryGetReadyBoardOnMainThread() is not Board board)
            {
                return null;
            }

            return new RuntimeMowerGameApi(board);
        }
    }
}
