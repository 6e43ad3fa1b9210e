/*
 * Runs queued actions on the main thread, dequeuing and executing items until the queue is empty
 * or 8 ms have passed. Each item is routed by its key to one executor and its completion is set
 * with the result. A successful result with a tracked transform and present attribution is then
 * registered with the optional overlay. Missing executors are replaced by their Unavailable
 * instances, and the mower executor by one built with a provider that returns null.
 */
using System;
using System.Diagnostics;
using PvZFusionConnector.Configuration;

namespace PvZFusionConnector.Runtime;

/// <summary>Bounded validated-action pump.</summary>
public sealed class MainThreadDispatcher
{
    public static readonly TimeSpan FrameBudget = TimeSpan.FromMilliseconds(8);
    private readonly ExecutionQueue _queue;
    private readonly SunActionExecutor _executor;
    private readonly PlantActionExecutor _plantExecutor;
    private readonly ZombieActionExecutor _zombieExecutor;
    private readonly CatalogPlantActionExecutor _catalogPlantExecutor;
    private readonly MowerActionExecutor _mowerExecutor;
    private readonly ViewerOverlayManager? _overlay;

    public MainThreadDispatcher(
        ExecutionQueue queue,
        SunActionExecutor executor,
        PlantActionExecutor? plantExecutor = null,
        ZombieActionExecutor? zombieExecutor = null,
        CatalogPlantActionExecutor? catalogPlantExecutor = null,
        ViewerOverlayManager? overlay = null,
        MowerActionExecutor? mowerExecutor = null)
    {
        _queue = queue;
        _executor = executor;
        _plantExecutor = plantExecutor ?? PlantActionExecutor.Unavailable;
        _zombieExecutor = zombieExecutor ?? ZombieActionExecutor.Unavailable;
        _catalogPlantExecutor = catalogPlantExecutor ?? CatalogPlantActionExecutor.Unavailable;
        _overlay = overlay;
        _mowerExecutor = mowerExecutor ?? new MowerActionExecutor(() => null, null);
    }

    /// <summary>
    /// The budget is checked after each item, so at least one item runs per call and a slow item
    /// can overrun. For example, with items of 3 ms each, elapsed time reaches 9 ms after three
    /// items and the loop ends.
    /// </summary>
    public void PumpValidatedOnly()
    {
        var stopwatch = Stopwatch.StartNew();
        do
        {
            if (!_queue.TryDequeue(out var item) || item is null)
            {
                break;
            }

            Execute(item);
        }
        while (stopwatch.Elapsed < FrameBudget);
    }

    private void Execute(ExecutionWorkItem item)
    {
        ActionExecutionResult result;
        try
        {
            // The two fixed keys are checked first, then catalog plants, catalog zombies and mower
            // actions. Any other key goes to the sun executor.
            result = item.ItemKey switch
            {
                "pvz_spawn_basic_plant" => _plantExecutor.ExecuteOnMainThread(),
                "pvz_spawn_basic_zombie" => _zombieExecutor.ExecuteOnMainThread(),
                _ when ActionCatalog.IsExplicitCatalogPlant(item.ItemKey) =>
                    _catalogPlantExecutor.ExecuteOnMainThread(item.ItemKey),
                _ when ActionCatalog.IsExplicitCatalogZombie(item.ItemKey) =>
                    _zombieExecutor.ExecuteOnMainThread(item.ItemKey),
                _ when ActionCatalog.IsMowerAction(item.ItemKey) =>
                    _mowerExecutor.ExecuteOnMainThread(item.ItemKey),
                _ => _executor.ExecuteOnMainThread()
            };
        }
        catch
        {
            // An executor exception becomes an unexecuted action_unknown result, so the waiting
            // caller still completes.
            result = new ActionExecutionResult(
                "action_unknown",
                false,
                BalanceBefore: null,
                BalanceAfter: null,
                ActionKey: item.ItemKey);
        }

        // TrySetResult does not throw if the completion is already set. The overlay is handled
        // only after the result is delivered.
        item.Completion.TrySetResult(result);
        if (!result.Executed || result.TrackingTransform is null || item.Attribution?.IsPresent != true)
        {
            return;
        }

        try
        {
            _overlay?.Register(result.TrackingTransform, item.Attribution);
        }
        catch
        {
            // Annotation is best-effort and must not alter the completed action.
        }
    }
}
