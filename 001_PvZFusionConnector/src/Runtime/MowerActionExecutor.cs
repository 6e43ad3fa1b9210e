/*
 * Runs the two lawn mower actions against a board reached through an injected API. Each outcome
 * becomes an ActionExecutionResult, which is passed to the log callback and then returned.
 * ExecuteOnMainThread checks the key with ActionCatalog and fetches the API once per call. It
 * sends "pvz_restore_mowers" to Restore and any other mower key to Remove. Both paths judge mowers
 * through ActiveMowers, which keeps only active mowers on rows below RowCount. Restore re-reads
 * the board after placing mowers and reports success only when every supported row holds an
 * unstarted mower.
 */
using PvZFusionConnector.Configuration;

namespace PvZFusionConnector.Runtime
{
    public sealed class MowerActionExecutor
    {
        /// <summary>
        /// Called again on every execution, so a board that appears or goes away between calls is
        /// picked up; a null return means there is no board to act on.
        /// </summary>
        private readonly Func<IMowerGameApi> _apiProvider;
        private readonly Action<ActionExecutionResult> _log;

        public MowerActionExecutor(
            Func<IMowerGameApi> apiProvider,
            Action<ActionExecutionResult> log)
        {
            _apiProvider = apiProvider;
            _log = log;
        }

        public ActionExecutionResult ExecuteOnMainThread(string actionKey)
        {
            // Unknown keys are rejected before the provider is called, so they log
            // "invalid_action" even when no board exists.
            if (!ActionCatalog.IsMowerAction(actionKey))
            {
                return Complete(new("invalid_action", false, null, null, actionKey));
            }

            var api = _apiProvider();
            if (api is null)
            {
                return Complete(new("board_not_ready", false, null, null, actionKey));
            }

            try
            {
                return actionKey == "pvz_restore_mowers"
                    ? Restore(api, actionKey)
                    : Remove(api, actionKey);
            }
            catch (Exception exception)
            {
                // Joins the outer and inner exception type names, for example
                // "TargetInvocationException:NullReferenceException", so the result shows the
                // underlying failure type without any message text.
                var exceptionType = exception.InnerException is null
                    ? exception.GetType().Name
                    : $"{exception.GetType().Name}:{exception.InnerException.GetType().Name}";
                return Complete(new(
                    "action_unknown",
                    false,
                    null,
                    null,
                    actionKey,
                    Diagnostic: exceptionType));
            }
        }

        private ActionExecutionResult Restore(IMowerGameApi api, string actionKey)
        {
            // Math.Max keeps a negative RowCount from reaching Enumerable.Range, which throws on a
            // negative count.
            var supportedRows = Enumerable
                .Range(0, Math.Max(0, api.RowCount))
                .Where(api.IsRowSupported)
                .ToArray();
            if (supportedRows.Length == 0)
            {
                return Complete(new(
                    "mowers_unsupported",
                    false,
                    null,
                    null,
                    actionKey));
            }

            // Rows that already hold an active, unstarted mower; a started mower does not count,
            // so its row is restored again.
            var availableRows = ActiveMowers(api)
                .Where(mower => !mower.Started)
                .Select(mower => mower.Row)
                .ToHashSet();
            // Example: supported rows 0 to 4 with ready mowers on rows 1 and 3 leaves rows 0, 2
            // and 4 to restore.
            var rows = supportedRows.Where(row => !availableRows.Contains(row)).ToArray();
            if (rows.Length == 0)
            {
                // The last three values fill the same slots that later results fill with the ready
                // count before, the ready count after and the restored count; here both ready
                // counts are equal and nothing was restored.
                return Complete(new(
                    "mowers_full",
                    false,
                    null,
                    null,
                    actionKey,
                    null,
                    null,
                    null,
                    null,
                    0,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    availableRows.Count,
                    availableRows.Count,
                    0));
            }

            var restored = 0;
            foreach (var row in rows)
            {
                // RestoreRow returns true only when the row afterwards holds a ready mower, so
                // restored counts confirmed placements rather than attempts.
                if (api.RestoreRow(row))
                {
                    restored++;
                }
            }

            // The board is snapshotted again after restoring. Distinct stops two ready mowers on
            // one row from counting twice, and the supportedRows filter keeps the count comparable
            // with supportedRows.Length.
            var targetedReadyRows = ActiveMowers(api)
                .Where(mower => !mower.Started)
                .Select(mower => mower.Row)
                .Where(supportedRows.Contains)
                .Distinct()
                .Count();
            // Both checks must hold: every attempted row was confirmed and every supported row is
            // ready afterwards. Example: three rows attempted and two confirmed gives
            // "action_unknown" with restored 2.
            return restored != rows.Length || targetedReadyRows != supportedRows.Length
                ? Complete(new(
                    "action_unknown",
                    false,
                    null,
                    null,
                    actionKey,
                    null,
                    null,
                    null,
                    null,
                    0,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    availableRows.Count,
                    targetedReadyRows,
                    restored))
                : Complete(new(
                    "executed",
                    true,
                    null,
                    null,
                    actionKey,
                    null,
                    null,
                    null,
                    null,
                    0,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    availableRows.Count,
                    targetedReadyRows,
                    restored));
        }

        private ActionExecutionResult Remove(IMowerGameApi api, string actionKey)
        {
            // Started mowers are included, because ActiveMowers filters only by activity and row.
            var mowers = ActiveMowers(api);
            if (mowers.Count == 0)
            {
                return Complete(new(
                    "mowers_empty",
                    false,
                    null,
                    null,
                    actionKey,
                    null,
                    null,
                    null,
                    null,
                    0,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    0,
                    0,
                    0));
            }

            var removed = 0;
            foreach (var mower in mowers)
            {
                // Each Remove call counts as one removal; the board is not read again afterwards.
                mower.Remove();
                removed++;
            }

            return Complete(new(
                "executed",
                true,
                null,
                null,
                actionKey,
                null,
                null,
                null,
                null,
                0,
                null,
                null,
                null,
                null,
                null,
                null,
                mowers.Count,
                0,
                removed));
        }

        private static IReadOnlyList<IMowerObject> ActiveMowers(IMowerGameApi api)
        {
            // Mowers whose row falls outside 0 to RowCount minus 1 are dropped, so a RowCount of 0
            // always gives an empty list and Remove reports "mowers_empty".
            return api.SnapshotMowers()
                .Where(mower => mower.IsActive && mower.Row >= 0 && mower.Row < api.RowCount)
                .ToArray();
        }

        private ActionExecutionResult Complete(ActionExecutionResult result)
        {
            // Every return path in this class passes through here exactly once, so each result is
            // logged once.
            _log?.Invoke(result);
            return result;
        }
    }
}
