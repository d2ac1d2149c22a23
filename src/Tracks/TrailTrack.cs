/*
 * Records the points of a TrailRenderer or LineRenderer and replays them during a rewind. While
 * frozen the original is hidden and a world-space preview LineRenderer with its materials, width
 * and colors draws the sampled points; Release writes back either the selected or the freeze-time
 * points and restores the trail's emission settings. Apply does nothing until Freeze has run.
 */
using UnityEngine;

namespace WristRewind.Tracks;

internal sealed class TrailTrack : Track<TrailFrame>
{
    private readonly Renderer source;
    private readonly TrailRenderer? trail;
    private readonly LineRenderer? line;

    public TrailTrack(TrailRenderer trail, int capacity)
        : base(capacity, trail) => source = this.trail = trail;

    public TrailTrack(LineRenderer line, int capacity)
        : base(capacity, line) => source = this.line = line;

    private LineRenderer? preview;
    /// <summary>
    /// live holds every point at freeze; selected is the frame Apply last showed, or null when
    /// sampling failed.
    /// </summary>
    private TrailFrame? live, selected;
    private bool emitting, autoDestruct, frozen;

    /// <summary>
    /// Recorded frames keep at most 128 points, while Freeze reads them all so Release can restore
    /// the full trail.
    /// </summary>
    protected override TrailFrame Read() => Read(128);

    private TrailFrame Read(int limit)
    {
        int total = trail != null ? trail.positionCount : line!.positionCount;
        int count = Math.Min(total, limit);
        var result = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            // A trail's newest points are at its end, by the object, so a capped read keeps those.
            var point = trail != null ? trail.GetPosition(total - count + i) : line!.GetPosition(i);
            // Local-space line points become world space, so frames and the preview share one
            // coordinate space.
            result[i] = line != null && !line.useWorldSpace
                ? line.transform.TransformPoint(point) : point;
        }
        return new TrailFrame(result, source.enabled && source.gameObject.activeInHierarchy);
    }

    public override void Freeze()
    {
        if (!Alive || frozen) return;
        live = selected = Read(int.MaxValue);
        frozen = true;
        if (trail != null)
        {
            emitting = trail.emitting;
            autoDestruct = trail.autodestruct;
            // Turning off autodestruct stops Unity destroying the trail's object while it is
            // frozen.
            trail.emitting = trail.autodestruct = false;
        }
        source.enabled = false;
    }

    private LineRenderer Preview()
    {
        if (preview != null) return preview;
        preview = new GameObject("WristRewind trail").AddComponent<LineRenderer>();
        preview.useWorldSpace = true;
        preview.sharedMaterials = source.sharedMaterials;
        preview.widthMultiplier = trail != null ? trail.widthMultiplier : line!.widthMultiplier;
        preview.widthCurve = trail != null ? trail.widthCurve : line!.widthCurve;
        preview.colorGradient = trail != null ? trail.colorGradient : line!.colorGradient;
        preview.numCapVertices = 2;
        preview.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        preview.receiveShadows = false;
        return preview;
    }

    public override void Apply(double time)
    {
        if (!Alive || !frozen) return;
        // Disabled again on each call to keep the original hidden while the preview draws.
        source.enabled = false;
        if (!History.Sample(time, out var from, out var to, out float blend))
        {
            selected = null;
            if (preview != null) preview.enabled = false;
            return;
        }
        selected = from;
        var view = Preview();
        // Only the earlier frame is drawn and blend is unused, so the preview steps between
        // recordings.
        view.enabled = from.Enabled && from.Points.Length > 1;
        view.positionCount = from.Points.Length;
        for (int i = 0; i < from.Points.Length; i++) view.SetPosition(i, from.Points[i]);
    }

    public override void Release(bool commit, double time)
    {
        if (preview != null) preview.enabled = false;
        var frame = (commit ? selected : live) ?? live;
        // When Owned is false the renderer is left as it is; only the frozen flag is cleared and
        // the base release runs.
        if (Owned && frozen)
        {
            // Falls back to the live frame when nothing was selected, so a failed sample on commit
            // restores the pre-freeze points and visibility.
            source.enabled = frame?.Enabled == true;
            if (trail != null)
            {
                trail.Clear();
                if (frame != null)
                    foreach (var point in frame.Points)
                        trail.AddPosition(point);
                trail.emitting = emitting;
                trail.autodestruct = autoDestruct;
            }
            else if (frame != null && line != null)
            {
                line.positionCount = frame.Points.Length;
                for (int i = 0; i < frame.Points.Length; i++)
                    line.SetPosition(i, line.useWorldSpace
                        ? frame.Points[i]
                        : line.transform.InverseTransformPoint(frame.Points[i]));
            }
        }
        frozen = false;
        base.Release(commit, time);
    }

    public override void Dispose()
    {
        // Releasing without commit first puts back the freeze-time points, if frozen, before the
        // preview object is destroyed.
        Release(false, 0);
        if (preview != null) UnityEngine.Object.Destroy(preview.gameObject);
        base.Dispose();
    }
}
