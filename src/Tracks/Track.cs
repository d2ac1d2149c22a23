using System;
using UnityEngine;
using Il2CppSLZ.Marrow.Pool;
namespace WristRewind.Tracks;

using Core;
internal abstract class Track<T> : ITrack, IDisposable
{
    protected readonly History<T> History;
    private readonly Component source;
    private readonly Poolee? pool;
    private readonly ulong lease;

    protected abstract T Read();
    public abstract void Freeze();
    public abstract void Apply(double time);

    protected Track(int capacity, Component source)
    {
        History = new History<T>(capacity);
        this.source = source;
        pool = source.GetComponentInParent<Poolee>();
        // The pool ID at creation is the lease: the track owns its source only while the ID is unchanged.
        lease = (ulong)(pool != null ? pool.ID : 0L);
    }

    public Component Source => source;
    public int SampleCount => History.Count;
    /// <summary>
    /// A pool ID change means the pooled object was reused, so writes to it are refused; sources
    /// without a Poolee are owned while they exist.
    /// </summary>
    protected bool Owned => source != null && (pool == null || pool.ID == lease);
    public bool Alive => Owned && source.gameObject.activeInHierarchy;

    public void Capture(double time, double oldest)
    {
        if (!Alive) return;
        // Samples older than the window are dropped before adding, so capacity holds only the
        // window.
        History.TrimBefore(oldest);
        History.Add(time, Read());
    }

    public virtual void Release(bool commit, double time)
    {
        // Committing a rewind discards the abandoned future.
        if (commit) History.CutAfter(time);
    }
    public virtual void Dispose() { History.Clear(); }
}
