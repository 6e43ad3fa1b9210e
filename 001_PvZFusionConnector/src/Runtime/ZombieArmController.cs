/*
 * Polled on the main thread, it arms a test spawn of the basic zombie when Control, Shift and F12
 * are all reported. Before arming, it checks signature availability, game and scene readiness, and
 * that a safe row exists, logging the first failing reason. The gate is armed only after every
 * check passes.
 */
namespace PvZFusionConnector.Runtime;

public sealed class ZombieArmController
{
    private readonly ExecutionGate _gate;
    private readonly Func<GameReadinessSnapshot> _readiness;
    private readonly Func<bool> _control, _shift, _f12Down;
    private readonly Func<int?> _safeRow;
    private readonly Func<int?> _zombieCount;
    private readonly Func<bool> _signatureAvailable;
    private readonly Action<string>? _log;

    public ZombieArmController(ExecutionGate gate, Func<GameReadinessSnapshot> readiness, Func<bool> control, Func<bool> shift, Func<bool> f12Down, Func<int?> safeRow, Func<int?>? zombieCount, Func<bool> signatureAvailable, Action<string>? log)
    {
        _gate = gate;
        _readiness = readiness;
        _control = control;
        _shift = shift;
        _f12Down = f12Down;
        _safeRow = safeRow;
        _zombieCount = zombieCount ?? (() => null);
        _signatureAvailable = signatureAvailable;
        _log = log;
    }

    public void PollOnMainThread()
    {
        // Nothing is logged unless all three key callbacks return true.
        if (!_control() || !_shift() || !_f12Down()) return;
        if (!_signatureAvailable()) { _log?.Invoke("Zombie arm rejected: signature_unavailable."); return; }
        var readiness = _readiness();
        if (!readiness.GameReady || !readiness.SceneReady) { _log?.Invoke("Zombie arm rejected: board_not_ready."); return; }
        var row = _safeRow();
        if (row is null) { _log?.Invoke("Zombie arm rejected: no_safe_row."); return; }
        // The accepted message is logged only when TryArm returns true; an unknown zombie count is
        // shown as "unknown", and SpawnX uses round-trip formatting.
        if (_gate.TryArm("pvz_spawn_basic_zombie")) _log?.Invoke($"Zombie arm accepted: mode=armed_zombie_test, action_key={"pvz_spawn_basic_zombie"}, " + $"proposed_row={row.Value}, x={ZombieActionExecutor.SpawnX:R}, " + $"zombies_current={_zombieCount()?.ToString() ?? "unknown"}.");
    }
}
