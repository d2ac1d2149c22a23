/*
 * Records each bullet's poses over time as shots, fed by Spawn, Moved and End and by Poll, which
 * periodically scans the scene and watches each found projectile for starts, stops, jumps and
 * consumed trails. Shots live in an append-ordered list, and the open ones are also indexed by
 * instance ID in active. Freeze disables the live projectiles and saves their poses, and Apply
 * then draws a short line ribbon for each shot at a scrubbed time. Release either restores the
 * saved poses or commits to the scrubbed time, cutting every history after it. Poll is skipped
 * while frozen or scrubbing, and Spawn, Moved and End are skipped while scrubbing.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;
using WristRewind.Core;

namespace WristRewind;

/// <summary>
/// Position, rotation, direction and speed read from a projectile. Release writes all four back.
/// </summary>
internal readonly record struct BulletPose(Vector3 Position, Quaternion Rotation, Vector3 Direction, float Speed);

internal sealed class Projectiles : IDisposable
{
    /// <summary>
    /// Time source for every Born, End, Seen and history stamp.
    /// </summary>
    private readonly Func<double> clock;
    private readonly Func<bool> scrubbing;
    private readonly List<Shot> shots = new(512);
    /// <summary>
    /// Open shots keyed by instance ID, at most one per key. Entries are removed only when they
    /// still point at the same Shot object.
    /// </summary>
    private readonly Dictionary<int, Shot> active = new();
    /// <summary>
    /// Scratch list reused by Trim and Release so shots are removed after the shots loop, not
    /// during it.
    /// </summary>
    private readonly List<Shot> retired = new();
    private readonly Dictionary<int, Observed> observed = new();
    /// <summary>
    /// Keys of destroyed projectiles, removed after the loop because the dictionary cannot change
    /// while it is being enumerated.
    /// </summary>
    private readonly List<int> missing = new();
    private readonly List<FrozenProjectile> frozenProjectiles = new();
    private Material fallback;
    /// <summary>
    /// Set by Freeze and cleared at the end of Release. It gates Poll, Apply and Release.
    /// </summary>
    private bool frozen;
    private double nextDiscovery;

    public int Count => shots.Count;
    /// <summary>
    /// Counts every shot created by Spawn or ArchiveTrail and is not lowered when shots are
    /// removed.
    /// </summary>
    public int Captured { get; private set; }

    public Projectiles(Func<double> clock, Func<bool> scrubbing)
    {
        this.clock = clock;
        this.scrubbing = scrubbing;
    }

    private static BulletPose Read(Projectile p)
    {
        return new(p.transform.position, p.transform.rotation, p._direction, p.currentSpeed);
    }

    public void Poll()
    {
        if (frozen || scrubbing())
        {
            return;
        }

        var now = clock();
        // The full scene scan runs at most once per 0.25 of clock time. Release sets nextDiscovery
        // to zero to force a scan on the next Poll.
        if (now >= nextDiscovery)
        {
            nextDiscovery = now + 0.25;
            // Gameplay can bring bullets into play without notifying the mod.
            Discover();
        }

        missing.Clear();
        foreach (var item in observed)
        {
            var memory = item.Value;
            var projectile = memory.Projectile;
            // A destroyed Unity object compares equal to null. Its open shot is closed at now and
            // its key queued for removal.
            if (projectile == null)
            {
                if (active.Remove(item.Key, out var ended))
                {
                    ended.End = now;
                }

                missing.Add(item.Key);
                continue;
            }

            var owned = active.ContainsKey(item.Key);
            var visible = projectile.gameObject.activeInHierarchy;
            var pose = Read(projectile);
            // Example: speed 50 and elapsed 0.02 give travel 50*0.02*2+1 = 3, so a move of more
            // than 3 units counts as a jump. Elapsed is clamped to [0.001, 0.1] and speed is
            // floored at 1.
            var elapsed = Math.Clamp(now - memory.Seen, 0.001, 0.1);
            var travel = MathF.Max(1.0f, MathF.Abs(pose.Speed)) * (float)elapsed * 2.0f + 1.0f;
            // A large jump with a stable trail identity means the native object
            // was already activated or rebound. Adopt it without fake motion.
            var jumped = owned && (pose.Position - memory.Position).sqrMagnitude > travel * travel;
            // A true result starts a fresh shot through Spawn, which also closes any shot still
            // open under this key.
            var started = memory.Lifetime.Observe(visible, projectile.isFinished, jumped, projectile._lastFrameUdate, now);
            if (started)
            {
                Spawn(projectile);
            }

            // Moved only extends a shot that already exists. An inactive or finished projectile
            // closes its shot, but only if it has one.
            if (visible && !projectile.isFinished)
            {
                Moved(projectile);
            }
            else if (owned)
            {
                End(projectile);
            }

            var trail = projectile.trail;
            var count = trail == null ? 0 : trail.positionCount;
            if (count > 1)
            {
                var first = trail.GetPosition(0);
                var last = trail.GetPosition(count - 1);
                // The trail end nearer the bullet's current position.
                var tip = (first - pose.Position).sqrMagnitude < (last - pose.Position).sqrMagnitude ? first : last;
                // This fallback archives a consumed trail. A wholly new trail can restart at the
                // current aggregate size, so require a point beyond the count first observed.
                var consumed = !owned && !started && projectile.isFinished && (count > memory.TrailCount || tip != memory.TrailTip);
                if (consumed)
                {
                    ArchiveTrail(projectile, trail, count);
                }

                memory.TrailTip = tip;
            }

            // Stored on every pass so the next Poll compares against this frame's count, position
            // and time.
            memory.TrailCount = count;
            memory.Position = pose.Position;
            memory.Seen = now;
        }

        foreach (var key in missing)
        {
            observed.Remove(key);
        }
    }

    private void Discover()
    {
        // Passing true includes inactive objects, so pooled bullets that are currently disabled
        // are also found.
        foreach (var projectile in UnityEngine.Object.FindObjectsOfType<Projectile>(true))
        {
            if (projectile == null || !projectile.gameObject.scene.IsValid())
            {
                // Pooled prefab templates are never simulated. Adding them
                // would fill the observed set before real bullets arrive.
                continue;
            }

            // The instance ID is the same key used in active and in Shot.Key.
            var key = projectile.GetInstanceID();
            if (observed.ContainsKey(key) || observed.Count >= ProjectileLimits.Observed)
            {
                // Once the observed set is full, new arrivals are rejected.
                continue;
            }

            var now = clock();
            observed.Add(key, new()
            {
                Projectile = projectile,
                Position = projectile.transform.position,
                Seen = now
            });
        }
    }

    /// <summary>
    /// Builds an already closed shot from a trail renderer's points, with no live samples.
    /// </summary>
    private void ArchiveTrail(Projectile projectile, TrailRenderer trail, int length)
    {
        // Shots are appended, so shots[0] is the oldest and is evicted at the cap.
        if (shots.Count >= ProjectileLimits.Owned)
        {
            Remove(shots[0]);
        }

        // Length is at least 2 here because Poll calls this only when count > 1. That keeps
        // samples - 1 nonzero.
        var samples = Math.Min(length, 128);
        var now = clock();
        // Example: trail.time 0.5 is clamped to 0.12, so Born = now - 0.12. Capping at now keeps
        // Born from going below zero.
        var interval = Math.Min(now, (double)Math.Clamp(trail.time, 0.001f, 0.12f));
        var shot = new Shot
        {
            Key = projectile.GetInstanceID(),
            Born = now - interval,
            End = now
        };
        if (trail.sharedMaterial != null)
        {
            shot.Material = new Material(trail.sharedMaterial);
        }

        // Order the trail points oldest first so the samples advance in time.
        var fromStart = (trail.GetPosition(0) - projectile.transform.position).sqrMagnitude <
            (trail.GetPosition(length - 1) - projectile.transform.position).sqrMagnitude;
        var pose = Read(projectile);
        for (var i = 0; i < samples; i++)
        {
            // Example: length 300 and 128 samples map i = 127 to 127*299/127 = 299, the last
            // point. The long cast keeps the product from overflowing.
            var index = (int)((long)i * (length - 1) / (samples - 1));
            if (fromStart)
            {
                // When point 0 is nearest the bullet it is the newest, so indices are mirrored to
                // walk oldest first.
                index = length - 1 - index;
            }

            // Spread the samples evenly across the trail's lifetime.
            var time = shot.Born + (interval * i / (samples - 1));
            // Only the position changes per sample. Rotation, direction and speed all come from
            // the current pose.
            var sample = pose with { Position = trail.GetPosition(index) };
            shot.History.Add(time, sample);
        }

        shots.Add(shot);
        Captured++;
    }

    // Native projectiles can be recycled while a previous shell is still resting at its
    // endpoint. Keep each simulation lifetime separate, keyed by pinned identity.
    public void Spawn(Projectile projectile)
    {
        if (projectile == null || scrubbing())
        {
            return;
        }

        var key = projectile.GetInstanceID();
        // A recycled projectile closes its previous shot before a new one starts under the same
        // key.
        if (active.Remove(key, out var closed))
        {
            closed.End = clock();
        }

        if (shots.Count >= ProjectileLimits.Owned)
        {
            Remove(shots[0]);
        }

        var shot = new Shot
        {
            Projectile = projectile,
            Key = key,
            Born = clock()
        };
        // The first sample sits exactly at Born, so Sample can answer from the moment of spawning.
        shot.History.Add(shot.Born, Read(projectile));
        if (projectile.trail != null && projectile.trail.sharedMaterial != null)
        {
            // A copy, so Remove can destroy it without touching the shared trail material.
            shot.Material = new Material(projectile.trail.sharedMaterial);
        }

        shots.Add(shot);
        active[key] = shot;
        Captured++;
    }

    public void Moved(Projectile projectile)
    {
        // Only extend a shot that is already active; never start one here.
        if (projectile == null || scrubbing() || !active.TryGetValue(projectile.GetInstanceID(), out var shot))
        {
            return;
        }

        // The time is kept at least 1e-6 after Born, so the sample never shares Born's stamp even
        // if the clock has not advanced.
        shot.History.Add(Math.Max(clock(), shot.Born + 1.0e-6), Read(projectile));
        if (projectile.isFinished || !projectile.gameObject.activeInHierarchy)
        {
            End(projectile);
        }
    }

    public void End(Projectile projectile)
    {
        if (projectile == null || scrubbing() || !active.Remove(projectile.GetInstanceID(), out var shot))
        {
            return;
        }

        // The same floor as Moved. End also receives this time, so the last sample and End match.
        var when = Math.Max(clock(), shot.Born + 1.0e-6);
        shot.History.Add(when, Read(projectile));
        shot.End = when;
    }

    /// <summary>
    /// Shots still open have End at +infinity and are never trimmed. The second check closes open
    /// shots whose projectile is gone, inactive or finished.
    /// </summary>
    public void Trim(double oldest)
    {
        retired.Clear();
        foreach (var shot in shots)
        {
            if (shot.End < oldest)
            {
                retired.Add(shot);
                continue;
            }

            // ReferenceEquals confirms this shot is still the one indexed for its key, not an
            // older shot that Spawn replaced.
            if (active.TryGetValue(shot.Key, out var current) && ReferenceEquals(current, shot) &&
                (shot.Projectile == null || !shot.Projectile.gameObject.activeInHierarchy || shot.Projectile.isFinished))
            {
                shot.End = clock();
                active.Remove(shot.Key);
            }
        }

        foreach (var shot in retired)
        {
            Remove(shot);
        }
    }

    public void Freeze()
    {
        frozen = true;
        // Scans first so bullets that appeared since the last Poll are also disabled.
        Discover();
        foreach (var memory in observed.Values)
        {
            var projectile = memory.Projectile;
            if (projectile != null && projectile.gameObject.activeInHierarchy)
            {
                // Stores the original enabled flag for Release to restore.
                frozenProjectiles.Add(new(projectile, projectile.enabled));
                projectile.enabled = false;
            }
        }

        foreach (var shot in active.Values)
        {
            var projectile = shot.Projectile;
            if (projectile == null)
            {
                continue;
            }

            // Live is the pose at freeze time, written back when Release does not commit.
            shot.Live = Read(projectile);
            shot.TrailEnabled = projectile.trail != null && projectile.trail.enabled;
            if (projectile.trail != null)
            {
                projectile.trail.enabled = false;
            }
        }
    }

    /// <summary>
    /// Creates one world-space LineRenderer per shot on first use and reuses it afterwards.
    /// </summary>
    private LineRenderer View(Shot shot)
    {
        if (shot.Line != null)
        {
            return shot.Line;
        }

        var host = new GameObject("WristRewind bullet").AddComponent<LineRenderer>();
        shot.Line = host;
        host.useWorldSpace = true;
        // Uses the shot's material copy when it has one, or the single shared fallback material.
        host.sharedMaterial = shot.Material ?? Fallback();
        host.startWidth = 0.008f;
        host.endWidth = 0.002f;
        host.startColor = new(1.0f, 0.83f, 0.28f, 1.0f);
        host.endColor = new(1.0f, 0.42f, 0.1f, 0.1f);
        host.numCapVertices = 2;
        host.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        host.receiveShadows = false;
        return host;
    }

    private Material Fallback()
    {
        if (fallback != null)
        {
            return fallback;
        }

        // Tries two shader names in order and throws if neither exists. The result is cached in
        // fallback.
        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit") ?? throw new InvalidOperationException("No bullet trail shader was found.");
        return fallback = new Material(shader);
    }

    public void Apply(double time)
    {
        if (!frozen)
        {
            return;
        }

        foreach (var projectile in frozenProjectiles)
        {
            if (projectile.Projectile != null)
            {
                // Keep frozen projectiles disabled while playback is shown.
                projectile.Projectile.enabled = false;
            }
        }

        foreach (var shot in shots)
        {
            // The ribbon is shown only between Born and End and only where the history can sample.
            if (time < shot.Born || time > shot.End || !shot.History.Sample(time, out var behind, out var ahead, out var blend))
            {
                if (shot.Line != null)
                {
                    // Hide the ribbon when no pose samples bracket this time.
                    shot.Line.enabled = false;
                }

                continue;
            }

            var line = View(shot);
            line.enabled = true;
            line.positionCount = 9;
            for (var i = 0; i < 9; i++)
            {
                // Nine points span the 0.035 before time in steps of 0.035/8. Example: at time =
                // Born + 0.01, points 0 to 5 fall before Born and are pinned to it.
                var at = Math.Max(shot.Born, time - 0.035 + i * 0.035 / 8.0);
                shot.History.Sample(at, out var near, out var far, out var fraction);
                line.SetPosition(i, Vector3.LerpUnclamped(near.Position, far.Position, fraction));
            }
        }
    }

    /// <summary>
    /// Without commit, each open shot's projectile returns to its Live pose. With commit, it moves
    /// to the interpolated pose at time or is finished if no pose exists there.
    /// </summary>
    public void Release(bool commit, double time)
    {
        if (!frozen)
        {
            return;
        }

        foreach (var shot in active.Values)
        {
            var projectile = shot.Projectile;
            if (projectile == null)
            {
                continue;
            }

            var pose = shot.Live;
            if (commit)
            {
                if (time >= shot.Born && time <= shot.End && shot.History.Sample(time, out var near, out var far, out var blend))
                {
                    // Position and direction are lerped, rotation is slerped, and speed is blended
                    // linearly by the same fraction.
                    pose = near with
                    {
                        Position = Vector3.LerpUnclamped(near.Position, far.Position, blend),
                        Rotation = Quaternion.SlerpUnclamped(near.Rotation, far.Rotation, blend),
                        Direction = Vector3.LerpUnclamped(near.Direction, far.Direction, blend),
                        Speed = near.Speed + (far.Speed - near.Speed) * blend
                    };
                }
                else
                {
                    // No pose samples bracket this time, so the projectile ends here.
                    projectile.isFinished = true;
                    if (projectile.trail != null)
                    {
                        projectile.trail.Clear();
                        projectile.trail.enabled = shot.TrailEnabled;
                    }
                    continue;
                }
            }

            // Applies to both paths: the Live pose when not committing, the interpolated pose when
            // committing.
            projectile.transform.SetPositionAndRotation(pose.Position, pose.Rotation);
            projectile._direction = pose.Direction;
            projectile.currentSpeed = pose.Speed;
            // Clear after the pose write so the trail does not streak to the new position.
            if (projectile.trail != null)
            {
                projectile.trail.Clear();
                projectile.trail.enabled = shot.TrailEnabled;
            }
        }

        retired.Clear();
        foreach (var shot in shots)
        {
            // Playback has ended, so hide every render-only ribbon.
            if (shot.Line != null)
            {
                shot.Line.enabled = false;
            }

            if (!commit)
            {
                continue;
            }

            // On commit, shots born after the branch time are removed entirely.
            if (shot.Born > time)
            {
                retired.Add(shot);
                continue;
            }

            // Drops history samples after the branch time.
            shot.History.CutAfter(time);
            // Open shots keep End at +infinity and go on recording from the branch point.
            if (shot.End > time && !active.ContainsKey(shot.Key))
            {
                // A pop after the branch belonged to a now-discarded future.
                shot.End = time;
            }
        }

        foreach (var shot in retired)
        {
            Remove(shot);
        }

        // Restores the enabled flags saved by Freeze.
        foreach (var projectile in frozenProjectiles)
        {
            if (projectile.Projectile != null)
            {
                projectile.Projectile.enabled = projectile.Enabled;
            }
        }

        frozenProjectiles.Clear();
        foreach (var memory in observed.Values)
        {
            // Resets per-bullet timing and position to the resumed clock and pose, so the first
            // Poll does not see a large elapsed time or a jump.
            memory.Seen = time;
            if (memory.Projectile != null) memory.Position = memory.Projectile.transform.position;
            // Lifetime timing is moved to the resumed time, matching Seen.
            memory.Lifetime.Rebase(time);
        }

        // Forces a full scan on the next Poll.
        nextDiscovery = 0.0;
        frozen = false;
    }

    private void Remove(Shot shot)
    {
        // Spawn may already have replaced the active entry with a newer shot under the same key.
        // In that case it stays.
        if (active.TryGetValue(shot.Key, out var alias) && ReferenceEquals(alias, shot))
        {
            active.Remove(shot.Key);
        }

        shots.Remove(shot);
        shot.History.Clear();
        if (shot.Line != null)
        {
            // Destroys this shot's ribbon and material copy. The shared fallback is destroyed only
            // in Dispose.
            UnityEngine.Object.Destroy(shot.Line.gameObject);
        }

        if (shot.Material != null)
        {
            UnityEngine.Object.Destroy(shot.Material);
        }
    }

    public void Dispose()
    {
        // Restores frozen projectiles without committing. It does nothing if not frozen.
        Release(false, 0.0);
        while (shots.Count > 0)
        {
            // Removing from the end avoids shifting the list on each removal.
            Remove(shots[^1]);
        }

        observed.Clear();
        if (fallback != null)
        {
            UnityEngine.Object.Destroy(fallback);
        }

        fallback = null;
    }

    /// <summary>
    /// One lifetime of one projectile. Several shots can share a key when a projectile is recycled.
    /// </summary>
    private sealed class Shot
    {
        public Projectile Projectile;
        public int Key;
        public double Born;
        /// <summary>
        /// +infinity marks the shot as still open.
        /// </summary>
        public double End = double.PositiveInfinity;
        public readonly History<BulletPose> History = new(256);
        public LineRenderer Line;
        public Material Material;
        /// <summary>
        /// Pose saved by Freeze, used by Release when not committing.
        /// </summary>
        public BulletPose Live;
        /// <summary>
        /// Trail enabled state saved by Freeze and restored by Release.
        /// </summary>
        public bool TrailEnabled;
    }

    /// <summary>
    /// What Poll remembers about a projectile between passes, to detect jumps and consumed trails.
    /// </summary>
    private sealed class Observed
    {
        public Projectile Projectile;
        public Vector3 Position;
        public Vector3 TrailTip;
        public int TrailCount;
        public double Seen;
        public readonly ProjectileLifetime Lifetime = new();
    }

    /// <summary>
    /// Owned caps the shots list, with the oldest evicted. Observed caps the observed map, with new
    /// arrivals rejected.
    /// </summary>
    private static class ProjectileLimits
    {
        public const int Owned = 512;
        public const int Observed = 1024;
    }

    /// <summary>
    /// A projectile disabled by Freeze and its original enabled flag.
    /// </summary>
    private sealed record FrozenProjectile(Projectile Projectile, bool Enabled);
}
