/*
 * Checks WristDial, which turns the hand's roll about Z, measured from a calibrated pose, into a
 * signed, smoothed rate. Roll builds a pose from degrees. Settle reads one pose ten times with 0.2
 * s steps so the smoothing reaches its target. Every read here passes deadzone 10, maximum 70 and
 * speed 4.
 */
using System.Numerics;
using WristRewind.Core;

namespace WristRewind.Tests.Core;

public class WristDialTests
{
    static Quaternion Roll(float degrees) => Quaternion.CreateFromAxisAngle(Vector3.UnitZ, degrees * MathF.PI / 180);

    static float Settle(WristDial dial, Quaternion pose, bool invert = false)
    {
        var rate = 0f;
        for (var i = 0; i < 10; i++) Assert.True(dial.Read(pose, 0.2f, 10, 70, 4, invert, out rate));
        return rate;
    }

    [Fact]
    public void RollPastTheDeadzoneGivesASquaredSmoothedRate()
    {
        var dial = new WristDial();
        // Reading fails before any calibration, and a zero quaternion is refused as a calibration
        // pose.
        Assert.False(dial.Read(Roll(40), 0.01f, 10, 70, 4, false, out _));
        Assert.False(dial.Calibrate(new Quaternion(0, 0, 0, 0)));
        Assert.True(dial.Calibrate(Quaternion.Identity));
        Assert.True(dial.Read(Roll(40), 0.01f, 10, 70, 4, false, out var first));
        // roll 40, deadzone 10, maximum 70: magnitude 0.5, target -0.25 x speed.
        Assert.InRange(first, -0.2f, -0.01f);
        // Once settled, the target of -0.25 times speed 4 gives -1, and Roll reports the 40
        // degrees measured.
        Assert.Equal(-1, Settle(dial, Roll(40)), 3);
        Assert.Equal(40, dial.Roll, 2);
    }

    [Fact]
    public void InvertAndDeadzone()
    {
        var dial = new WristDial();
        dial.Calibrate(Quaternion.Identity);
        // Invert flips the sign to +1. A roll of 5 lies inside the 10-degree deadzone and gives 0.
        // A roll of 90 is past the maximum, so the magnitude is 1, and squared times 4 gives 4.
        Assert.Equal(1, Settle(dial, Roll(40), true), 3);
        Assert.Equal(0, Settle(dial, Roll(5), true));
        Assert.Equal(4, Settle(dial, Roll(90), true), 3);
    }

    [Fact]
    public void JumpsLongFramesAndOffAxisTurnsAreRejected()
    {
        var dial = new WristDial();
        dial.Calibrate(Quaternion.Identity);
        // A turn of 3 radians about X is refused, but calibration is kept. A jump to 80 degrees in
        // 0.01 s, or a 0.3 s frame, is refused and clears calibration.
        Assert.False(dial.Read(Quaternion.CreateFromAxisAngle(Vector3.UnitX, 3), 0.2f, 10, 70, 4, false, out _));
        Assert.True(dial.Calibrated);
        Assert.False(dial.Read(Roll(80), 0.01f, 10, 70, 4, false, out _));
        Assert.False(dial.Calibrated);
        dial.Calibrate(Quaternion.Identity);
        Assert.False(dial.Read(Roll(20), 0.3f, 10, 70, 4, false, out _));
        Assert.False(dial.Calibrated);
    }
}
