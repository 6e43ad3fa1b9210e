/*
 * Polls competing targets in order on the main thread until one reports it is active, and stops at
 * that point. No target is polled while any of them is already active.
 */
namespace PvZFusionConnector.Runtime;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed record ArmPollTarget(Func<bool> IsActive, Action Poll);

public sealed class ExclusiveArmPoller(params ArmPollTarget[] targets)
{
    private readonly IReadOnlyList<ArmPollTarget> _targets = targets;

    public void PollOnMainThread()
    {
        // Ownership may change while an earlier selected target polls. Checking
        // here prevents a later target from skipping setup its owner installed.
        if (_targets.Any(target => target.IsActive()))
        {
            return;
        }

        foreach (var target in _targets)
        {
            target.Poll();
            // Re-checking all targets after each poll stops later targets from polling once an
            // earlier one has taken control.
            if (_targets.Any(candidate => candidate.IsActive()))
            {
                break;
            }
        }
    }
}

public sealed record ViewerAttribution(string DisplayName, string AvatarUrl)
{
    public bool IsPresent => !string.IsNullOrWhiteSpace(DisplayName);
}
