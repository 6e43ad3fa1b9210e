/*
 * The contracts between the executors and the live game: the gate's modes, the assembly catalog
 * that readiness scans, and the plant, zombie and mower game APIs that the Runtime*GameApi
 * adapters implement over the game's board. Types are plain ints, as the executors use them.
 */
using System.Reflection;
using UnityEngine;

namespace PvZFusionConnector.Runtime;

public enum ExecutionMode
{
    ValidatedOnly,
    ArmedTest,
    TestConsumed,
    Dry
}

public interface IAssemblyCatalog
{
    IReadOnlyList<Assembly> GetAssemblies();
    IEnumerable<System.Type> GetTypes(Assembly assembly);
}

public interface IPlantGameApi
{
    int ColumnCount { get; }
    int RowCount { get; }
    int SunBalance { get; }
    int PlantCount { get; }
    int GetBoxType(int column, int row);
    bool HasPlant(int column, int row);
    bool CheckBox(int column, int row, int plantType);
    IPlantObject? SetPlant(int column, int row, int plantType, object? targetPlant, float puffX, float puffY, bool isFreeSet, bool withEffect, object? hiddenPlant);
}

public interface IPlantObject
{
    int PlantType { get; }
    int Column { get; }
    int Row { get; }
    Transform TrackingTransform { get; }
}

public interface IZombieGameApi
{
    int BoardRowCount { get; }
    int GridRowCount { get; }
    int ColumnCount { get; }
    float GridMaxX { get; }
    int ZombieCount { get; }
    int GetBoxType(int column, int row);
    bool IsWaterZombie(int zombieType);
    bool IsAirZombie(int zombieType);
    IZombieObject? SetZombie(int row, int zombieType, float x, bool isMindControlled);
}

public interface IZombieObject
{
    int ZombieType { get; }
    int Row { get; }
    float X { get; }
    bool IsActive { get; }
    bool IsMindControlled { get; }
    Transform TrackingTransform { get; }
}

public interface IMowerGameApi
{
    int RowCount { get; }
    bool IsRowSupported(int row);
    IReadOnlyList<IMowerObject> SnapshotMowers();
    bool RestoreRow(int row);
}

public interface IMowerObject
{
    int Row { get; }
    bool Started { get; }
    bool IsActive { get; }
    void Remove();
}
