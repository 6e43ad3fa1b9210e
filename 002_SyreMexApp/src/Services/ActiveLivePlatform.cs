/*
 * Holds the current live platform in one process-wide static property, without locking.
 */
using SyreMex.Core.Live;

namespace SyreMex.App.Services;

public static class ActiveLivePlatform
{
    public static LivePlatform Current { get; set; }
}
