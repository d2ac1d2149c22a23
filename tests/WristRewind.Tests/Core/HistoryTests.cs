/*
 * Exercises History<T>, a bounded buffer of values ordered by double times, through adding,
 * overwriting, dropping the oldest, sampling between neighbours and trimming. Each test builds its
 * own history, so no state carries between tests.
 */
using WristRewind.Core;

namespace WristRewind.Tests.Core;

public class HistoryTests
{
    [Fact]
    public void AddRejectsBadTimesAndOverwritesARepeatedOne()
    {
        // A capacity of 1 and a NaN time are refused, and a time earlier than the newest throws.
        // An equal time replaces the stored value, so Count stays 1.
        Assert.Throws<ArgumentOutOfRangeException>(() => new History<int>(1));
        var history = new History<int>(4);
        Assert.Throws<ArgumentOutOfRangeException>(() => history.Add(double.NaN, 1));
        history.Add(1, 10);
        Assert.Throws<ArgumentException>(() => history.Add(0.5, 2));
        history.Add(1, 11);
        Assert.Equal(1, history.Count);
        Assert.True(history.Sample(1, out var value, out _, out _));
        Assert.Equal(11, value);
    }

    [Fact]
    public void AFullBufferDropsTheOldest()
    {
        var history = new History<int>(3);
        // Times 1 to 4 go into capacity 3, leaving 2, 3 and 4. The time 1.5 now lies before the
        // oldest, so sampling it fails.
        for (var i = 1; i <= 4; i++) history.Add(i, i);
        Assert.Equal((3, 2d, 4d), (history.Count, history.Oldest, history.Newest));
        Assert.False(history.Sample(1.5, out _, out _, out _));
    }

    [Fact]
    public void SampleBlendsBetweenNeighboursAndClampsAfterTheNewest()
    {
        var history = new History<int>(8);
        history.Add(1.0, 10);
        history.Add(1.5, 20);
        // 1.2 lies 0.2 into the 0.5 gap from 1.0 to 1.5, so the blend is 0.4 between 10 and 20. A
        // time past the newest returns the newest twice with blend 0.
        Assert.True(history.Sample(1.2, out var a, out var b, out var blend));
        Assert.Equal((10, 20), (a, b));
        Assert.Equal(0.4f, blend, 4);
        Assert.True(history.Sample(9, out a, out b, out blend));
        Assert.Equal((20, 20, 0f), (a, b, blend));
        // A time 0.0000005 before the oldest still samples, so a small tolerance applies below the
        // first entry. 0.9 fails, and so does an empty history.
        Assert.True(history.Sample(1 - 0.0000005, out a, out _, out _));
        Assert.False(history.Sample(0.9, out _, out _, out _));
        Assert.False(new History<int>(2).Sample(0, out _, out _, out _));
    }

    [Fact]
    public void CutTrimAndClear()
    {
        var history = new History<int>(8);
        for (var i = 0; i < 5; i++) history.Add(i, i);
        // Cutting after 2.5 drops times 3 and 4 and leaves 0, 1 and 2.
        history.CutAfter(2.5);
        Assert.Equal(2, history.Newest);
        history.TrimBefore(1.5);
        // The last sample at or before the time stays so it can still be sampled.
        Assert.Equal((2, 1d), (history.Count, history.Oldest));
        history.Clear();
        Assert.Equal(0, history.Count);
    }
}
