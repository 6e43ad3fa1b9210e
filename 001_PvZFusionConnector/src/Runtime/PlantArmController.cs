/*
 * Polled on the main thread, it arms the basic-plant action when the control, shift and F9
 * callbacks all return true. It also requires the game and scene to be ready and a safe cell to
 * exist. The proposed cell is only written to the log. Arming goes through the ExecutionGate, and
 * nothing is planted here.
 */
using PvZFusionConnector.Configuration;

namespace PvZFusionConnector.Runtime
{
    public sealed class PlantArmController
    {
        private readonly ExecutionGate _gate;
        private readonly Func<GameReadinessSnapshot> _readiness;
        private readonly Func<bool> _control;
        private readonly Func<bool> _shift;
        private readonly Func<bool> _f9Down;
        private readonly Func<SafePlantCell?> _safeCell;
        private readonly Action<string> _log;

        public PlantArmController(
            ExecutionGate gate,
            Func<GameReadinessSnapshot> readiness,
            Func<bool> control,
            Func<bool> shift,
            Func<bool> f9Down,
            Func<SafePlantCell?> safeCell,
            Action<string> log)
        {
            _gate = gate;
            _readiness = readiness;
            _control = control;
            _shift = shift;
            _f9Down = f9Down;
            _safeCell = safeCell;
            _log = log;
        }

        public void PollOnMainThread()
        {
            // The key callbacks are checked first, so the readiness snapshot and the cell probe
            // run only while all three hold.
            if (!_control() || !_shift() || !_f9Down()) return;
            var snapshot = _readiness();
            if (!snapshot.GameReady || !snapshot.SceneReady)
            {
                _log?.Invoke("Plant arm rejected: board_not_ready.");
                return;
            }
            // The cell comes from the injected probe and is used only in the log message.
            var cell = _safeCell();
            if (cell is null)
            {
                _log?.Invoke("Plant arm rejected: no_safe_cell.");
                return;
            }
            // A false result from TryArm produces no log line.
            if (_gate.TryArm("pvz_spawn_basic_plant"))
            {
                _log?.Invoke($"Plant arm accepted: mode=armed_plant_test, action_key={"pvz_spawn_basic_plant"}, " +
                    $"proposed_column={cell.Column}, proposed_row={cell.Row}.");
            }
        }
    }
}
