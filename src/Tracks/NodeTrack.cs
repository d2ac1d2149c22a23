/*
 * Records a transform's pose over time and, while frozen, applies blended recorded poses to it. A
 * cancelled Release puts back the pose captured at Freeze. A commit leaves the rewound pose in
 * place.
 */
using UnityEngine;

namespace WristRewind.Tracks;

internal sealed class NodeTrack : Track<Pose>
{
    private readonly Transform node;
    private Pose live;
    private bool frozen;

    public NodeTrack(Transform node, int capacity)
        : base(capacity, node)
        => this.node = node;

    protected override Pose Read()
        => Pose.Read(node);

    public override void Freeze()
    {
        if (!Alive)
        {
            return;
        }
        // Unlike the other tracks, a repeat Freeze captures the current pose again.
        live = Read();
        frozen = true;
    }

    public override void Apply(double time)
    {
        if (Alive && frozen
            && History.Sample(time, out var prev, out var next, out var t))
        {
            Pose.Apply(node, prev, next, t);
        }
    }

    public override void Release(bool commit, double time)
    {
        if (!commit && Owned && frozen)
        {
            // Passing live as both ends with a fraction of 0 sets exactly the frozen pose.
            Pose.Apply(node, live, live, 0);
        }
        frozen = false;
        base.Release(commit, time);
    }

    public override void Dispose()
    {
        Release(false, 0);
        base.Dispose();
    }
}
