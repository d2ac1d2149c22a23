/*
 * Records an AudioSource's clip, sample position, play state and pitch, and pauses the source
 * while time control holds it. Freeze snapshots the live frame and pauses the source, and Apply
 * keeps it paused while selecting the frame for the given time. Release writes back either that
 * frame on commit or the live snapshot, then seeks and resumes or stops the source.
 */
using System;
using UnityEngine;

namespace WristRewind.Tracks;

readonly record struct AudioFrame(AudioClip? Clip, int Sample, bool Playing, float Pitch);

/// <summary>
/// Clip pointer, sample time, play state and pitch. Stores no PCM copies. The clip is never destroyed or reallocated
/// by WristRewind.
/// </summary>
sealed class AudioTrack(AudioSource source, int capacity) : Track<AudioFrame>(capacity, source)
{
  AudioFrame live, selected;
  bool frozen;

  protected override AudioFrame Read() => new(source.clip, source.clip ? source.timeSamples : 0, source.isPlaying, source.pitch);

  public override void Freeze()
  {
    if (!Alive || frozen) return;
    live = selected = Read();
    frozen = true;
    source.Pause();
  }

  public override void Apply(double time)
  {
    if (!Alive || !frozen) return;
    source.Pause();
    // With no sampled frame, selected becomes default, which has no clip, so a commit then stops
    // the source.
    selected = History.Sample(time, out var a, out _, out _) ? a : default;
  }

  public override void Release(bool commit, double time)
  {
    if (Owned && frozen)
    {
      var f = commit ? selected : live;
      if (source.clip != f.Clip) source.clip = f.Clip;
      // A zero pitch, as in a default frame, falls back to the live pitch.
      source.pitch = f.Pitch == 0 ? live.Pitch : f.Pitch;
      if (f.Clip)
      {
        // Clamped to the last sample: a 44100-sample clip accepts positions 0 to 44099.
        source.timeSamples = Math.Clamp(f.Sample, 0, Math.Max(0, f.Clip.samples - 1));
        if (f.Playing)
        {
          source.UnPause();
          // UnPause resumes a paused source; Play covers a source that was stopped or just given a
          // new clip.
          if (!source.isPlaying) source.Play();
        }
        else source.Stop();
      }
      else source.Stop();
    }
    frozen = false;
    base.Release(commit, time);
  }

  public override void Dispose() { Release(false, 0); base.Dispose(); }
}
