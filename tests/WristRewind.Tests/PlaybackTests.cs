/*
 * xUnit tests that build small scenes through a Game fixture with mod: false, drive RewindWorld
 * directly and check what each kind of tracked object looks like while scrubbing and after the
 * rewind ends. Each test runs simulated seconds with Run, sometimes changing state partway, then
 * moves back with Scrub and ends with World.End, where true commits the scrubbed moment and false
 * cancels back to the present. EachFrame hooks stand in for gameplay by advancing an object every
 * simulated frame, so recorded values grow at a known rate. R rounds positions to three decimals
 * so float drift does not break tuple equality.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace WristRewind.Tests;

/// <summary>What a rewind plays back, kind by kind, through RewindWorld as RewindMod calls it.</summary>
public class PlaybackTests
{
    /// <summary>
    /// Rounds to three decimals, so 1.0004 and 0.9996 both compare as 1.
    /// </summary>
    static float R(float value) => MathF.Round(value, 3);

    [Fact]
    public void BodiesArePosedBackKeptOnCommitAndRestoredOnCancel()
    {
        // The crate gets MarrowEntity and MarrowBody around its rigidbody, so the bodies cover
        // both a plain rigidbody and one wrapped by Marrow.
        using var game = new Game(mod: false);
        var box = game.Box();
        var crate = game.Box("Crate", 4);
        crate.gameObject.AddComponent<MarrowEntity>();
        crate.gameObject.AddComponent<MarrowBody>()._rigidbody = crate;
        var held = game.Box("Held", 2);
        // An object attached to the left hand is expected to stay where it is: the first assert
        // keeps its live x rather than live - 1.
        Player.LeftHand!.attachedObject = held.gameObject;
        game.Run(2);
        var live = (box.position.x, crate.position.x, held.position.x);
        game.Scrub(1);
        // Both loose bodies stand one unit back in x after scrubbing one second, so they moved one
        // unit per second.
        Assert.Equal((R(live.Item1 - 1), R(live.Item2 - 1), live.Item3), (R(box.position.x), R(crate.position.x), held.position.x));
        game.World!.End(true);
        // A commit keeps the scrubbed pose, leaves the body non-kinematic and gives back the
        // recorded x velocity of 1.
        Assert.Equal((R(live.Item1 - 1), false, 1f), (R(box.position.x), box.isKinematic, box.velocity.x));
        game.Run(0.5f);
        var present = crate.position.x;
        game.Scrub(0.5);
        game.World.End(false);
        // Cancelling returns the crate to where it was before the scrub and leaves it
        // non-kinematic.
        Assert.Equal((present, false), (crate.position.x, crate.isKinematic));
    }

    [Fact]
    public void AnimationNodesFollowTheirLocalPose()
    {
        using var game = new Game(mod: false);
        var blade = Game.Make("Blade", new(1, 2, 6), Game.Make("Fan", new(1, 2, 6)).AddComponent<Animator>().transform).transform;
        // The blade's local z grows by one unit per simulated second, so half a second of scrub
        // should take 0.5 off it.
        game.EachFrame = () => blade.localPosition += new Vector3(0, 0, Game.Dt);
        game.Run(1);
        var live = blade.localPosition.z;
        game.Scrub(0.5);
        Assert.Equal(live - 0.5f, blade.localPosition.z, 2);
        game.World!.End(false);
        Assert.Equal(live, blade.localPosition.z);
    }

    [Fact]
    public void NpcsAreHeldWhileScrubbingAndResurrectedOnCommit()
    {
        using var game = new Game(mod: false);
        var npc = Game.Make("Ford", new(-2, 0, 5)).AddComponent<AIBrain>();
        var behaviour = npc.behaviour = npc.gameObject.AddComponent<BehaviourBaseNav>();
        behaviour.health = new() { cur_hp = 100, cur_arm_lf = 25 };
        var nav = behaviour._navAgent = npc.gameObject.AddComponent<NavMeshAgent>();
        var puppet = npc.puppetMaster = npc.gameObject.AddComponent<PuppetMaster>();
        // The NPC dies at the one-second mark, and the next 0.3 seconds give the scrub a span
        // after death to move back over.
        game.Run(1);
        (behaviour.health.cur_hp, behaviour.health.cur_arm_lf, npc.isDead, puppet.state) = (0, 0, true, PuppetMaster.State.Dead);
        game.Run(0.3f);
        // Moving back 0.5 from 1.3 lands at 0.8, before the death.
        game.Scrub(0.5);
        Assert.DoesNotContain(new Behaviour[] { npc, behaviour, nav, puppet }, part => part.enabled);
        game.World!.End(false);
        // Cancel leaves the death in place, with health still at zero.
        Assert.Equal((0f, true), (behaviour.health.cur_hp, npc.isDead));
        game.Scrub(0.5);
        game.World.End(true);
        // Commit at the same pre-death moment brings back health, armour, the alive flag and the
        // PuppetMaster state.
        Assert.Equal((100f, 25f, false, PuppetMaster.State.Alive), (behaviour.health.cur_hp, behaviour.health.cur_arm_lf, npc.isDead, puppet.state));
        Assert.All(new Behaviour[] { npc, behaviour, nav, puppet }, part => Assert.True(part.enabled));
    }

    [Fact]
    public void AnimatorsStopWhileScrubbingAndCommitPlaysTheRecordedState()
    {
        using var game = new Game(mod: false);
        var animator = Game.Make("Fan", new(1, 2, 6)).AddComponent<Animator>();
        animator.Play(7, 0, 0);
        // Plays state hash 7 forward by Dt of normalized time each frame, but only while enabled,
        // so a disabled animator stays frozen.
        game.EachFrame = () => { if (animator.enabled) animator.Play(7, 0, animator.GetCurrentAnimatorStateInfo(0).normalizedTime + Game.Dt); };
        game.Run(1);
        var live = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
        game.Scrub(0.5);
        Assert.False(animator.enabled);
        game.World!.End(true);
        Assert.True(animator.enabled);
        // The window from live - 0.54 to live - 0.49 allows for the scrub landing a frame or so
        // away from exactly half a second back.
        Assert.InRange(animator.GetCurrentAnimatorStateInfo(0).normalizedTime, live - 0.54f, live - 0.49f);
    }

    [Fact]
    public void GunsGetTheirChamberAndSameMagazineBackOnCommit()
    {
        using var game = new Game(mod: false);
        var gun = Game.Make("Pistol", new(0.5f, 1, 2)).AddComponent<Gun>();
        var round = new CartridgeData();
        var magazine = gun.MagazineState = new();
        magazine.Initialize(round, 15);
        (gun.isLoaded, gun.chamberedCartridge) = (true, round);
        game.Run(1);
        // Firing at one second drops the magazine to 14 and empties the chamber.
        magazine.Initialize(round, 14);
        (gun.isLoaded, gun.chamberedCartridge) = (false, null);
        game.Run(0.5f);
        // One second back from 1.5 lands at 0.5, where the gun still held 15 and a chambered
        // round.
        game.Scrub(1);
        game.World!.End(false);
        Assert.Equal((14, false, null), (magazine.AmmoCount, gun.isLoaded, gun.chamberedCartridge));
        game.Scrub(1);
        game.World.End(true);
        // Commit restores the very round instance that was chambered, not just a loaded flag.
        Assert.Equal((15, true, round, true), (magazine.AmmoCount, gun.isLoaded, gun.chamberedCartridge, gun.enabled));
        game.Run(0.5f);
        var swapped = gun.MagazineState = new();
        swapped.Initialize(round, 3);
        game.Run(0.5f);
        // Scrubbing 0.8 lands before the magazine swap, yet the swapped magazine keeps its 3
        // rounds, so only the recorded magazine object gets its count back.
        game.Scrub(0.8);
        game.World.End(true);
        Assert.Equal(3, swapped.AmmoCount);
    }

    [Fact]
    public void ParticlesAreResimulatedWithTheRecordedSeedAndResumeOnRelease()
    {
        using var game = new Game(mod: false);
        var sparks = Game.Make("Sparks", new(-1, 0.5f, 3)).AddComponent<ParticleSystem>();
        (sparks.particleCount, sparks.randomSeed) = (20, 42);
        sparks.Play();
        game.EachFrame = () => { if (sparks.isPlaying) sparks.time += Game.Dt; };
        game.Run(1);
        (sparks.randomSeed, sparks.time) = (99, 0);
        game.Run(0.5f);
        game.Scrub(0.8);
        Assert.Equal((42u, 0.7f, false), (sparks.randomSeed, MathF.Round(sparks.time, 1), sparks.isPlaying));
        game.World!.End(true);
        Assert.True(sparks.isPlaying);
        Assert.Equal(0.7f, sparks.time, 1);
    }

    [Fact]
    public void TrailsAndLinesPreviewTheirRecordedPoints()
    {
        using var game = new Game(mod: false);
        var trail = Game.Make("Trail", new(0, 1, 3)).AddComponent<TrailRenderer>();
        var line = Game.Make("Wire", new(-1, 0, 2)).AddComponent<LineRenderer>();
        line.positionCount = 2;
        game.EachFrame = () =>
        {
            // Adds one trail point per frame at x equal to the current point count, so the count
            // tracks the number of frames.
            trail.AddPosition(new(trail.positionCount, 1, 3));
            line.SetPosition(1, line.GetPosition(1) + Vector3.up * Game.Dt);
        };
        game.Run(1);
        var live = (trail.positionCount, line.GetPosition(1).y);
        game.Scrub(0.5);
        Assert.False(trail.enabled || line.enabled);
        var previews = Object.FindObjectsOfType<LineRenderer>().Where(l => l.name == "WristRewind trail").ToArray();
        // Two preview LineRenderers named "WristRewind trail" are expected, one for the trail and
        // one for the line, with the originals hidden.
        Assert.Equal(2, previews.Count(p => p.enabled));
        // One preview holds between 40 and 50 points, about the trail's count at the half-second
        // mark.
        Assert.Contains(previews, p => p.positionCount is > 40 and < 50);
        game.World!.End(false);
        Assert.Equal(live, (trail.positionCount, line.GetPosition(1).y));
        Assert.True(trail.enabled && line.enabled);
        game.Scrub(0.5);
        game.World.End(true);
        // Commit trims the trail by about half a second of points and moves the line's end 0.5
        // back down.
        Assert.InRange(trail.positionCount, live.Item1 - 47, live.Item1 - 43);
        Assert.Equal(live.Item2 - 0.5f, line.GetPosition(1).y, 1);
    }

    [Fact]
    public void AudioPausesWhileScrubbingAndCommitRestoresPositionAndPlay()
    {
        using var game = new Game(mod: false);
        var radio = Game.Make("Radio", new(1, 1, 2)).AddComponent<AudioSource>();
        radio.clip = AudioClip.Create("Song", 44100 * 30, 1, 44100, false);
        radio.Play();
        // Advances 490 samples per frame while playing. The assert further down expects about 0.7
        // seconds of samples at 44100 Hz once it is back at 0.7 s.
        game.EachFrame = () => { if (radio.isPlaying) radio.timeSamples += 490; };
        game.Run(1);
        radio.Stop();
        game.Run(0.5f);
        game.Scrub(0.8);
        Assert.False(radio.isPlaying);
        game.World!.End(true);
        Assert.True(radio.isPlaying);
        // The range spans 29370 to 30870 samples, a little over three frames of 490 each.
        Assert.InRange(radio.timeSamples, 0.7 * 44100 - 1500, 0.7 * 44100);
    }

    [Fact]
    public void BulletsShowAStreakAndGoBackOrEndOnCommit()
    {
        using var game = new Game(mod: false);
        var first = Bullet();
        game.Run(1);
        var second = Bullet();
        game.Run(0.5f);
        var live = first.transform.position.z;
        game.Scrub(1);
        var streak = Object.FindObjectsOfType<LineRenderer>().Single(l => l.name == "WristRewind bullet" && l.enabled);
        // Only the first bullet existed at 0.5 seconds, so a single streak with 9 points is
        // expected, its last point at live - 8, one second at speed 8.
        Assert.Equal((9, MathF.Round(live - 8)), (streak.positionCount, MathF.Round(streak.GetPosition(8).z)));
        Assert.False(first.enabled);
        game.World!.End(true);
        Assert.Equal(live - 8, first.transform.position.z, 0);
        // The second bullet was fired after the commit point, so it ends as finished instead of
        // being moved.
        Assert.True(first.enabled && second.isFinished);
        game.Run(0.5f);
        // Both bullets are counted as captured by the world's bullet track.
        Assert.Equal(2, game.World.Bullets.Captured);

        Projectile Bullet()
        {
            var bullet = Game.Make("Bullet", new(0, 1.5f, 1), null).AddComponent<Projectile>();
            (bullet._direction, bullet.currentSpeed) = (Vector3.forward, 8);
            // Uses += so each bullet adds its own mover, and a disabled or finished bullet stops
            // advancing.
            game.EachFrame += () =>
            {
                if (!bullet.enabled || bullet.isFinished) return;
                bullet.transform.position += bullet._direction * bullet.currentSpeed * Game.Dt;
                bullet._lastFrameUdate++;
            };
            return bullet;
        }
    }

    [Fact]
    public void AThrowingTrackIsWarnedAboutOnceAndTheOthersStillPlayBack()
    {
        using var game = new Game(mod: false);
        // Moves the clock forward five seconds before anything is recorded.
        Time.Advance(5);
        var box = game.Box();
        var gun = Game.Make("Pistol", new(0.5f, 1, 2)).AddComponent<Gun>();
        (gun.MagazineState = new()).Initialize(new CartridgeData(), 15);
        // The magazine is collected, so reading it is expected to throw ObjectCollectedException
        // inside the gun track.
        gun.MagazineState.Collect();
        // Two full rewinds show that the box still plays back while the gun track fails each time.
        for (var i = 0; i < 2; i++)
        {
            game.Run(1);
            var live = box.position.x;
            game.Scrub(0.5);
            game.World!.End(true);
            Assert.Equal(live - 0.5f, box.position.x, 2);
        }
        // Exactly one log line may carry the GunTrack warning across both rewinds.
        Assert.Single(game.Log.ToString().Split('\n'), line => line.StartsWith("[Warning] [WristRewind] GunTrack: ObjectCollectedException"));
    }
}
