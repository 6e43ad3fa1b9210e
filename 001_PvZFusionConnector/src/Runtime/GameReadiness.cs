/*
 * Tracks two levels of readiness: whether the needed game types have been found by reflection
 * across the loaded assemblies, and whether a playable board exists right now. RefreshOnMainThread
 * drives both. It scans newly loaded assemblies for the board, plant-creation and optional
 * init-board types until all are found or the attempt limit is reached, then reads the live board
 * and init-board state. The result is published as an immutable snapshot through Volatile, so
 * Snapshot can be called from other threads, while the live board object is handed out only
 * through TryGetReadyBoardOnMainThread. Transitions are logged only when the published value
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace PvZFusionConnector.Runtime;

/// <summary>
/// Local reflection-backed cache for two separate readiness checkpoints.
/// Live game access remains in the main-thread refresh path.
/// </summary>
public sealed class GameReadiness
{
    private readonly IAssemblyCatalog _assemblies;
    private readonly Action<string>? _technicalLog;
    private readonly string _boardTypeName;
    private readonly string _createPlantTypeName;
    private readonly string? _initBoardTypeName;
    private readonly int _maxResolutionAttempts;
    private readonly Func<string?>? _levelType;
    /// <summary>
    /// Assemblies already visited. Each assembly is scanned at most once across all attempts,
    /// including one whose type loading threw.
    /// </summary>
    private readonly HashSet<Assembly> _scannedAssemblies = [];

    private Type? _boardType;
    private Type? _createPlantType;
    private Type? _initBoardType;
    private StaticInstanceAccessor? _boardInstance;
    private StaticInstanceAccessor? _initBoardInstance;
    private InstanceMemberAccessor? _initBoardReady;
    private InstanceMemberAccessor? _initBoardBoard;
    private ReflectionBoardActivityProbe? _boardActivity;
    /// <summary>
    /// Starts all-false, so a first read that is also all-false logs no transition.
    /// </summary>
    private BoardActivityState _lastBoardActivity = new(
        false,
        false,
        false,
        false,
        false,
        false,
        0,
        0,
        false,
        false,
        false,
        false);
    /// <summary>
    /// Exception type of the last logged activity warning. It is cleared after a successful read,
    /// so the same type is logged again after a recovery.
    /// </summary>
    private Type? _lastActivityWarningType;
    /// <summary>
    /// Board instance from the last playable read; null whenever the last read was not playable.
    /// </summary>
    private object? _readyBoard;
    private int _resolutionAttempts;
    private bool _resolutionComplete;
    private GameReadinessSnapshot _snapshot = new(
        GameReady: false,
        SceneReady: false);

    /// <summary>
    /// Public defaults: the runtime assembly catalog, the type names Board, CreatePlant and
    /// InitBoard, and at most 120 resolution attempts.
    /// </summary>
    public GameReadiness(
        Action<string>? technicalLog = null,
        Func<string?>? levelType = null)
        : this(
            new RuntimeAssemblyCatalog(),
            technicalLog,
            "Board",
            "CreatePlant",
            120,
            "InitBoard",
            levelType)
    {
    }

    internal GameReadiness(
        IAssemblyCatalog assemblies,
        Action<string>? technicalLog,
        string boardTypeName,
        string createPlantTypeName,
        int maxResolutionAttempts,
        string? initBoardTypeName = null,
        Func<string?>? levelType = null)
    {
        _assemblies = assemblies;
        _technicalLog = technicalLog;
        _boardTypeName = boardTypeName;
        _createPlantTypeName = createPlantTypeName;
        _initBoardTypeName = initBoardTypeName;
        _maxResolutionAttempts = maxResolutionAttempts;
        _levelType = levelType;
    }

    public GameReadinessSnapshot Snapshot()
    {
        // Pairs with Volatile.Write in PublishIfChanged, so readers on other threads see a fully
        // published record reference.
        return Volatile.Read(ref _snapshot);
    }

    internal int ResolutionAttempts => _resolutionAttempts;

    /// <summary>
    /// Reads live game objects, so it must run on the main thread. Each call spends one resolution
    /// attempt until resolution completes. After 120 calls with the default settings and no
    /// success, scanning stops and GameReady stays false.
    /// </summary>
    public void RefreshOnMainThread()
    {
        if (!_resolutionComplete && _resolutionAttempts < _maxResolutionAttempts)
        {
            ResolveNewAssemblies();
        }

        var gameReady = _resolutionComplete;
        // The board is read only after resolution completes, since the accessors it uses are set
        // during resolution.
        var sceneReady = gameReady && ReadBoardActivity();
        PublishIfChanged(new GameReadinessSnapshot(gameReady, sceneReady));
    }

    private void ResolveNewAssemblies()
    {
        // Counted before scanning, so an attempt that finds nothing new still counts toward the
        // limit.
        _resolutionAttempts++;
        foreach (var assembly in _assemblies.GetAssemblies())
        {
            if (!_scannedAssemblies.Add(assembly))
            {
                continue;
            }

            foreach (var type in GetLoadableTypes(assembly))
            {
                // A Board-named type without a static instance accessor is skipped, so a
                // same-named type in another assembly can still be taken. The activity probe may
                // be null, and ReadBoardActivity then falls back to a non-playable state.
                if (_boardType is null && type.Name == _boardTypeName)
                {
                    var instance = StaticInstanceAccessor.Find(type);
                    if (instance is null)
                    {
                        continue;
                    }

                    _boardType = type;
                    _boardInstance = instance;
                    _boardActivity = ReflectionBoardActivityProbe.TryCreate(type);
                    LogResolved(assembly, type, instance);
                }
                else if (_createPlantType is null && type.Name == _createPlantTypeName)
                {
                    _createPlantType = type;
                    LogResolved(assembly, type, null);
                }
                else if (
                    _initBoardTypeName is not null &&
                    _initBoardType is null &&
                    type.Name == _initBoardTypeName)
                {
                    // The init-board type is accepted only when its static instance and its ready
                    // and board members all resolve; otherwise a later match may still be taken.
                    var instance = StaticInstanceAccessor.Find(type);
                    var ready = InstanceMemberAccessor.Find(type, "ready");
                    var board = InstanceMemberAccessor.Find(type, "board");
                    if (instance is null || ready is null || board is null)
                    {
                        continue;
                    }

                    _initBoardType = type;
                    _initBoardInstance = instance;
                    _initBoardReady = ready;
                    _initBoardBoard = board;
                    LogResolved(assembly, type, instance);
                }
            }
        }

        // When no init-board type name is configured, the lifecycle requirement is waived.
        var requiredLifecycleResolved =
            _initBoardTypeName is null ||
            (_initBoardType is not null && _initBoardInstance is not null &&
             _initBoardReady is not null && _initBoardBoard is not null);
        // CreatePlant is required for GameReady even though readiness never reads it.
        _resolutionComplete =
            _boardType is not null &&
            _createPlantType is not null &&
            _boardInstance is not null &&
            requiredLifecycleResolved;
    }

    /// <summary>
    /// On a ReflectionTypeLoadException the types that did load are kept, because OfType drops the
    /// null entries left by failed ones. Any other exception yields no types, and the assembly
    /// stays marked as scanned.
    /// </summary>
    private IEnumerable<Type> GetLoadableTypes(Assembly assembly)
    {
        try
        {
            return _assemblies.GetTypes(assembly);
        }
        catch (ReflectionTypeLoadException ex)
        {
            _technicalLog?.Invoke(
                $"GameReadiness reflection warning: {ex.GetType().Name}.");
            return ex.Types.OfType<Type>();
        }
        catch (Exception ex)
        {
            _technicalLog?.Invoke(
                $"GameReadiness reflection warning: {ex.GetType().Name}.");
            return [];
        }
    }

    /// <summary>
    /// Decides SceneReady and stores the playable board. Any exception reports a fully non-playable
    /// state.
    /// </summary>
    private bool ReadBoardActivity()
    {
        try
        {
            var initInstancePresent = true;
            var initReady = true;
            var initBoardPresent = true;
            if (_initBoardTypeName is not null)
            {
                var initBoard = _initBoardInstance!.Read();
                initInstancePresent = initBoard is not null;
                initReady = initBoard is not null && _initBoardReady!.Read(initBoard) is true;
                initBoardPresent = initBoard is not null && _initBoardBoard!.Read(initBoard) is not null;
                var challengeBoard = IsChallengeBoard();
                // && binds tighter than ||, so a missing init instance or init board always
                // blocks, while init not being ready blocks only outside Challenge levels. For
                // example, ready false on a Challenge level with instance and board present
                // continues to the board read.
                if (!initInstancePresent || !initBoardPresent || !initReady && !challengeBoard)
                {
                    // Reports whether the Board instance exists, but marks the board fields false
                    // without reading the board itself.
                    var unavailableState = new BoardActivityState(
                        _boardInstance!.Read() is not null,
                        false,
                        false,
                        false,
                        false,
                        false,
                        0,
                        0,
                        false,
                        initInstancePresent,
                        initReady,
                        initBoardPresent);
                    PublishBoardActivityIfChanged(unavailableState);
                    _readyBoard = null;
                    _lastActivityWarningType = null;
                    return false;
                }
            }

            var instance = _boardInstance!.Read();
            // Without a probe, only instance presence is reported and the state stays
            // non-playable.
            var baseState = _boardActivity?.Read(instance) ?? new BoardActivityState(
                instance is not null,
                false,
                false,
                false,
                false,
                false,
                0,
                0,
                false,
                false,
                false,
                false);
            // Replaces the probe's init fields with the values read above. On Challenge levels
            // InitReady counts as true.
            var state = baseState with
            {
                InitInstancePresent = initInstancePresent,
                InitReady = initReady || IsChallengeBoard(),
                InitBoardPresent = initBoardPresent
            };
            PublishBoardActivityIfChanged(state);
            _lastActivityWarningType = null;
            _readyBoard = state.IsPlayable ? instance : null;
            return state.IsPlayable;
        }
        catch (Exception ex)
        {
            // Logs once per run of the same exception type, so a failure that repeats every frame
            // is logged only once.
            if (_lastActivityWarningType != ex.GetType())
            {
                _lastActivityWarningType = ex.GetType();
                _technicalLog?.Invoke(
                    $"BoardActivity warning: {ex.GetType().Name}.");
            }

            // Publishes the all-false state, which forces IsPlayable false.
            PublishBoardActivityIfChanged(new BoardActivityState(
                false,
                false,
                false,
                false,
                false,
                false,
                0,
                0,
                false,
                false,
                false,
                false));
            _readyBoard = null;
            return false;
        }
    }

    /// <summary>
    /// Both the snapshot and _readyBoard are written during the same main-thread refresh, so a
    /// board is returned only while SceneReady is published.
    /// </summary>
    internal object? TryGetReadyBoardOnMainThread()
    {
        return Snapshot().SceneReady ? _readyBoard : null;
    }

    /// <summary>
    /// Ordinal comparison with "Challenge". A missing delegate, a null result or a throwing
    /// delegate all give false.
    /// </summary>
    private bool IsChallengeBoard()
    {
        try
        {
            return string.Equals(
                _levelType?.Invoke(),
                "Challenge",
                StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Record equality compares all twelve fields, so any single change is logged once.
    /// </summary>
    private void PublishBoardActivityIfChanged(BoardActivityState state)
    {
        if (state == _lastBoardActivity)
        {
            return;
        }

        _lastBoardActivity = state;
        _technicalLog?.Invoke(
            "BoardActivity transition: " +
            $"instance={state.InstancePresent.ToString().ToLowerInvariant()}, " +
            $"game_object={state.GameObjectPresent.ToString().ToLowerInvariant()}, " +
            $"active={state.ActiveInHierarchy.ToString().ToLowerInvariant()}, " +
            $"enabled={state.Enabled.ToString().ToLowerInvariant()}, " +
            $"active_enabled={state.IsActiveAndEnabled.ToString().ToLowerInvariant()}, " +
            $"grid={state.GridPresent.ToString().ToLowerInvariant()}, " +
            $"rows={state.Rows}, columns={state.Columns}, " +
            $"spawner={state.SpawnerPresent.ToString().ToLowerInvariant()}, " +
            $"init_instance={state.InitInstancePresent.ToString().ToLowerInvariant()}, " +
            $"init_ready={state.InitReady.ToString().ToLowerInvariant()}, " +
            $"init_board={state.InitBoardPresent.ToString().ToLowerInvariant()}.");
    }

    private void PublishIfChanged(GameReadinessSnapshot next)
    {
        var previous = Snapshot();
        if (previous == next)
        {
            return;
        }

        Volatile.Write(ref _snapshot, next);
        _technicalLog?.Invoke(
            "GameReadiness transition: " +
            $"game_ready={next.GameReady.ToString().ToLowerInvariant()}, " +
            $"scene_ready={next.SceneReady.ToString().ToLowerInvariant()}.");
    }

    /// <summary>
    /// A null accessor marks a type that needs no instance, such as CreatePlant.
    /// </summary>
    private void LogResolved(
        Assembly assembly,
        Type type,
        StaticInstanceAccessor? accessor)
    {
        var assemblyName = assembly.GetName().Name ?? "unknown";
        var typeName = type.FullName ?? type.Name;
        var instance = accessor is null
            ? "Instance=not_required"
            : $"Instance={accessor.Description}, declared_type={accessor.DeclaredType}";
        _technicalLog?.Invoke(
            $"GameReadiness resolved: assembly={assemblyName}, type={typeName}, {instance}.");
    }
}
