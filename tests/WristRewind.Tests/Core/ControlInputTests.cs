/*
 * Checks how ControlInput.Create turns raw controller readings into a grip flag, a clamped axis, a
 * tracked flag and a rotation. Each call passes a source, an axis value, a button, a tracked flag,
 * a rotation and the grip state from before, and the asserts read the built value back.
 */
using System.Numerics;
using WristRewind.Core;

namespace WristRewind.Tests.Core;

public class ControlInputTests
{
    [Fact]
    public void GripHasHysteresisAndTheButtonCountsAsFullyPulled()
    {
        // With the grip not held before, 0.5 stays released and 0.55 closes it. Once held, 0.3
        // keeps it closed and 0.29 lets go, so the last argument picks which threshold applies.
        Assert.False(ControlInput.Create(InputSource.UnityXR, 0.5f, false, true, Quaternion.Identity, false).Grip);
        Assert.True(ControlInput.Create(InputSource.UnityXR, 0.55f, false, true, Quaternion.Identity, false).Grip);
        Assert.True(ControlInput.Create(InputSource.UnityXR, 0.3f, false, true, Quaternion.Identity, true).Grip);
        Assert.False(ControlInput.Create(InputSource.UnityXR, 0.29f, false, true, Quaternion.Identity, true).Grip);
        // A pressed button turns a NaN axis into a full pull of 1. With no button, NaN reads as 0
        // and 3 is clamped down to 1.
        var pressed = ControlInput.Create(InputSource.UnityXR, float.NaN, true, true, Quaternion.Identity, false);
        Assert.Equal((1f, true), (pressed.Axis, pressed.Grip));
        Assert.Equal(0, ControlInput.Create(InputSource.UnityXR, float.NaN, false, true, Quaternion.Identity, false).Axis);
        Assert.Equal(1, ControlInput.Create(InputSource.UnityXR, 3, false, true, Quaternion.Identity, false).Axis);
    }

    [Fact]
    public void AnInvalidRotationIsUntrackedIdentity()
    {
        // A quaternion of length 3, or one with a NaN part, comes back as untracked identity.
        // Length 1.05 is accepted and returned normalised with W at 1, and a false tracked flag
        // alone also gives untracked.
        var bad = ControlInput.Create(InputSource.UnityXR, 1, false, true, new Quaternion(0, 0, 0, 3), false);
        Assert.Equal((false, Quaternion.Identity), (bad.Tracked, bad.Rotation));
        var nan = ControlInput.Create(InputSource.UnityXR, 1, false, true, new Quaternion(float.NaN, 0, 0, 1), false);
        Assert.False(nan.Tracked);
        var good = ControlInput.Create(InputSource.UnityXR, 1, false, true, new Quaternion(0, 0, 0, 1.05f), false);
        Assert.Equal((true, 1f), (good.Tracked, good.Rotation.W));
        Assert.False(ControlInput.Create(InputSource.UnityXR, 1, false, false, Quaternion.Identity, false).Tracked);
    }
}
