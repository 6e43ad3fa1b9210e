/*
 * Lets a tester arm the sun test action by holding Control, Shift and F8, polled on the main
 * thread. Arming is attempted only when the readiness snapshot reports both game and scene ready;
 * otherwise the rejection is logged.
 */
using System;

namespace PvZFusionConnector.Runtime;

/// <summary>Main-thread-only diagnostic key pressed state poller.</summary>
public sealed class ManualArmController
{
    private readonly ExecutionGate _gate;
    private readonly Func<GameReadinessSnapshot> _readiness;
    private readonly Func<bool> _control;
    private readonly Func<bool> _shift;
    private readonly Func<bool> _f8Down;
    private readonly Action<string> _log;

    public ManualArmController(
        ExecutionGate gate,
        Func<GameReadinessSnapshot> readiness,
        Func<bool> control,
        Func<bool> shift,
        Func<bool> f8Down,
        Action<string> log)
    {
        _gate = gate;
        _readiness = readiness;
        _control = control;
        _shift = shift;
        _f8Down = f8Down;
        _log = log;
    }

    public void PollOnMainThread()
    {
        // Each poll in which all three inputs read true makes an attempt.
        if (!_control() || !_shift() || !_f8Down())
        {
            return;
        }

        var snapshot = _readiness();
        if (!snapshot.GameReady || !snapshot.SceneReady)
        {
            _log?.Invoke("Manual arm rejected: board_not_ready.");
            return;
        }

        // Only an accepted arm is logged; a refused TryArm produces no message.
        if (_gate.TryArm("pvz_add_sun_25"))
        {
            _log?.Invoke("Manual arm accepted: mode=armed_test, action_key=pvz_add_sun_25.");
        }
    }
}
