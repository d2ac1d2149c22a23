/*
 * Records an animator's per-layer state hash and normalized time, along with its speed and enabled
 * flag. During time control it keeps the animator disabled while tracking a chosen history frame.
 * Freeze snapshots the live state and disables the animator, and Apply picks the frame for the
 * given time. Release either restores the live snapshot or, on commit, restores the chosen frame
 * and replays its layer states.
 */
using System;
using UnityEngine;

namespace WristRewind.Tracks;

readonly record struct AnimationLayer(int Hash, float Time);
sealed record AnimationState(AnimationLayer[] Layers, float Speed, bool Enabled);

/// <summary>Animator layer playback positions and graph switches.</summary>
sealed class AnimatorTrack(Animator animator, int capacity) : Track<AnimationState>(capacity, animator)
{
  AnimationState? live, selected;
  bool frozen;

  protected override AnimationState Read()
  {
    // At most 8 layers are stored; before the animator is initialized the layers keep zero hashes,
    // which Release skips.
    var layers = new AnimationLayer[Math.Min(animator.layerCount, 8)];
    if (animator.isInitialized)
    {
      for (var i = 0; i < layers.Length; i++)
      {
        var info = animator.GetCurrentAnimatorStateInfo(i);
        layers[i] = new AnimationLayer(info.fullPathHash, info.normalizedTime);
      }
    }
    return new AnimationState(layers, animator.speed, animator.enabled);
  }

  public override void Freeze()
  {
    if (!Alive || frozen) return;
    live = selected = Read();
    frozen = true;
    animator.enabled = false;
  }

  public override void Apply(double time)
  {
    if (!Alive || !frozen) return;
    animator.enabled = false;
    // If History.Sample yields no frame, the previously selected state stays.
    selected = History.Sample(time, out var a, out _, out _) ? a : selected;
  }

  public override void Release(bool commit, double time)
  {
    var state = commit ? selected : live;
    if (Owned && frozen && state != null)
    {
      animator.enabled = state.Enabled;
      animator.speed = state.Speed;
      // Layer positions are replayed only on commit; cancelling restores just the enabled flag and
      // speed.
      if (commit && animator.isInitialized)
      {
        for (var i = 0; i < state.Layers.Length; i++)
          if (state.Layers[i].Hash != 0) animator.Play(state.Layers[i].Hash, i, state.Layers[i].Time);
      }
    }
    frozen = false;
    base.Release(commit, time);
  }

  public override void Dispose() { Release(false, 0); base.Dispose(); }
}
