/*
 * Rewind helpers: ProjectileLifetime detects when an effect starts over; TimeWindow keeps a capped
 * clock whose Cursor Begin, Seek and End move within Oldest..Now, with End optionally committing
 * Now to the Cursor.
 */
namespace WristRewind.Core;

internal sealed class ProjectileLifetime
{
    private bool running;
    private int lastFrame;
    private double seen;

    public void Rebase(double time) => seen = time;

    public bool Observe(bool active, bool finished, bool movedBackToEmitter,
        int frame, double time)
    {
        bool running = active && !finished;
        // A start is the rising edge of running, or a restart while running: back at the emitter,
        // a lower frame count or an earlier time.
        bool start = running && (!this.running || movedBackToEmitter
            || frame < lastFrame || time < seen);
        this.running = running;
        lastFrame = frame;
        seen = time;
        return start;
    }
}

internal sealed class TimeWindow
{
    private double floor;
    private readonly double duration;

    public double Now { get; private set; }
    public double Cursor { get; private set; }
    public double Oldest => Math.Max(floor, Now - duration);
    public bool Scrubbing { get; private set; }
    public float PlaybackRate { get; private set; }

    public TimeWindow(double duration)
    {
        if (!double.IsFinite(duration) || duration <= 0) throw new ArgumentOutOfRangeException(nameof(duration));
        this.duration = duration;
    }

    public void Advance(float dt)
    {
        if (Scrubbing || !float.IsFinite(dt) || dt <= 0) return;
        Now += Math.Min(dt, 0.1f);
        Cursor = Now;
        // floor stops Oldest moving back after a commit pulls Now back, so a rewind never reaches
        // history older than before.
        floor = Oldest;
    }

    public bool Begin()
    {
        if (Scrubbing || Now - Oldest < 0.15d) return false;
        Cursor = Now;
        PlaybackRate = 0;
        Scrubbing = true;
        return true;
    }

    public void Seek(float rate, float dt)
    {
        PlaybackRate = 0;
        if (!Scrubbing || !float.IsFinite(rate) || !float.IsFinite(dt) || dt <= 0) return;
        float delta = Math.Min(dt, 0.1f);
        double original = Cursor;
        Cursor = Math.Clamp(Cursor + rate * delta, Oldest, Now);
        // PlaybackRate is the cursor's real speed after clamping, so it is 0 when pinned at either
        // end.
        PlaybackRate = (float)((Cursor - original) / delta);
    }

    public void End(bool commit)
    {
        if (!Scrubbing) return;
        if (commit) Now = Cursor;
        Cursor = Now;
        PlaybackRate = 0;
        Scrubbing = false;
    }
}
