/*
 * Turns a submit request into a queued work item and waits for whatever processes the queue to
 * complete it. The live path checks only that the key is in the catalog and the board is ready,
 * and SubmitAsync goes through the gate's atomic consume-and-enqueue. The catalog plant, zombie
 * and mower paths spend the gate's arm first, then check readiness and enqueue. Each path awaits
 * the item's Completion with a timeout and maps timeout and cancellation to status strings.
 */
using PvZFusionConnector.Configuration;

namespace PvZFusionConnector.Runtime;

public sealed class ExecutionCoordinator
{
    private readonly ExecutionGate _gate;
    private readonly ExecutionQueue _queue;
    /// <summary>
    /// Called once per submission; both GameReady and SceneReady must be true before anything is
    /// queued.
    /// </summary>
    private readonly Func<GameReadinessSnapshot> _readiness;

    public ExecutionCoordinator(ExecutionGate gate, ExecutionQueue queue, Func<GameReadinessSnapshot> readiness)
    {
        _gate = gate;
        _queue = queue;
        _readiness = readiness;
    }

    internal ExecutionGate Gate => _gate;

    /// <summary>
    /// Bypasses the gate entirely, so repeated live calls are limited only by the catalog check,
    /// readiness and queue capacity.
    /// </summary>
    public async Task<(string Status, ActionExecutionResult? Result)> SubmitLiveAsync(string itemKey, TimeSpan timeout, CancellationToken cancellationToken, ViewerAttribution? attribution = null)
    {
        if (!ActionCatalog.Contains(itemKey))
        {
            return ("invalid_contract", null);
        }

        var readiness = _readiness();
        if (!readiness.GameReady || !readiness.SceneReady)
        {
            return ("board_not_ready", null);
        }

        var work = new ExecutionWorkItem(itemKey, attribution: attribution);
        if (!_queue.TryEnqueue(work))
        {
            return ("queue_full", null);
        }

        try
        {
            // On timeout the item stays in the queue and may still run later, so the outcome is
            // reported as action_unknown rather than as a failure; cancelling the token reports
            // shutting_down.
            var result = await work.Completion.Task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            return (result.Status, result);
        }
        catch (TimeoutException)
        {
            return ("action_unknown", null);
        }
        catch (OperationCanceledException)
        {
            return ("shutting_down", null);
        }
    }

    /// <summary>
    /// Readiness is checked before the gate, so an unready board returns board_not_ready without
    /// spending the arm. Any gate status other than queued, such as queue_full or
    /// test_already_consumed, is returned as is.
    /// </summary>
    public async Task<(string Status, ActionExecutionResult? Result)> SubmitAsync(string itemKey, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var readiness = _readiness();
        if (!readiness.GameReady || !readiness.SceneReady)
        {
            return ("board_not_ready", null);
        }

        var work = new ExecutionWorkItem(itemKey);
        var enqueueStatus = _gate.TryConsumeAndEnqueue(_queue, work);
        if (enqueueStatus != "queued")
        {
            return (enqueueStatus, null);
        }

        try
        {
            var result = await work.Completion.Task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            return (result.Status, result);
        }
        catch (TimeoutException)
        {
            return ("action_unknown", null);
        }
        catch (OperationCanceledException)
        {
            return ("shutting_down", null);
        }
    }

    public Task<(string Status, ActionExecutionResult? Result)> SubmitAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Shortcut that submits the default sun key through the gated path.
        return SubmitAsync("pvz_add_sun_25", timeout, cancellationToken);
    }

    /// <summary>
    /// Routes the sunflower through the catalog plant path, matching TryArmSunflower on the gate.
    /// </summary>
    public async Task<(string Status, ActionExecutionResult? Result)> SubmitSunflowerAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        return await SubmitCatalogPlantAsync(
            "pvz_spawn_sunflower",
            timeout,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The arm is consumed before readiness and capacity are checked, so a board_not_ready or
    /// queue_full result here has already spent it and the gate must be re-armed before a retry.
    /// For example, armed with a valid plant key on an unready board, the gate returns to
    /// ValidatedOnly and this returns board_not_ready.
    /// </summary>
    public async Task<(string Status, ActionExecutionResult? Result)> SubmitCatalogPlantAsync(string actionKey, TimeSpan timeout, CancellationToken cancellationToken, ViewerAttribution? attribution = null)
    {
        // The resolved entity is discarded; only whether the key resolves matters here.
        if (!EntityCatalog.TryResolveExplicitPlant(actionKey, out _))
        {
            return ("invalid_contract", null);
        }

        var enqueueStatus = _gate.TryConsumeCatalogPlantAttempt(actionKey);
        if (enqueueStatus != "consumed")
        {
            return (enqueueStatus, null);
        }

        var readiness = _readiness();
        if (!readiness.GameReady || !readiness.SceneReady)
        {
            return ("board_not_ready", null);
        }

        var work = new ExecutionWorkItem(actionKey, attribution: attribution);
        if (!_queue.TryEnqueue(work))
        {
            return ("queue_full", null);
        }

        try
        {
            var result = await work.Completion.Task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            return (result.Status, result);
        }
        catch (TimeoutException)
        {
            return ("action_unknown", null);
        }
        catch (OperationCanceledException)
        {
            return ("shutting_down", null);
        }
    }

    /// <summary>
    /// Same sequence as SubmitCatalogPlantAsync, validated against explicit zombies instead.
    /// </summary>
    public async Task<(string Status, ActionExecutionResult? Result)> SubmitCatalogZombieAsync(string actionKey, TimeSpan timeout, CancellationToken cancellationToken, ViewerAttribution? attribution = null)
    {
        if (!EntityCatalog.TryResolveExplicitZombie(actionKey, out _))
        {
            return ("invalid_contract", null);
        }

        var enqueueStatus = _gate.TryConsumeCatalogZombieAttempt(actionKey);
        if (enqueueStatus != "consumed")
        {
            return (enqueueStatus, null);
        }

        var readiness = _readiness();
        if (!readiness.GameReady || !readiness.SceneReady)
        {
            return ("board_not_ready", null);
        }

        var work = new ExecutionWorkItem(actionKey, attribution: attribution);
        if (!_queue.TryEnqueue(work))
        {
            return ("queue_full", null);
        }

        try
        {
            var result = await work.Completion.Task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            return (result.Status, result);
        }
        catch (TimeoutException)
        {
            return ("action_unknown", null);
        }
        catch (OperationCanceledException)
        {
            return ("shutting_down", null);
        }
    }

    /// <summary>
    /// Same consume-first sequence as the catalog paths, with no viewer attribution on the work
    /// item.
    /// </summary>
    public async Task<(string Status, ActionExecutionResult? Result)> SubmitMowerAsync(string actionKey, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (!ActionCatalog.IsMowerAction(actionKey))
        {
            return ("invalid_contract", null);
        }

        var enqueueStatus = _gate.TryConsumeMowerAttempt(actionKey);
        if (enqueueStatus != "consumed")
        {
            return (enqueueStatus, null);
        }

        var readiness = _readiness();
        if (!readiness.GameReady || !readiness.SceneReady)
        {
            return ("board_not_ready", null);
        }

        var work = new ExecutionWorkItem(actionKey);
        if (!_queue.TryEnqueue(work))
        {
            return ("queue_full", null);
        }

        try
        {
            var result = await work.Completion.Task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            return (result.Status, result);
        }
        catch (TimeoutException)
        {
            return ("action_unknown", null);
        }
        catch (OperationCanceledException)
        {
            return ("shutting_down", null);
        }
    }
}
