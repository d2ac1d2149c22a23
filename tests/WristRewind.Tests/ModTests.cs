/*
 * Runs RewindMod through the Game harness frame by frame at 90 per second and checks what the
 * player would get: object positions, log lines, menu elements, saved settings, the wrist label,
 * the sigil and audio sources. Most tests make their own Game and dispose it. Its constructor
 * clears the scene and deletes the preferences file, so settings pressed in one test do not reach
 * the next.
 */
using System.Text.RegularExpressions;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Utilities;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR;
using Object = UnityEngine.Object;

namespace WristRewind.Tests;

/// <summary>The mod's controls, driven through RewindMod frame by frame as the game runs it.</summary>
public class ModTests
{
    [Fact]
    public void RecordingWaitsForAStableRigAndUnloadCancelsTheScrub()
    {
        // Without the 3.1 s wait, 2.9 s passes with no recording, and 0.3 s more crosses the
        // three-second rig check.
        using var game = new Game(wait: false);
        game.Run(2.9f);
        Assert.DoesNotContain("Recording active", game.Log.ToString());
        game.Run(0.3f);
        Assert.Contains("Scene discovery complete. Recording active.", game.Log.ToString());
        var box = game.Rewind(out var present);
        Assert.True(box.position.x < present - 0.2f);
        // Unloading mid-scrub puts the box back at the present and leaves it non-kinematic.
        Hooking.RaiseLevelUnloaded();
        Assert.Equal((present, false), (box.position.x, box.isKinematic));
    }

    [Fact]
    public void OnlyNearbyObjectsOutsideTheRigAreRecorded()
    {
        using var game = new Game();
        // Only the plain box should rewind. Far starts 150 m away, Carried is parented under the
        // rig, and the last box is named like the mod's own objects.
        Rigidbody[] boxes = [game.Box(), game.Box("Far", 150), game.Box("Carried", 1, Player.RigManager!.transform), game.Box("WristRewind marker")];
        game.Run(1);
        var before = boxes.Select(b => b.position.x).ToArray();
        game.Key(Keyboard.current!.f6Key, true);
        game.Run(0.5f);
        game.Key(Keyboard.current.f6Key, false);
        Assert.Equal([true, false, false, false], boxes.Select((b, i) => b.position.x < before[i]));
    }

    [Fact]
    public void WristTwistRewindsPlaysForwardAndKeepsTheMomentOnRelease()
    {
        using var game = new Game();
        var box = game.Box();
        game.Run(2);
        game.Grip(true);
        var present = box.position.x;
        // Twisting to 40 while gripping rewinds more than 0.5 m in a second, and -40 plays
        // forward. At 5 degrees the box holds still. On release the held moment is kept and
        // physics resumes at 1 m/s, so half a second adds 0.5.
        game.Twist(40, 1);
        var rewound = box.position.x;
        Assert.True(rewound < present - 0.5f);
        game.Twist(-40, 0.3f);
        Assert.True(box.position.x > rewound + 0.05f);
        game.Twist(5);
        var paused = box.position.x;
        game.Run(0.3f);
        Assert.Equal(paused, box.position.x);
        game.Grip(false);
        game.Run(0.5f);
        Assert.Equal(paused + 0.5f, box.position.x, 2);
        ((BoolElement)game.Menu("Invert wrist twist")).Press();
        game.Twist(0);
        game.Grip(true);
        var inverted = box.position.x;
        game.Twist(-40, 0.5f);
        Assert.True(box.position.x < inverted - 0.2f);
    }

    [Fact]
    public void TheGameControllerThenTheRigControllerRewindOnTheRightHand()
    {
        using var game = new Game();
        ((BoolElement)game.Menu("Use right hand")).Press();
        var marrow = new MarrowXRController { IsConnected = true, IsTracking = true };
        MarrowGame.xr = new() { RightController = marrow };
        game.GripInput = down => marrow.GripButton = down;
        game.TurnInput = rotation => marrow.Rotation = rotation;
        var box = game.Rewind(out var present);
        Assert.True(box.position.x < present - 0.2f);
        game.Key(Keyboard.current!.f8Key, true);
        Assert.Contains("input=Marrow", game.Log.ToString());
        game.Key(Keyboard.current.f8Key, false);
        game.Grip(false);
        game.Twist(0);
        var rig = Game.Make("Right controller", Vector3.zero, Player.RigManager!.transform).AddComponent<BaseController>();
        Player.RightController = rig;
        MarrowGame.xr = null;
        game.GripInput = down => rig.gripForce = down ? 1 : 0;
        game.TurnInput = rotation => rig.transform.rotation = rotation;
        game.Grip(true);
        var again = box.position.x;
        game.Twist(40, 0.5f);
        Assert.True(box.position.x < again - 0.2f);
        game.Key(Keyboard.current.f8Key, true);
        Assert.Contains("input=Controller", game.Log.ToString());
    }

    [Fact]
    public void F6RewindsOneSecondPerSecondAndKeepsItOnRelease()
    {
        using var game = new Game();
        var box = game.Box();
        game.Run(2);
        game.Key(Keyboard.current!.f6Key, true);
        var present = box.position.x;
        game.Run(1);
        game.Key(Keyboard.current.f6Key, false);
        // The box moves at 1 m/s, so a second of F6 puts it 1 m back, and on release it is no
        // longer kinematic.
        Assert.Equal(present - 1, box.position.x, 2);
        Assert.False(box.isKinematic);
    }

    [Fact]
    public void F9ReturnsToThePresentAndTheGripMustBePressedAgain()
    {
        using var game = new Game();
        var box = game.Rewind(out var present);
        // F9 returns to the present mid-scrub, and the grip still held no longer scrubs, so a
        // 60-degree twist lets the box run forward. Releasing and gripping again rewinds once
        // more.
        game.Key(Keyboard.current!.f9Key, true);
        Assert.Equal(present, box.position.x);
        game.Twist(60, 0.3f);
        Assert.True(box.position.x > present + 0.2f);
        game.Grip(false);
        game.Twist(0);
        game.Grip(true);
        var again = box.position.x;
        game.Twist(40, 0.5f);
        Assert.True(box.position.x < again - 0.2f);
    }

    [Fact]
    public void LostTrackingCancelsAndDisabledDoesNothing()
    {
        using var game = new Game();
        var box = game.Rewind(out var present);
        // One frame without tracking cancels the scrub back to the present. With Enabled toggled
        // off, a grip and twist leave the box moving forward.
        game.Hand.SetFeatureValue(CommonUsages.isTracked, false);
        game.Run(Game.Dt);
        Assert.Equal(present, box.position.x);
        game.Hand.SetFeatureValue(CommonUsages.isTracked, true);
        game.Grip(false);
        ((BoolElement)game.Menu("Enabled")).Press();
        game.Twist(0);
        game.Grip(true);
        var disabled = box.position.x;
        game.Twist(40, 0.5f);
        Assert.True(box.position.x > disabled + 0.4f);
    }

    [Fact]
    public void F8AndPrintStatusLogTheStatusLine()
    {
        using var game = new Game();
        game.Key(Keyboard.current!.f8Key, true);
        ((FunctionElement)game.Menu("Print status")).Press();
        // Both the F8 key and the Print status button write the status line, so it appears twice.
        Assert.Equal(2, Regex.Matches(game.Log.ToString(), @"\[WristRewind\] history=10s objects=\d+ bodies=").Count);
    }

    [Fact]
    public void MenuSettingsChangeTheModAndAreSaved()
    {
        using var game = new Game();
        var box = game.Box();
        game.Run(2);
        // The page lists eleven elements in this order. Twenty presses lowering Maximum speed
        // bottom out at 0.25, and a fresh Settings reads that and the invert flag back from the
        // saved file.
        Assert.Equal(["Enabled", "Use right hand", "Invert wrist twist", "Wrist display", "Wrist magic", "Time sounds",
            "Time sound volume", "Maximum speed", "Cancel rewind", "Clear history", "Print status"],
            ((Page)Page.Root!.Elements.Single(e => e.ElementName == "WristRewind")).Elements.Select(e => e.ElementName));
        ((BoolElement)game.Menu("Invert wrist twist")).Press();
        for (var i = 0; i < 20; i++) ((FloatElement)game.Menu("Maximum speed")).Press(false);
        var saved = new Settings();
        Assert.Equal((true, 0.25f), (saved.Invert, saved.Speed));
        game.Grip(true);
        var present = box.position.x;
        // With invert on, twisting to -90 rewinds at the lower maximum speed, and the range allows
        // for ramp-up and smoothing.
        game.Twist(-45);
        game.Twist(-90, 1);
        Assert.InRange(box.position.x, present - 0.35f, present - 0.1f);
    }

    [Fact]
    public void MenuCancelsARewindAndClearsTheHistory()
    {
        using var game = new Game();
        var box = game.Rewind(out var present);
        ((FunctionElement)game.Menu("Cancel rewind")).Press();
        Assert.Equal(present, box.position.x);
        game.Grip(false);
        ((FunctionElement)game.Menu("Clear history")).Press();
        game.Run(0.5f);
        game.Key(Keyboard.current!.f6Key, true);
        var now = box.position.x;
        game.Run(1.5f);
        game.Key(Keyboard.current.f6Key, false);
        Assert.InRange(now - box.position.x, 0.35f, 0.6f);
    }

    [Fact]
    public void StoredSettingsReadBackClamped()
    {
        // Values written straight to the preferences file are read back clamped: a radius of 500
        // becomes 250, 1 s of history becomes 2 and a volume of -1 becomes 0. A NaN speed reads as
        // 4 and an infinite deadzone as 8.
        var category = MelonPreferences.CreateCategory("WristRewind");
        category.CreateEntry("RecordRadius", 0f).Value = 500;
        category.CreateEntry("HistorySeconds", 0f).Value = 1;
        category.CreateEntry("MaximumSpeed", 0f).Value = float.NaN;
        category.CreateEntry("DeadzoneDegrees", 0f).Value = float.PositiveInfinity;
        category.CreateEntry("TimeSoundVolume", 0f).Value = -1;
        category.SaveToFile(false);
        var settings = new Settings();
        Assert.Equal((250f, 2f, 4f, 8f, 0f), (settings.Radius, settings.Seconds, settings.Speed, settings.Deadzone, settings.SoundVolume));
    }

    [Fact]
    public void WristLabelShowsTheRewindOverTheHandUnlessTurnedOff()
    {
        using var game = new Game();
        game.Rewind(out _);
        var label = Object.FindObjectsOfType<TextMesh>().Single();
        // After Rewind's half second, the label shows the rate and how far behind it is, 0.4 to
        // 0.5 s. It sits 0.12 m above the left hand, and turning the display off hides it on the
        // next frame.
        Assert.Matches(@"^REWIND  1\.\dx\n-0\.[45]\ds$", label.text);
        Assert.Equal(Player.LeftHand!.transform.position + Vector3.up * 0.12f, label.transform.position);
        ((BoolElement)game.Menu("Wrist display")).Press();
        game.Run(Game.Dt);
        Assert.False(label.gameObject.activeSelf);
    }

    [Fact]
    public void SigilStandsOnTheHandWhileScrubbingThenFades()
    {
        using var game = new Game();
        game.Rewind(out _);
        var sigil = Object.FindObjectsOfType<Transform>().Single(t => t.name == "WristRewind time sigil");
        var hand = Player.LeftHand!.transform;
        // While scrubbing, the sigil stands 0.13 m along the hand's forward axis. It is still
        // visible just after release and hidden within 0.3 s.
        Assert.Equal(hand.position + hand.forward * 0.13f, sigil.position);
        game.Grip(false);
        Assert.True(sigil.gameObject.activeSelf);
        game.Run(0.3f);
        Assert.False(sigil.gameObject.activeSelf);
    }

    [Fact]
    public void TimeSoundsCueTheStartLoopTheRewindAndCueTheStop()
    {
        using var game = new Game();
        game.Rewind(out _);
        var sources = Object.FindObjectsOfType<AudioSource>().Where(s => s.name == "WristRewind time audio").ToArray();
        // The source with no clip plays one-shot cues, start on grip and stop on release, while
        // the other loops the rewind clip. With sounds off, a new rewind plays nothing and the
        // last cue stays stop.
        var cues = sources.Single(s => !s.clip);
        Assert.Equal("WristRewind start", cues.lastOneShot?.name);
        Assert.True(sources.Single(s => s.clip?.name == "WristRewind rewind").isPlaying);
        game.Grip(false);
        Assert.Equal("WristRewind stop", cues.lastOneShot?.name);
        ((BoolElement)game.Menu("Time sounds")).Press();
        game.Twist(0);
        game.Grip(true);
        game.Twist(40, 0.3f);
        Assert.DoesNotContain(sources, s => s.isPlaying);
        Assert.Equal("WristRewind stop", cues.lastOneShot?.name);
    }
}
