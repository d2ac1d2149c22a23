/*
 * Drives LevelGate.Ready with a loading flag, a rig identifier and a clock to check when it opens
 * after a level load, using a delay of 3.
 */
using WristRewind.Core;

namespace WristRewind.Tests.Core;

public class LevelGateTests
{
    [Fact]
    public void OpensOnlyAfterTheSameRigStoodForTheDelay()
    {
        // Nothing opens before Loaded. After it, rig 7 first seen at 1 opens at 4, and switching
        // to rig 8 at 5 restarts the wait until 8.
        var gate = new LevelGate(3);
        Assert.False(gate.Ready(false, 7, 0));
        gate.Loaded();
        Assert.False(gate.Ready(false, 7, 1));
        Assert.False(gate.Ready(false, 7, 3.9));
        Assert.True(gate.Ready(false, 7, 4));
        Assert.False(gate.Ready(false, 8, 5));
        Assert.False(gate.Ready(false, 8, 7.9));
        Assert.True(gate.Ready(false, 8, 8));
    }

    [Fact]
    public void LoadingNoRigABackwardClockAndResetCloseIt()
    {
        var gate = new LevelGate(3);
        gate.Loaded();
        gate.Ready(false, 7, 0);
        // Loading, rig 0 and a NaN clock each keep the gate shut. A clock that falls from 20 to 10
        // restarts the delay, so it opens at 13.
        Assert.False(gate.Ready(true, 7, 5));
        Assert.False(gate.Ready(false, 7, 6));
        Assert.False(gate.Ready(false, 0, 10));
        Assert.False(gate.Ready(false, 7, double.NaN));
        gate.Ready(false, 7, 20);
        Assert.False(gate.Ready(false, 7, 10));
        Assert.True(gate.Ready(false, 7, 13));
        gate.Reset();
        Assert.False(gate.IsLoaded);
        Assert.False(gate.Ready(false, 7, 30));
    }
}
