/*
 * Records a rigid body's pose, velocities and physics flags over time, scrubs it back to a
 * recorded moment, and then puts it back where it was or leaves it at the rewound state. Freeze
 * snapshots the present state and makes the body kinematic with collisions and interpolation off.
 * Apply only acts while frozen: it blends the two recorded samples around a time and writes the
 * result to the rigidbody, the transform and, when the entity has a single body, the whole entity.
 * Release restores either the last applied state (commit) or the frozen snapshot, including the
 * physics flags, and then clears the frozen state.
 */
using System;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace WristRewind.Tracks;

/// <summary>
/// When there is no rigidbody, Read stores zero velocities, Kinematic false, and true for Gravity,
/// Collisions and Sleeping.
/// </summary>
internal readonly record struct BodyState(
    Vector3 Position,
    Quaternion Rotation,
    Vector3 Velocity,
    Vector3 AngularVelocity,
    bool Kinematic,
    bool Gravity,
    bool Collisions,
    bool Sleeping);

internal sealed class BodyTrack : Track<BodyState>
{
    /// <summary>
    /// Not readonly because Resolve overwrites it from the MarrowBody on every call.
    /// </summary>
    private Rigidbody body;
    private readonly MarrowBody marrow;
    private readonly Transform root;
    private readonly MarrowEntity entity;
    /// <summary>
    /// True only when the entity owns exactly one body, so moving that body can carry the whole
    /// entity with it.
    /// </summary>
    private readonly bool moveEntity;
    /// <summary>
    /// Entity position and rotation relative to the body, in the body's local frame, captured once
    /// at construction.
    /// </summary>
    private readonly Vector3 entityOffset;
    private readonly Quaternion entityRotation;

    /// <summary>
    /// live is the snapshot taken at Freeze and restored on a cancelled Release; selected is the
    /// last applied state and is restored on commit.
    /// </summary>
    private BodyState live;
    private BodyState selected;
    private bool frozen;
    /// <summary>
    /// Saved at Freeze because Lock forces interpolation to None; Release puts it back.
    /// </summary>
    private RigidbodyInterpolation interpolation;
    /// <summary>
    /// Read uses previous and observed to add up path length, and skips the first read because it
    /// has nothing to measure against.
    /// </summary>
    private Vector3 previous;
    private bool observed;
    private double appliedTime;
    private bool sampled;
    private float poseStep;

    public Rigidbody Body
        => Resolve();
    public Transform Root
        => root;
    public bool Frozen
        => frozen;
    public bool Applied
    {
        get;
        private set;
    }
    public float DistanceRecorded
    {
        get;
        private set;
    }
    /// <summary>
    /// Largest gap seen between the transform and the applied pose since the last Freeze.
    /// </summary>
    public float PositionError
    {
        get;
        private set;
    }
    public double Oldest
        => History.Oldest;
    public double Newest
        => History.Newest;

    public BodyTrack(Rigidbody body, int capacity)
        : base(capacity, body)
    {
        this.body = body;
        root = body.transform;
    }

    public BodyTrack(MarrowBody body, int capacity)
        : base(capacity, body)
    {
        marrow = body;
        root = body.transform;
        entity = body.Entity;
        moveEntity = entity != null
            && entity.Bodies != null
            && entity.Bodies.Length == 1;
        if (moveEntity)
        {
            // For example, a body at the origin with identity rotation and its entity at (0,1,0)
            // gives the offset (0,1,0); MoveEntity later places the entity at state position plus
            // rotated offset, so a state at (5,0,0) puts the entity at (5,1,0).
            entityOffset = Quaternion.Inverse(root.rotation)
                * (entity.transform.position - root.position);
            entityRotation = Quaternion.Inverse(root.rotation)
                * entity.transform.rotation;
        }
        Resolve();
    }

    private Rigidbody Resolve()
    {
        if (marrow != null)
        {
            body = marrow._rigidbody;
        }
        // Unity's overloaded == also treats a destroyed rigidbody as null, so callers get a real
        // null in that case.
        if (body == null)
        {
            return null;
        }
        return body;
    }

    /// <summary>
    /// Called before any physics access in Freeze, Apply and Release.
    /// </summary>
    private void Unpack()
    {
        if (marrow != null && marrow.IsPacked)
        {
            marrow.Unpack();
        }
    }

    protected override BodyState Read()
    {
        var rb = Resolve();
        var position = rb != null ? rb.position : root.position;
        if (observed)
        {
            // Path length grows with every sample: reads at (0,0,0) and then (3,4,0) add 5 m.
            DistanceRecorded += Vector3.Distance(previous, position);
        }
        previous = position;
        observed = true;
        return new BodyState(
            position,
            rb != null ? rb.rotation : root.rotation,
            rb != null ? rb.velocity : Vector3.zero,
            rb != null ? rb.angularVelocity : Vector3.zero,
            rb != null && rb.isKinematic,
            rb == null || rb.useGravity,
            rb == null || rb.detectCollisions,
            rb == null || rb.IsSleeping());
    }

    public override void Freeze()
    {
        // A repeat Freeze is ignored, so live keeps the pre-freeze state rather than a locked one.
        if (!Alive || frozen)
        {
            return;
        }
        Unpack();
        var rb = Resolve();
        // Both start at the present state, so a commit with no Apply in between restores the
        // present.
        live = selected = Read();
        interpolation = rb != null
            ? rb.interpolation
            : RigidbodyInterpolation.None;
        Applied = false;
        sampled = false;
        poseStep = 0;
        PositionError = 0;
        frozen = true;
        // Locking comes after Read, so the snapshot holds the flags the body had before the
        // freeze.
        Lock(rb);
    }

    private static void Lock(Rigidbody rb)
    {
        if (rb == null)
        {
            return;
        }
        rb.interpolation = RigidbodyInterpolation.None;
        rb.detectCollisions = false;
        rb.isKinematic = true;
    }

    public override void Apply(double time)
    {
        // Cleared first, so a failed sample leaves Applied and sampled false.
        var wasApplied = Applied;
        Applied = false;
        sampled = false;
        if (!Alive || !frozen
            || !History.Sample(
                time,
                out var before,
                out var after,
                out var fraction))
        {
            return;
        }
        Unpack();
        sampled = true;
        appliedTime = time;
        if (wasApplied)
        {
            // Before selected is replaced, this measures how far the body has moved from the pose
            // the previous Apply set.
            PositionError = MathF.Max(
                PositionError,
                Vector3.Distance(root.position, selected.Position));
        }
        var previous = selected.Position;
        // Flags come from the earlier sample, and only continuous values are blended. A fraction
        // of 0.25 between (0,0,0) and (4,0,0) gives (1,0,0).
        selected = before with
        {
            Position = Vector3.LerpUnclamped(
                before.Position,
                after.Position,
                fraction),
            Rotation = Quaternion.SlerpUnclamped(
                before.Rotation,
                after.Rotation,
                fraction),
            Velocity = Vector3.LerpUnclamped(
                before.Velocity,
                after.Velocity,
                fraction),
            AngularVelocity = Vector3.LerpUnclamped(
                before.AngularVelocity,
                after.AngularVelocity,
                fraction)
        };
        poseStep = Vector3.Distance(previous, selected.Position);
        // The body's pose is written after the entity teleport, so selected is the last value set
        // on the body.
        MoveEntity(selected);
        var rb = Resolve();
        // Re-asserted on every Apply, not just at Freeze.
        Lock(rb);
        if (rb != null)
        {
            rb.position = selected.Position;
            rb.rotation = selected.Rotation;
        }
        root.SetPositionAndRotation(selected.Position, selected.Rotation);
        // Records any mismatch that remains straight after the write.
        PositionError = MathF.Max(
            PositionError,
            Vector3.Distance(root.position, selected.Position));
        Applied = true;
    }

    public override void Release(bool commit, double time)
    {
        // State is restored only when this track owns the object and is frozen, but the flags
        // below are cleared in every case.
        if (Owned && frozen)
        {
            Unpack();
            var state = commit ? selected : live;
            MoveEntity(state);
            var rb = Resolve();
            root.SetPositionAndRotation(state.Position, state.Rotation);
            if (rb != null)
            {
                rb.position = state.Position;
                rb.rotation = state.Rotation;
                rb.useGravity = state.Gravity;
                rb.isKinematic = state.Kinematic;
                // Velocities and sleep state are written only for non-kinematic bodies, and sleep
                // or wake comes after the velocities are set.
                if (!state.Kinematic)
                {
                    rb.velocity = state.Velocity;
                    rb.angularVelocity = state.AngularVelocity;
                    if (state.Sleeping)
                    {
                        rb.Sleep();
                    }
                    else
                    {
                        rb.WakeUp();
                    }
                }
                // Collisions and the saved interpolation are restored last, after the pose is in
                // place.
                rb.detectCollisions = state.Collisions;
                rb.interpolation = interpolation;
            }
        }
        frozen = false;
        Applied = false;
        sampled = false;
        base.Release(commit, time);
    }

    private void MoveEntity(BodyState state)
    {
        if (moveEntity && entity != null && !entity.IsDespawned && !entity.IsDestroyed)
        {
            entity.Teleport(
                state.Position + state.Rotation * entityOffset,
                state.Rotation * entityRotation,
                false);
        }
    }

    /// <summary>
    /// Builds a one-line diagnostic. toPresent is the distance between the applied pose and the
    /// pose captured at Freeze.
    /// </summary>
    public string Describe(bool skipped)
        => $"Body {root.gameObject.name}:"
            + $" samples={SampleCount}"
            + $" range={Oldest:0.00}..{Newest:0.00}"
            + $" motion={DistanceRecorded:0.00}m"
            + $" frozen={frozen} applied={Applied} sampled={sampled}"
            + $" poseTime={appliedTime:0.00} step={poseStep:0.000}m toPresent={Vector3.Distance(selected.Position, live.Position):0.000}m"
            + $" alive={Alive} rigidbody={Resolve() != null}"
            + $" packed={marrow != null && marrow.IsPacked} skipped={skipped}"
            + $" drift={PositionError:0.000}m stableBody={marrow != null}";

    public override void Dispose()
    {
        // Releases without commit, which returns the body to its pre-freeze state.
        Release(false, 0);
        base.Dispose();
    }
}
