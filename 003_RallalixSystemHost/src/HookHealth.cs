/*
 * Decides when a hook should be reinstalled: the gap between raw and hook-seen events must exceed
 * the last acknowledged gap for 500 ms with no hook progress. It then reports true once and stores
 * that gap as acknowledged.
 */
namespace Rallalix.SystemHost;

internal sealed class HookHealth
{
    private long acknowledgedMissing;
    private long observedHook;
    private long quietSince;
    private bool pending;

    public bool ShouldReinstall(long rawCount, long passedHookCount, long nowNs)
    {
        var missing = rawCount - passedHookCount;
        // Any hook progress restarts the wait. Example: raw 10, hook 8 at t0, so missing 2; true
        // comes at t0+0.5 s, and acknowledgedMissing becomes 2.
        if (passedHookCount != observedHook)
        {
            observedHook = passedHookCount;
            pending = false;
        }

        if (missing <= acknowledgedMissing)
        {
            pending = false;
            return false;
        }

        if (!pending)
        {
            quietSince = nowNs;
            pending = true;
        }

        if (unchecked(nowNs - quietSince) < 500_000_000)
            return false;

        acknowledgedMissing = missing;
        pending = false;
        return true;
    }
}
