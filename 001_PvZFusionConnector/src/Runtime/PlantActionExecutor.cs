/*
 * Plants one Peashooter on the first free cell the game accepts, then checks that the board
 * changed exactly as expected. ExecuteOnMainThread picks a cell and records the sun, the plant
 * count and a full occupancy grid. It then increments the call counter, calls SetPlant and
 * compares the board afterwards. A failure before planting is reported as rejected. A failure
 * during or after SetPlant is reported as "action_unknown", because a plant may already exist.
 * Every result goes through Complete to the optional log.
 */
using System.Threading;
using Il2Cpp;
using UnityEngine;

namespace PvZFusionConnector.Runtime
{
    /// <summary>
    /// A candidate cell, given column first as in the game API calls.
    /// </summary>
    public sealed record SafePlantCell(int Column, int Row);

    public sealed class PlantActionExecutor
    {
        public const int Peashooter = 0;
        private readonly Func<IPlantGameApi> _apiProvider;
        private readonly Action<ActionExecutionResult>? _log;
        /// <summary>
        /// Counts SetPlant attempts. It is written with Interlocked and read with Volatile, so
        /// ExternalCalls can be read from another thread while planting runs.
        /// </summary>
        private int _externalCalls;

        public PlantActionExecutor(Func<IPlantGameApi> apiProvider, Action<ActionExecutionResult>? log)
        {
            _apiProvider = apiProvider;
            _log = log;
        }

        public int ExternalCalls => Volatile.Read(ref _externalCalls);

        /// <summary>
        /// The provider of this shared instance returns null, so probing yields null and
        /// ExecuteOnMainThread rejects with "delivery_rejected".
        /// </summary>
        internal static PlantActionExecutor Unavailable { get; } = new(() => null!, null);

        public SafePlantCell? ProbeSafeCellOnMainThread()
        {
            return TrySelectSafeCell(_apiProvider());
        }

        public ActionExecutionResult ExecuteOnMainThread()
        {
            var api = _apiProvider();
            if (api is null) return Complete(Rejected());
            SafePlantCell? selected;
            int sunBefore;
            int countBefore;
            bool[,] beforeOccupied;
            // Nothing has been planted yet, so any exception while choosing the cell or taking
            // snapshots is a plain rejection.
            try
            {
                selected = TrySelectSafeCell(api);
                if (selected is null) return Complete(Rejected("no_safe_cell"));
                sunBefore = api.SunBalance;
                countBefore = api.PlantCount;
                beforeOccupied = SnapshotOccupancy(api);
            }
            catch
            {
                return Complete(Rejected());
            }
            // Incremented before SetPlant, so the count also includes attempts that throw.
            Interlocked.Increment(ref _externalCalls);
            IPlantObject? plant;
            try
            {
                // Passes no target or hidden plant, a zero offset, isFreeSet false and withEffect
                // true.
                plant = api.SetPlant(
                    selected.Column, selected.Row, Peashooter,
                    null, 0.0f, 0.0f, false, true, null);
            }
            catch
            {
                return Complete(Unknown(selected, sunBefore, countBefore));
            }
            try
            {
                var sunAfter = api.SunBalance;
                var countAfter = api.PlantCount;
                var occupied = api.HasPlant(selected.Column, selected.Row);
                var onlySelectedChanged = OnlySelectedCellChanged(
                    api, beforeOccupied, selected.Column, selected.Row);
                // Success requires the returned plant on the chosen cell with the right type, a
                // count up by exactly one, unchanged sun and no other cell changed. Example: count
                // 7 to 8 and sun 150 to 150 gives "executed", while sun 150 to 50 gives
                // "action_unknown".
                var matches = plant is not null && occupied &&
                    plant.PlantType == Peashooter && plant.Column == selected.Column &&
                    plant.Row == selected.Row && countAfter == countBefore + 1 &&
                    sunAfter == sunBefore && onlySelectedChanged;
                return Complete(new(
                    matches ? "executed" : "action_unknown",
                    matches, sunBefore, sunAfter,
                    "pvz_spawn_basic_plant",
                    selected.Column, selected.Row, countBefore, countAfter,
                    ExternalCalls,
                    TrackingTransform: plant?.TrackingTransform));
            }
            catch
            {
                return Complete(Unknown(selected, sunBefore, countBefore));
            }
        }

        public static SafePlantCell? TrySelectSafeCell(IPlantGameApi? api)
        {
            // Scans each row from left to right, so the result is the empty cell with the lowest
            // row and then the lowest column that CheckBox accepts; zero dimensions return null.
            if (api is null || api.ColumnCount <= 0 || api.RowCount <= 0) return null;
            for (var row = 0; row < api.RowCount; row++)
            {
                for (var column = 0; column < api.ColumnCount; column++)
                {
                    if (!api.HasPlant(column, row) && api.CheckBox(column, row, Peashooter))
                        return new SafePlantCell(column, row);
                }
            }
            return null;
        }

        private static bool[,] SnapshotOccupancy(IPlantGameApi api)
        {
            // Indexed as [column, row], which OnlySelectedCellChanged reads the same way.
            var occupied = new bool[api.ColumnCount, api.RowCount];
            for (var row = 0; row < api.RowCount; row++)
            {
                for (var column = 0; column < api.ColumnCount; column++)
                    occupied[column, row] = api.HasPlant(column, row);
            }
            return occupied;
        }

        private static bool OnlySelectedCellChanged(
            IPlantGameApi api, bool[,] before, int selectedColumn, int selectedRow)
        {
            for (var row = 0; row < api.RowCount; row++)
            {
                for (var column = 0; column < api.ColumnCount; column++)
                {
                    var after = api.HasPlant(column, row);
                    // A cell should be occupied afterwards if it was occupied before or is the
                    // selected cell. Any other difference fails the check, including a plant
                    // vanishing elsewhere.
                    var expected = (column == selectedColumn && row == selectedRow) ||
                        before[column, row];
                    if (after != expected) return false;
                }
            }
            return true;
        }

        private ActionExecutionResult Rejected(string status = "delivery_rejected")
        {
            return new(status, false, null, null, "pvz_spawn_basic_plant");
        }

        private ActionExecutionResult Unknown(SafePlantCell selected, int sunBefore, int countBefore)
        {
            // Keeps the sun, count and cell from before planting, and leaves the after values null
            // because they could not be read.
            return new("action_unknown", false, sunBefore, null,
                "pvz_spawn_basic_plant", selected.Column, selected.Row,
                countBefore, null, ExternalCalls);
        }

        private ActionExecutionResult Complete(ActionExecutionResult result)
        {
            _log?.Invoke(result);
            return result;
        }
    }
}
