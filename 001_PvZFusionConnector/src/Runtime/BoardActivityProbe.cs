/*
 * Reads a board object's Unity activity, grid, row and column counts and spawner through
 * reflection, and combines them into one record that says whether the board can be played on.
 * TryCreate looks up every needed member once per board type and returns null if any is missing,
 * so Read can use the stored accessors without null checks. Read sets the three init fields to
 * true, and the caller overwrites them with init-board state it reads separately.
 */
using System;

namespace PvZFusionConnector.Runtime;

internal sealed record BoardActivityState(
    bool InstancePresent,
    bool GameObjectPresent,
    bool ActiveInHierarchy,
    bool Enabled,
    bool IsActiveAndEnabled,
    bool GridPresent,
    int Rows,
    int Columns,
    bool SpawnerPresent,
    bool InitInstancePresent,
    bool InitReady,
    bool InitBoardPresent)
{
    /// <summary>
    /// Playable only when every flag holds and both dimensions are positive. For example, a board
    /// with Rows 5 and Columns 0 is not playable even if all flags are true.
    /// </summary>
    public bool IsPlayable =>
        InstancePresent &&
        GameObjectPresent &&
        ActiveInHierarchy &&
        Enabled &&
        IsActiveAndEnabled &&
        GridPresent &&
        Rows > 0 &&
        Columns > 0 &&
        SpawnerPresent &&
        InitInstancePresent &&
        InitReady &&
        InitBoardPresent;
}

internal sealed class ReflectionBoardActivityProbe
{
    private readonly InstanceMemberAccessor _gameObject;
    private readonly InstanceMemberAccessor _activeInHierarchy;
    private readonly InstanceMemberAccessor _enabled;
    private readonly InstanceMemberAccessor _isActiveAndEnabled;
    private readonly InstanceMemberAccessor _gridSystem;
    private readonly InstanceMemberAccessor _rowNum;
    private readonly InstanceMemberAccessor _columnNum;
    private readonly InstanceMemberAccessor _boardSpawner;

    private ReflectionBoardActivityProbe(
        InstanceMemberAccessor gameObject,
        InstanceMemberAccessor activeInHierarchy,
        InstanceMemberAccessor enabled,
        InstanceMemberAccessor isActiveAndEnabled,
        InstanceMemberAccessor gridSystem,
        InstanceMemberAccessor rowNum,
        InstanceMemberAccessor columnNum,
        InstanceMemberAccessor boardSpawner)
    {
        _gameObject = gameObject;
        _activeInHierarchy = activeInHierarchy;
        _enabled = enabled;
        _isActiveAndEnabled = isActiveAndEnabled;
        _gridSystem = gridSystem;
        _rowNum = rowNum;
        _columnNum = columnNum;
        _boardSpawner = boardSpawner;
    }

    /// <summary>
    /// activeInHierarchy is looked up on the value type of the gameObject member, not on the board,
    /// so it can only be searched once gameObject is found. The method returns null unless all
    /// eight members resolve.
    /// </summary>
    public static ReflectionBoardActivityProbe? TryCreate(Type boardType)
    {
        var gameObject = InstanceMemberAccessor.Find(boardType, "gameObject");
        var activeInHierarchy = gameObject is null
            ? null
            : InstanceMemberAccessor.Find(gameObject.ValueType, "activeInHierarchy");
        var enabled = InstanceMemberAccessor.Find(boardType, "enabled");
        var isActiveAndEnabled = InstanceMemberAccessor.Find(boardType, "isActiveAndEnabled");
        var gridSystem = InstanceMemberAccessor.Find(boardType, "gridSystem");
        var rowNum = InstanceMemberAccessor.Find(boardType, "rowNum");
        var columnNum = InstanceMemberAccessor.Find(boardType, "columnNum");
        var boardSpawner = InstanceMemberAccessor.Find(boardType, "boardSpawner");
        return gameObject is not null &&
            activeInHierarchy is not null &&
            enabled is not null &&
            isActiveAndEnabled is not null &&
            gridSystem is not null &&
            rowNum is not null &&
            columnNum is not null &&
            boardSpawner is not null
            ? new ReflectionBoardActivityProbe(
                gameObject,
                activeInHierarchy,
                enabled,
                isActiveAndEnabled,
                gridSystem,
                rowNum,
                columnNum,
                boardSpawner)
            : null;
    }

    /// <summary>
    /// A null board yields the all-false, zero-size state, which is never playable.
    /// </summary>
    public BoardActivityState Read(object? board)
    {
        if (board is null)
        {
            return new BoardActivityState(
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
        }

        var gameObject = _gameObject.Read(board);
        // activeInHierarchy is read only when the game object exists. The init fields are set to
        // true so they do not block IsPlayable here, and GameReadiness replaces them with its own
        // init-board readings.
        return new BoardActivityState(
            true,
            gameObject is not null,
            gameObject is not null && ReadBool(_activeInHierarchy, gameObject),
            ReadBool(_enabled, board),
            ReadBool(_isActiveAndEnabled, board),
            _gridSystem.Read(board) is not null,
            ReadInt(_rowNum, board),
            ReadInt(_columnNum, board),
            _boardSpawner.Read(board) is not null,
            InitInstancePresent: true,
            InitReady: true,
            InitBoardPresent: true);
    }

    /// <summary>
    /// Anything other than a boxed true counts as false, including null or a non-bool value.
    /// </summary>
    private static bool ReadBool(InstanceMemberAccessor accessor, object instance)
    {
        var value = accessor.Read(instance);
        return value is true;
    }

    /// <summary>
    /// A null or non-int value reads as 0, and that alone makes IsPlayable false.
    /// </summary>
    private static int ReadInt(InstanceMemberAccessor accessor, object instance)
    {
        var value = accessor.Read(instance);
        return value is int number ? number : 0;
    }
}
