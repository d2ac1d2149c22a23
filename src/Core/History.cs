/*
 * Fixed-capacity ring buffer of time-ordered samples: first is the oldest slot, Count the number
 * filled, and a full buffer drops its oldest entry on Add. Sample finds the two entries around a
 * time plus a 0..1 blend; CutAfter removes newer entries and TrimBefore removes older ones while
 * keeping the last entry at or before the cutoff.
 */
namespace WristRewind.Core;

internal sealed class History<T>(int capacity)
{
    private readonly double[] times = new double[capacity < 2
        ? throw new ArgumentOutOfRangeException(nameof(capacity)) : capacity];
    private readonly T[] values = new T[capacity];
    private int first;

    public int Count { get; private set; }
    public double Oldest => Count == 0 ? 0 : times[first];
    public double Newest => Count == 0 ? 0 : times[Index(Count - 1)];
    private int Index(int offset) => (first + offset) % times.Length;

    public void Add(double time, T value)
    {
        if (!double.IsFinite(time)) throw new ArgumentOutOfRangeException(nameof(time));
        if (Count > 0 && time < Newest) throw new ArgumentException("History must be ordered.", nameof(time));
        // An equal timestamp overwrites the newest value instead of storing a duplicate time.
        if (Count > 0 && time == Newest) { values[Index(Count - 1)] = value; return; }
        if (Count == times.Length) { values[first] = default!; first = Index(1); Count--; }
        int i = Index(Count++);
        times[i] = time;
        values[i] = value;
    }

    public bool Sample(double time, out T before, out T after, out float blend)
    {
        before = after = default!; blend = 0;
        if (Count == 0 || !double.IsFinite(time) || time < Oldest - 0.000001d) return false;
        int lower = 0, upper = Count - 1;
        while (lower < upper)
        {
            // Finds the last entry at or before time; rounding mid up lets lower advance when
            // upper is lower + 1.
            int mid = (lower + upper + 1) / 2;
            if (times[Index(mid)] <= time) lower = mid; else upper = mid - 1;
        }
        // At or past the newest entry both brackets are the newest value and blend stays 0.
        int a = Index(lower), b = Index(Math.Min(lower + 1, Count - 1));
        before = values[a]; after = values[b];
        double span = times[b] - times[a];
        blend = span > 0 ? (float)Math.Clamp((time - times[a]) / span, 0d, 1d) : 0;
        return true;
    }

    public void CutAfter(double time)
    {
        while (Count > 0 && Newest > time + 0.000001d)
            values[Index(--Count)] = default!;
    }

    public void TrimBefore(double time)
    {
        while (Count > 1 && times[Index(1)] <= time)
        {
            values[first] = default!;
            first = Index(1);
            Count--;
        }
    }

    public void Clear()
    {
        Array.Clear(values, 0, values.Length);
        first = Count = 0;
    }
}
