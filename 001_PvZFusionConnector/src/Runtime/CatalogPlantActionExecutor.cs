/*
 * Places the plant named by an action key on a randomly chosen board cell. It first resolves the
 * key, gets the game API and scans the grid row by row for empty cells that pass CheckBox. It then
 * picks one cell, records the sun balance and plant count, and calls SetPlant once. Afterwards it
 * checks that exactly that placement happened. _externalCalls counts SetPlant attempts across all
 * calls, and every result is logged through Complete.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using PvZFusionConnector.Configuration;
using UnityEngine;

namespace PvZFusionConnector.Runtime
{
    public sealed class CatalogPlantActionExecutor
    {
        /// <summary>
        /// Its provider returns null, so any key that resolves ends as board_not_ready.
        /// </summary>
        internal static CatalogPlantActionExecutor Unavailable { get; } = new(() => null, null, null);
        private readonly Func<IPlantGameApi> _apiProvider;
        private readonly Action<ActionExecutionResult> _log;
        /// <summary>
        /// Takes a candidate count and returns an index below it; RandomNumberGenerator.GetInt32
        /// gives a value in [0, count).
        /// </summary>
        private readonly Func<int, int> _chooseIndex;
        /// <summary>
        /// Incremented before SetPlant, so a call that throws is still counted.
        /// </summary>
        private int _externalCalls;

        public CatalogPlantActionExecutor(
            Func<IPlantGameApi> apiProvider,
            Action<ActionExecutionResult> log,
            Func<int, int> chooseIndex = null)
        {
            _apiProvider = apiProvider;
            _log = log;
            _chooseIndex = chooseIndex ?? RandomNumberGenerator.GetInt32;
        }

        public int ExternalCalls => Volatile.Read(ref _externalCalls);

        public ActionExecutionResult ExecuteOnMainThread(string actionKey)
        {
            if (!EntityCatalog.TryResolveExplicitPlant(actionKey, out var plantType))
                return Complete(Rejected("invalid_contract", actionKey));
            IPlantGameApi api;
            // A provider that throws counts as delivery_rejected, because nothing was attempted.
            try { api = _apiProvider(); } catch { return Complete(Rejected("delivery_rejected", actionKey)); }
            if (api is null || api.RowCount <= 0 || api.ColumnCount <= 0)
                return Complete(Rejected("board_not_ready", actionKey));

            var candidates = new List<(int row, int column)>();
            // Tells board_full from no_valid_cell: with no free cells the count is 0; with 3 free
            // cells that all fail CheckBox, it is no_valid_cell.
            var emptyCellCount = 0;
            try
            {
                for (var row = 0; row < api.RowCount; row++)
                for (var column = 0; column < api.ColumnCount; column++)
                {
                    // The API takes column first, then row, while candidates store row first.
                    if (api.HasPlant(column, row)) continue;
                    emptyCellCount++;
                    if (api.CheckBox(column, row, plantType)) candidates.Add((row, column));
                }
            }
            catch { return Complete(Rejected("delivery_rejected", actionKey)); }
            if (candidates.Count == 0)
                return Complete(Rejected(emptyCellCount == 0 ? "board_full" : "no_valid_cell", actionKey));

            // Example: with 4 candidates and a chooser returning 2, the third cell in row-major
            // scan order is used.
            var selected = candidates[_chooseIndex(candidates.Count)];
            int before;
            int countBefore;
            try { before = api.SunBalance; countBefore = api.PlantCount; }
            catch { return Complete(Rejected("delivery_rejected", actionKey, selected.row, selected.column)); }
            // The check below needs the counter to rise by exactly one, so a SetPlant started
            // elsewhere meanwhile makes the outcome action_unknown.
            var callsBefore = ExternalCalls;
            Interlocked.Increment(ref _externalCalls);
            IPlantObject result;
            try { result = api.SetPlant(selected.column, selected.row, plantType, null, 0f, 0f, false, true, null); }
            catch { return Complete(Unknown(actionKey, selected.row, selected.column, before, countBefore)); }

            try
            {
                var after = api.SunBalance;
                var afterCount = api.PlantCount;
                // Executed only if the returned plant has the requested type and cell, the cell is
                // occupied, the plant count rose by one and sun is unchanged; any mismatch is
                // action_unknown with the observed values.
                var executed = result is not null
                    && result.PlantType == plantType
                    && result.Column == selected.column
                    && result.Row == selected.row
                    && api.HasPlant(selected.column, selected.row)
                    && afterCount == countBefore + 1
                    && after == before
                    && ExternalCalls == callsBefore + 1;
                return Complete(new ActionExecutionResult(
                    executed ? "executed" : "action_unknown", executed, before, after,
                    actionKey, selected.column, selected.row, countBefore, afterCount, ExternalCalls,
                    TrackingTransform: result?.TrackingTransform));
            }
            catch { return Complete(Unknown(actionKey, selected.row, selected.column, before, countBefore)); }
        }

        /// <summary>
        /// Builds a rejection without sun values that carries the current call counter.
        /// </summary>
        private ActionExecutionResult Rejected(
            string status,
            string actionKey,
            int? row = null,
            int? column = null) =>
            new(status, false, null, null, actionKey, column, row, PlantCountBefore: null, ExternalCalls: ExternalCalls);

        /// <summary>
        /// Keeps the sun and plant-count values read before the call, but leaves the values after
        /// it null because they could not be read.
        /// </summary>
        private ActionExecutionResult Unknown(string actionKey, int row, int column, int sunBefore, int countBefore) =>
            new("action_unknown", false, sunBefore, null, actionKey, column, row, countBefore, null, ExternalCalls);

        private ActionExecutionResult Complete(ActionExecutionResult result) { _log?.Invoke(result); return result; }
    }
}
