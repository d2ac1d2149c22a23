/*
 * Ready only after the level has loaded and one nonzero rig id has been seen on consecutive calls
 * for delay seconds.
 */
namespace WristRewind.Core;

internal sealed class LevelGate(double delay = 3)
{
    private bool loaded;
    private int rig;
    private double since;

    public bool IsLoaded => loaded;

    public void Loaded()
    {
        loaded = true;
        rig = 0;
    }

    public void Reset()
    {
        loaded = false;
        rig = 0;
    }

    public bool Ready(bool loading, int rigId, double now)
    {
        if (!loaded || loading || rigId == 0 || !double.IsFinite(now))
        {
            // Any failed check forgets the rig, restarting the wait.
            rig = 0;
            return false;
        }
        if (rig != rigId)
        {
            rig = rigId;
            since = now;
            return false;
        }
        if (now < since)
        {
            // A backwards clock restarts the wait too.
            since = now;
            return false;
        }
        return now - since >= delay;
    }
}
