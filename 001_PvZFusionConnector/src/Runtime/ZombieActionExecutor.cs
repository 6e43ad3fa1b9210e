/*
 * Spawns one enemy of a requested type on a lane where it can stand and reports whether the spawn
 * really happened. ExecuteOnMainThread maps the action key to a type and asks the API provider for
 * a board. It then uses CollectSafeRows and IsTerrainCompatible to find lanes whose last column
 * suits the type, picks one and calls SetZombie at SpawnX. It judges the result by the returned
 * object and the external call counter. Every outcome, including each rejection, passes through
 * Complete, so the optional log sees each result exactly once.
 */
using PvZFusionConnector.Configuration;

namespace PvZFusionConnector.Runtime;

public sealed class ZombieActionExecutor
{
    public const int NormalZombie = 0;
    public const int Grass = 0, Water = 1, Dirt = 2, Roof = 3, Stone = 4, River = 5, DirtWater = 6, Lava = 7;
    public const float SpawnX = 9.9f;

    private readonly Func<IZombieGameApi?> _apiProvider;
    private readonly Action<ActionExecutionResult>? _log;
    /// <summary>
    /// Given a row count n, returns the index of the row to use; the default
    /// RandomNumberGenerator.GetInt32(n) yields a value from 0 to n-1.
    /// </summary>
    private readonly Func<int, int> _chooseIndex;
    /// <summary>
    /// Counts SetZombie attempts across all calls; it is changed only with Interlocked and read
    /// with Volatile.
    /// </summary>
    private int _externalCalls;

    public ZombieActionExecutor(Func<IZombieGameApi?> apiProvider, Action<ActionExecutionResult>? log, Func<int, int>? chooseIndex = null)
    {
        _apiProvider = apiProvider;
        _log = log;
        _chooseIndex = chooseIndex ?? System.Security.Cryptography.RandomNumberGenerator.GetInt32;
    }

    public int ExternalCalls => Volatile.Read(ref _externalCalls);
    public int? ProbeSafeRowOnMainThread() => TrySelectSafeRow(_apiProvider());

    public int? ProbeZombieCountOnMainThread()
    {
        try { return _apiProvider()?.ZombieCount; } catch { return null; }
    }

    public ActionExecutionResult ExecuteOnMainThread()
    {
        return ExecuteOnMainThread("pvz_spawn_basic_zombie");
    }

    public ActionExecutionResult ExecuteOnMainThread(string actionKey)
    {
        // The basic key maps straight to type 0, and other keys go through EntityCatalog; an
        // unresolved key gives -1, which is rejected as invalid_contract.
        var zombieType = actionKey == "pvz_spawn_basic_zombie" ? NormalZombie : EntityCatalog.TryResolveExplicitZombie(actionKey, out var parsed) ? parsed : -1;
        if (zombieType < 0) return Complete(Rejected("invalid_contract", actionKey));
        IZombieGameApi? api;
        try { api = _apiProvider(); } catch { return Complete(Rejected("delivery_rejected", actionKey)); }
        if (api is null) return Complete(Rejected("delivery_rejected", actionKey));
        int? row;
        int before;
        try
        {
            var rows = CollectSafeRows(api, zombieType);
            // The basic zombie always takes the lowest compatible row, while other types pick at
            // random; for rows {1,3,4}, an index of 2 selects row 4.
            row = rows.Count > 0
                ? actionKey == "pvz_spawn_basic_zombie" ? rows[0] : rows[_chooseIndex(rows.Count)]
                : null;
            if (!row.HasValue) return Complete(Rejected("no_safe_row", actionKey));
            before = api.ZombieCount;
        }
        catch { return Complete(Rejected("delivery_rejected", actionKey)); }
        // The counter is taken before the increment, so success needs exactly one increment; a
        // concurrent spawn in between turns the result into action_unknown.
        var callsBefore = ExternalCalls;
        Interlocked.Increment(ref _externalCalls);
        IZombieObject? zombie;
        try { zombie = api.SetZombie(row.Value, zombieType, SpawnX, false); }
        catch { return Complete(Unknown(actionKey, row.Value, before)); }
        try
        {
            var zombiesAfter = api.ZombieCount;
            var finite = zombie is not null && float.IsFinite(zombie.X);
            var spawnedInsideBoard = zombie is not null && finite && zombie.X <= 10.9f && zombie.X >= api.GridMaxX - 1f;
            // Explicit types need only a finite X, while the basic zombie must land between
            // GridMaxX - 1 and 10.9.
            var positionCompatible = actionKey != "pvz_spawn_basic_zombie" ? finite : spawnedInsideBoard;
            var success = zombie is not null && zombie.ZombieType == zombieType && zombie.Row == row.Value && zombie.IsActive && !zombie.IsMindControlled && positionCompatible && ExternalCalls == callsBefore + 1;
            return Complete(new ActionExecutionResult(success ? "executed" : "action_unknown", success, null, null, actionKey, null, row.Value, null, null, ExternalCalls, before, zombiesAfter, zombie?.X, zombie?.IsActive, zombie?.IsMindControlled, zombie?.TrackingTransform, null, null, null, null));
        }
        catch { return Complete(Unknown(actionKey, row.Value, before)); }
    }
    public static int? TrySelectSafeRow(IZombieGameApi? api) { var rows = CollectSafeRows(api); return rows.Count > 0 ? rows[0] : null; }

    public static IReadOnlyList<int> CollectSafeRows(IZombieGameApi? api, int zombieType = NormalZombie)
    {
        // A missing API, an empty board, or a SpawnX that is not right of GridMaxX yields no rows.
        if (api is null || api.BoardRowCount <= 0 || api.GridRowCount <= 0 || api.ColumnCount <= 0 || !float.IsFinite(api.GridMaxX) || SpawnX <= api.GridMaxX)
            return Array.Empty<int>();
        // Only rows that both the board and the grid know are scanned; counts of 6 and 5 give rows
        // 0 to 4.
        var rowCount = Math.Min(api.BoardRowCount, api.GridRowCount);
        var airZombie = api.IsAirZombie(zombieType);
        var waterZombie = api.IsWaterZombie(zombieType);
        // Only the rightmost column is checked, because that is where SpawnX places the zombie.
        var column = api.ColumnCount - 1;
        var rows = new List<int>();
        for (var r = 0; r < rowCount; r++)
        {
            var terrain = api.GetBoxType(column, r);
            if (IsTerrainCompatible(terrain, waterZombie, airZombie)) rows.Add(r);
        }
        return rows;
    }

    public static bool IsTerrainCompatible(int terrain, bool isWaterZombie, bool isAirZombie)
    {
        // The air check runs first, so a type that is both air and water accepts every terrain
        // from Grass to Lava.
        if (isAirZombie) return terrain is >= Grass and <= Lava;
        if (isWaterZombie) return terrain is Water or River or DirtWater;
        // DirtWater is accepted by both the water list and this ground list.
        return terrain is Grass or Dirt or Roof or Stone or DirtWater or Lava;
    }

    /// <summary>
    /// Its provider always returns null, so every execution ends as delivery_rejected.
    /// </summary>
    internal static ZombieActionExecutor Unavailable { get; } = new(() => null, null);

    /// <summary>
    /// Rejections report 0 external calls, because SetZombie was never reached.
    /// </summary>
    private ActionExecutionResult Rejected(string status = "delivery_rejected", string actionKey = "pvz_spawn_basic_zombie") => new(status, false, null, null, actionKey, null, null, null, null, 0, null, null, null, null, null, null, null, null, null, null);
    private ActionExecutionResult Unknown(string actionKey, int row, int countBefore) => new("action_unknown", false, null, null, actionKey, null, row, null, null, ExternalCalls, countBefore, null, null, null, null, null, null, null, null, null);
    private ActionExecutionResult Complete(ActionExecutionResult result) { _log?.Invoke(result); return result; }
}
