/*
 * Feeds ProjectileLifetime.Observe a run of frames, each with three flags, a counter and a clock,
 * and checks on which frames a start is reported.
 */
using WristRewind.Core;

namespace WristRewind.Tests.Core;

public class ProjectileLifetimeTests
{
    [Fact]
    public void AStartIsSeenOnceUntilTheShotRestarts()
    {
        var life = new ProjectileLifetime();
        Assert.False(life.Observe(false, false, false, 0, 0));
        // The first active frame reports a start and the next does not. The third flag, a counter
        // falling from 3 to 1 and a clock falling from 0.4 to 0.35 each report a start again, and
        // the second flag holds one back.
        Assert.True(life.Observe(true, false, false, 1, 0.1));
        Assert.False(life.Observe(true, false, false, 2, 0.2));
        Assert.True(life.Observe(true, false, true, 3, 0.3));
        Assert.True(life.Observe(true, false, false, 1, 0.4));
        Assert.True(life.Observe(true, false, false, 2, 0.35));
        Assert.False(life.Observe(true, true, false, 3, 0.5));
        Assert.True(life.Observe(true, false, false, 4, 0.6));
    }

    [Fact]
    public void RebaseKeepsARewoundClockFromLookingLikeARestart()
    {
        var life = new ProjectileLifetime();
        life.Observe(true, false, false, 1, 5);
        // Without the rebase, 2.01 after 5 would be a backward clock, which reports a start as
        // shown above.
        life.Rebase(2);
        Assert.False(life.Observe(true, false, false, 2, 2.01));
    }
}
