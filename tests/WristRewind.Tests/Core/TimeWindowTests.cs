/*
 * Checks TimeWindow, a clock with a one-second look-back inside which a scrub cursor moves,
 * through Advance, Begin, Seek and End.
 */
using WristRewind.Core;

namespace WristRewind.Tests.Core;

public class TimeWindowTests
{
    [Fact]
    public void AdvanceCapsStepsAndIgnoresBadOnes()
    {
        // A length of 0 is refused. A step of 5 is capped to 0.1 and NaN and -1 add nothing, so
        // Now is 0.1, too little history for Begin to succeed.
        Assert.Throws<ArgumentOutOfRangeException>(() => new TimeWindow(0));
        var window = new TimeWindow(1);
        window.Advance(5);
        window.Advance(float.NaN);
        window.Advance(-1);
        Assert.Equal(0.1, window.Now, 6);
        Assert.False(window.Begin());
    }

    [Fact]
    public void SeekStaysInsideTheWindowAndReportsTheRateAchieved()
    {
        var window = new TimeWindow(1);
        // Twenty steps of 0.1 put Now at 2 and Oldest at 1. Once scrubbing has begun, a further
        // Advance leaves Now at 2.
        for (var i = 0; i < 20; i++) window.Advance(0.1f);
        Assert.Equal(1, window.Oldest, 5);
        Assert.True(window.Begin());
        window.Advance(0.1f);
        Assert.Equal(2, window.Now, 5);
        // A rate of -2 over 0.05 s moves the cursor back 0.1 to 1.9. Going forward 0.1 reaches the
        // present at 2, and the next forward seek is blocked, so the rate reads 0.
        window.Seek(-2, 0.05f);
        Assert.Equal((1.9, -2f), (Math.Round(window.Cursor, 5), MathF.Round(window.PlaybackRate, 3)));
        window.Seek(1, 0.1f);
        window.Seek(1, 0.05f);
        Assert.Equal((2, 0f), (Math.Round(window.Cursor, 5), window.PlaybackRate));
        // Repeated large backward seeks stop at Oldest, 1.
        for (var i = 0; i < 20; i++) window.Seek(-12, 1);
        Assert.Equal(1, window.Cursor, 5);
    }

    [Fact]
    public void CommitMovesNowBackWithoutReopeningTheOldest()
    {
        var window = new TimeWindow(1);
        for (var i = 0; i < 20; i++) window.Advance(0.1f);
        window.Begin();
        // End(false) returns the cursor to Now at 2. After seeking back 0.5 again, End(true) moves
        // Now to 1.5 while Oldest stays at 1.
        window.Seek(-5, 0.1f);
        window.End(false);
        Assert.Equal((2, 2), (Math.Round(window.Now, 5), Math.Round(window.Cursor, 5)));
        window.Begin();
        window.Seek(-5, 0.1f);
        window.End(true);
        Assert.False(window.Scrubbing);
        Assert.Equal((1.5, 1.5), (Math.Round(window.Now, 5), Math.Round(window.Cursor, 5)));
        Assert.Equal(1, window.Oldest, 5);
    }
}
