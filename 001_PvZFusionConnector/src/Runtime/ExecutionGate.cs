/*
 * Holds a one-shot permission for test actions behind one lock. An arm call moves the mode from
 * ValidatedOnly to ArmedTest and records one action key, and a matching consume call spends it.
 * Catalog plant, catalog zombie and mower consumes return straight to ValidatedOnly.
 * TryConsumeAndEnqueue instead moves to TestConsumed and stays there until RestoreValidatedOnly.
 * Each read and change of the mode and key pair happens under _gate.
 */
namespace PvZFusionConnector.Runtime;

public sealed class ExecutionGate
{
    private readonly object _gate = new();
    private ExecutionMode _mode = ExecutionMode.ValidatedOnly;
    /// <summary>
    /// Key the current arm is bound to; null whenever the mode is ValidatedOnly, but kept after
    /// TryConsumeAndEnqueue moves to TestConsumed.
    /// </summary>
    private string? _armedAction;

    public ExecutionMode Mode
    {
        get
        {
            lock (_gate)
            {
                return _mode;
            }
        }
    }

    /// <summary>
    /// Arms are tried top to bottom and the first match wins, so an action the catalog treats as an
    /// explicit plant reports armed_catalog_plant_test even if it also equals one of the literal
    /// keys further down.
    /// </summary>
    public string ModeName()
    {
        ExecutionMode mode;
        string? armedAction;
        lock (_gate)
        {
            mode = _mode;
            armedAction = _armedAction;
        }

        return mode switch
        {
            ExecutionMode.ArmedTest when Configuration.ActionCatalog.IsExplicitCatalogPlant(armedAction) => "armed_catalog_plant_test",
            ExecutionMode.ArmedTest when Configuration.ActionCatalog.IsExplicitCatalogZombie(armedAction) => "armed_catalog_zombie_test",
            ExecutionMode.ArmedTest when Configuration.ActionCatalog.IsMowerAction(armedAction) => "armed_mower_test",
            ExecutionMode.ArmedTest when armedAction == "pvz_spawn_basic_plant" => "armed_plant_test",
            ExecutionMode.ArmedTest when armedAction == "pvz_spawn_basic_zombie" => "armed_zombie_test",
            ExecutionMode.ArmedTest => "armed_test",
            ExecutionMode.TestConsumed => "test_consumed",
            _ => "validated_only"
        };
    }
    public string? ArmedAction
    {
        get
        {
            lock (_gate)
            {
                return _armedAction;
            }
        }
    }
    /// <summary>
    /// Arms only from ValidatedOnly, so a second arm, or any arm after TestConsumed, returns false
    /// until RestoreValidatedOnly runs. The sunflower key is refused here so it can only be armed
    /// through TryArmCatalogPlant and its catalog check; any other string is stored as given and
    /// matched only at consume time.
    /// </summary>
    public bool TryArm(string action = "pvz_add_sun_25")
    {
        lock (_gate)
        {
            if (_mode != ExecutionMode.ValidatedOnly || string.Equals(action, "pvz_spawn_sunflower", StringComparison.Ordinal))
            {
                return false;
            }

            _mode = ExecutionMode.ArmedTest;
            _armedAction = action;
            return true;
        }
    }

    public bool SunflowerAttemptConsumed => false;

    public bool TryArmSunflower()
    {
        return TryArmCatalogPlant("pvz_spawn_sunflower");
    }

    /// <summary>
    /// Same transition as TryArm, but the key must also pass the catalog's armed-plant check; a
    /// refused key leaves the current state untouched.
    /// </summary>
    public bool TryArmCatalogPlant(string action)
    {
        lock (_gate)
        {
            if (_mode != ExecutionMode.ValidatedOnly || !Configuration.ActionCatalog.IsArmedCatalogPlantAllowed(action))
            {
                return false;
            }

            _mode = ExecutionMode.ArmedTest;
            _armedAction = action;
            return true;
        }
    }

    /// <summary>
    /// Zombie counterpart of TryArmCatalogPlant, checked against the catalog's armed-zombie rule.
    /// </summary>
    public bool TryArmCatalogZombie(string action)
    {
        lock (_gate)
        {
            if (_mode != ExecutionMode.ValidatedOnly || !Configuration.ActionCatalog.IsArmedCatalogZombieAllowed(action))
            {
                return false;
            }

            _mode = ExecutionMode.ArmedTest;
            _armedAction = action;
            return true;
        }
    }

    /// <summary>
    /// Mower counterpart; any key the catalog reports as a mower action can be armed.
    /// </summary>
    public bool TryArmMower(string action)
    {
        lock (_gate)
        {
            if (_mode != ExecutionMode.ValidatedOnly || !Configuration.ActionCatalog.IsMowerAction(action))
            {
                return false;
            }

            _mode = ExecutionMode.ArmedTest;
            _armedAction = action;
            return true;
        }
    }

    public void RestoreValidatedOnly()
    {
        lock (_gate)
        {
            _mode = ExecutionMode.ValidatedOnly;
            _armedAction = null;
        }
    }

    internal string TryConsumeSunflowerAttempt()
    {
        return TryConsumeCatalogPlantAttempt("pvz_spawn_sunflower");
    }

    /// <summary>
    /// Spends the arm only when the mode is ArmedTest, the stored key equals action ordinally, and
    /// the catalog counts it as an explicit plant. For example, after TryArm("pvz_add_sun_25") a
    /// call with "pvz_spawn_sunflower" returns action_not_armed and the sun arm stays in place. On
    /// success the gate returns to ValidatedOnly at once.
    /// </summary>
    internal string TryConsumeCatalogPlantAttempt(string action)
    {
        lock (_gate)
        {
            if (_mode != ExecutionMode.ArmedTest || !string.Equals(_armedAction, action, StringComparison.Ordinal) || !Configuration.ActionCatalog.IsExplicitCatalogPlant(action))
            {
                return "action_not_armed";
            }

            _mode = ExecutionMode.ValidatedOnly;
            _armedAction = null;
            return "consumed";
        }
    }

    internal string TryConsumeCatalogZombieAttempt(string action)
    {
        lock (_gate)
        {
            if (_mode != ExecutionMode.ArmedTest || !string.Equals(_armedAction, action, StringComparison.Ordinal) || !Configuration.ActionCatalog.IsExplicitCatalogZombie(action))
            {
                return "action_not_armed";
            }

            _mode = ExecutionMode.ValidatedOnly;
            _armedAction = null;
            return "consumed";
        }
    }

    internal string TryConsumeMowerAttempt(string action)
    {
        lock (_gate)
        {
            if (_mode != ExecutionMode.ArmedTest || !string.Equals(_armedAction, action, StringComparison.Ordinal) || !Configuration.ActionCatalog.IsMowerAction(action))
            {
                return "action_not_armed";
            }

            _mode = ExecutionMode.ValidatedOnly;
            _armedAction = null;
            return "consumed";
        }
    }

    /// <summary>
    /// Check and enqueue happen inside one lock, so two callers cannot both queue the same arm. If
    /// the queue is full the mode stays ArmedTest and the caller may retry. On success it becomes
    /// TestConsumed with the key kept, so later calls get test_already_consumed.
    /// </summary>
    internal string TryConsumeAndEnqueue(ExecutionQueue queue, ExecutionWorkItem item)
    {
        lock (_gate)
        {
            if (_mode == ExecutionMode.ValidatedOnly)
            {
                return "action_not_armed";
            }

            if (_mode == ExecutionMode.TestConsumed)
            {
                return "test_already_consumed";
            }

            if (!string.Equals(_armedAction, item.ItemKey, StringComparison.Ordinal))
            {
                return "action_not_armed";
            }

            if (!queue.TryEnqueue(item))
            {
                return "queue_full";
            }

            _mode = ExecutionMode.TestConsumed;
            return "queued";
        }
    }
}
