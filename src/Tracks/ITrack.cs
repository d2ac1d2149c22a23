/*
 * Recorded object: Capture stores samples, Apply shows a past time, Release ends with or without
 * commit.
 */
using UnityEngine;

namespace WristRewind.Tracks;

internal interface ITrack : IDisposable
{
    Component Source { get; }
    bool Alive { get; }
    int SampleCount { get; }
    void Capture(double time, double oldest);
    void Freeze();
    void Apply(double time);
    void Release(bool commit, double time);
}
