/*
 * Plays embedded WAV clips as feedback while time control runs: a rewind loop and a forward loop
 * whose volume and pitch follow the playback rate, plus one-shot start and stop cues. Update is
 * called each frame. The first call with active true builds a GameObject with three AudioSources
 * and loads the four clips, and later calls fade each loop's gain toward its target. Turning audio
 * off or setting volume to zero stops everything and resets the gains, while Dispose also destroys
 * the object and every clip that Load created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using WristRewind.Core;
using Object = UnityEngine.Object;

namespace WristRewind;

/// <summary>Local sampled sound loops and cues for time control.</summary>
internal sealed class TimeAudio : IDisposable
{
  GameObject? root;
  AudioSource? rewind, forward, cues;
  AudioClip? start, stop;
  /// <summary>
  /// Every clip made by Load, kept so Dispose can destroy them.
  /// </summary>
  readonly List<AudioClip> clips = [];
  /// <summary>
  /// Active flag from the previous call; a change between calls plays the start or stop cue.
  /// </summary>
  bool wasActive;
  /// <summary>
  /// Smoothed 0..1 gain for each loop, reset to zero by Silence.
  /// </summary>
  float rewindGain, forwardGain;

  public void Update(bool active, float rate, bool enabled, float volume, float dt)
  {
    volume = float.IsFinite(volume) ? Math.Clamp(volume, 0, 1) : 0;
    if (!enabled || volume == 0)
    {
      Silence();
      return;
    }
    if (!root)
    {
      // Nothing is created until time control first becomes active, so idle use loads no audio.
      if (!active) return;
      Create();
    }
    dt = float.IsFinite(dt) ? Math.Clamp(dt, 0, .1f) : 0;
    rate = float.IsFinite(rate) ? rate : 0;
    cues!.volume = volume;
    if (active && !wasActive) cues.PlayOneShot(start, .8f);
    else if (!active && wasActive) cues.PlayOneShot(stop, .8f);
    wasActive = active;
    // Exponential smoothing with a 0.09 s time constant: at dt = 0.016, blend ≈ 1 - e^-0.178 ≈
    // 0.16, so each gain closes about 16% of the remaining gap per frame; because dt is capped at
    // 0.1, one long frame closes at most about 67%.
    var blend = 1 - MathF.Exp(-dt / .09f);
    // Rates within ±0.02 count as paused, so both loops fade out.
    rewindGain += ((active && rate < -.02f ? 1 : 0) - rewindGain) * blend;
    forwardGain += ((active && rate > .02f ? 1 : 0) - forwardGain) * blend;
    // Speed is capped at 4, which gives the top pitch: rewind runs from 0.8 to 1.12 and forward
    // from 0.95 to 1.27.
    var speed = Math.Clamp(MathF.Abs(rate), 0, 4);
    Loop(rewind!, rewindGain * volume, .8f + speed * .08f);
    Loop(forward!, forwardGain * volume, .95f + speed * .08f);
  }

  static void Loop(AudioSource source, float volume, float pitch)
  {
    source.pitch = pitch;
    // The exponential fade never reaches zero exactly, so gains below 0.0005 snap to zero and the
    // source stops instead of playing inaudibly.
    source.volume = volume < .0005f ? 0 : volume;
    if (source.volume == 0) { if (source.isPlaying) source.Stop(); }
    else if (!source.isPlaying) source.Play();
  }

  AudioClip Load(string name)
  {
    using var stream = typeof(TimeAudio).Assembly.GetManifestResourceStream("WristRewind.Audio." + name + ".wav")
      ?? throw new FileNotFoundException("Missing time audio: " + name + ".");
    var data = WaveData.Read(stream);
    var clip = AudioClip.Create("WristRewind " + name, data.Frames, data.Channels, data.Rate, false);
    // The clip is registered before SetData, so a clip whose data fails to load is still destroyed
    // on Dispose.
    clips.Add(clip);
    if (!clip.SetData(new Il2CppStructArray<float>(data.Samples), 0)) throw new InvalidOperationException("Time audio could not be loaded.");
    return clip;
  }

  AudioSource Source(AudioClip? clip, bool loop)
  {
    var source = root!.AddComponent<AudioSource>();
    source.playOnAwake = false;
    source.loop = loop;
    source.clip = clip;
    source.volume = 0;
    source.spatialBlend = 0;
    source.ignoreListenerPause = true;
    source.bypassListenerEffects = true;
    source.bypassReverbZones = true;
    source.priority = 64;
    return source;
  }

  void Create()
  {
    root = new GameObject("WristRewind time audio");
    rewind = Source(Load("rewind"), true);
    forward = Source(Load("forward"), true);
    start = Load("start");
    stop = Load("stop");
    cues = Source(null, false);
  }

  void Silence()
  {
    if (rewind) { rewind.Stop(); rewind.volume = 0; }
    if (forward) { forward.Stop(); forward.volume = 0; }
    if (cues) { cues.Stop(); cues.volume = 0; }
    wasActive = false;
    rewindGain = forwardGain = 0;
  }

  public void Dispose()
  {
    Silence();
    if (root) Object.Destroy(root);
    foreach (var clip in clips) Object.Destroy(clip);
    clips.Clear();
    root = null; rewind = forward = cues = null;
    start = stop = null;
  }
}
