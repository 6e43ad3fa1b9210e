/*
 * Adapts the live Board, its GridSystem and the CreateZombie singleton to IZombieGameApi, casting
 * the game's enums to plain ints in both directions. The constructor throws when the grid or
 * CreateZombie is missing, so it can be built only once a board exists.
 */
namespace PvZFusionConnector.Runtime;
using Il2Cpp;
using UnityEngine;

public sealed class RuntimeZombieGameApi : IZombieGameApi
{
    private readonly Board _board;
    private readonly GridSystem _grid;
    private readonly CreateZombie _createZombie;

    public RuntimeZombieGameApi(Board board)
    {
        _board = board;
        _grid = board.gridSystem ?? throw new InvalidOperationException("Grid unavailable.");
        _createZombie = CreateZombie.Instance ?? throw new InvalidOperationException("CreateZombie unavailable.");
    }

    public int BoardRowCount => _board.rowNum;
    public int GridRowCount => _grid.RowCount;
    public int ColumnCount => _grid.ColumnCount;
    public float GridMaxX => _grid.GridMaxX;
    /// <summary>
    /// A null zombie array counts as 0, so before and after counts stay comparable.
    /// </summary>
    public int ZombieCount => _board.zombieArray?.Count ?? 0;
    public int GetBoxType(int column, int row) => (int)_grid.GetBoxType(column, row);
    public bool IsWaterZombie(int zombieType) => TypeMgr.WaterZombie((ZombieType)zombieType);
    public bool IsAirZombie(int zombieType) => TypeMgr.IsAirZombie((ZombieType)zombieType);

    public IZombieObject? SetZombie(int row, int zombieType, float x, bool isMindControlled)
    {
        var zombie = _createZombie.SetZombie(row, (ZombieType)zombieType, x, isMindControlled);
        return zombie is null ? null : new RuntimeZombieObject(zombie);
    }

    /// <summary>
    /// Each property reads the wrapped zombie on every access, so values read after a spawn reflect
    /// its current state.
    /// </summary>
    private sealed class RuntimeZombieObject : IZombieObject
    {
        private readonly Zombie _zombie;
        public RuntimeZombieObject(Zombie zombie) { _zombie = zombie; }
        public int ZombieType => (int)_zombie.theZombieType;
        public int Row => _zombie.theZombieRow;
        public float X => _zombie.transform.position.x;
        /// <summary>
        /// This is false whenever any parent object is inactive, not only the zombie itself.
        /// </summary>
        public bool IsActive => _zombie.gameObject.activeInHierarchy;
        public bool IsMindControlled => _zombie.isMindControlled;
        public Transform TrackingTransform => _zombie.transform;
    }
}
