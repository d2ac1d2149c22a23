/*
 * Records a particle system's time, seed, particle count and play state so that scrubbing can show
 * earlier moments. Freeze snapshots the live frame and pauses the system. Apply samples history
 * and, when both the live and target frames are short enough, re-simulates from the recorded seed
 * through Seek. Seek keeps the last simulated seed and time so it can skip redundant work. Release
 * restores the committed or live frame, the seed mode, renderer visibility and the play state.
 */
using System;
using UnityEngine;
namespace WristRewind.Tracks
{
    internal readonly record struct ParticleFrame(float Time, uint Seed, int Count, bool AutoSeed, bool Playing, bool Paused,
        bool RendererEnabled);
    // Short, bounded effects are replayed by re-simulating with their recorded seed. Other emitters
    // are held at their live state and resume normally on release.
    internal sealed class ParticleTrack : Track<ParticleFrame>
    {
        /// <summary>
        /// Upper bound in effect seconds for a frame to count as replayable.
        /// </summary>
        private const float MaxReplayTime = 3f;
        private readonly ParticleSystem system;
        private readonly ParticleSystemRenderer renderer;
        private ParticleFrame live;
        /// <summary>
        /// Null when no sample covers the scrub time. The renderer is hidden in that case.
        /// </summary>
        private ParticleFrame? selected;
        /// <summary>
        /// simulated marks that Seek has overwritten the system's state. appliedTime and
        /// appliedSeed hold the last simulated frame.
        /// </summary>
        private bool frozen, simulated;
        private float appliedTime;
        private uint appliedSeed;

        public ParticleTrack(ParticleSystem system, int capacity) : base(capacity, system)
        {
            this.system = system;
            renderer = system.GetComponent<ParticleSystemRenderer>();
        }

        protected override ParticleFrame Read() => new(system.time, system.randomSeed, system.particleCount,
            system.useAutoRandomSeed, system.isPlaying, system.isPaused, renderer != null && renderer.enabled);
        public override void Freeze()
        {
            if (!Alive || frozen) return;
            live = Read();
            selected = live;
            simulated = false;
            frozen = true;
            // Re-simulation only starts once a replayable sample is selected.
            system.Pause(false);
        }

        public override void Apply(double time)
        {
            if (!Alive || !frozen) return;
            // Pause is reissued on each call so the system stays held while scrubbing.
            system.Pause(false);
            if (!History.Sample(time, out var older, out var newer, out var blend))
            {
                if (renderer != null) renderer.enabled = false;
                selected = null;
                return;
            }
            // The time is interpolated only within one continuous run. With the same seed, older
            // 1.0, newer 1.2 and blend 0.5, the result is 1.1. A seed change, a backwards step or
            // a gap over 0.25 uses older.Time.
            float effectTime = older.Seed == newer.Seed && newer.Time >= older.Time && newer.Time - older.Time <= .25f
                ? older.Time + (newer.Time - older.Time) * blend : older.Time;
            selected = older with { Time = effectTime };
            bool replayable = Replayable(live) && Replayable(selected.Value);
            if (!replayable)
            {
                // Restore the live frame only if a different one was simulated, instead of
                // re-simulating it every frame.
                if (simulated && (appliedSeed != live.Seed || appliedTime != live.Time)) Seek(live, true);
                selected = live;
                if (renderer != null) renderer.enabled = live.RendererEnabled;
                return;
            }
            Seek(selected.Value);
            if (renderer != null) renderer.enabled = older.RendererEnabled;
        }

        private void Seek(ParticleFrame frame, bool force = false)
        {
            // Only re-simulate when both the live and the target frame are replayable.
            if (!Replayable(live) || !Replayable(frame)) return;
            // Before any simulation the system already shows the live frame, so matching it needs
            // no work.
            if (!simulated && frame.Seed == live.Seed && MathF.Abs(frame.Time - live.Time) < 1e-6f) return;
            // Targets within 1/30 s of the last simulation are skipped. Applied 1.00 and target
            // 1.02 does nothing unless forced.
            if (!force && simulated && frame.Seed == appliedSeed && MathF.Abs(frame.Time - appliedTime) < 1f / 30) return;
            system.useAutoRandomSeed = false;
            system.randomSeed = frame.Seed;
            // Restarts from zero and advances frame.Time seconds, without children and without
            // fixed steps, reproducing the effect from the fixed seed.
            system.Simulate(frame.Time, false, true, false);
            system.Pause(false);
            simulated = true;
            appliedTime = frame.Time;
            appliedSeed = frame.Seed;
        }

        /// <summary>
        /// Requires a finite time from 0 to 3 seconds and between 0 and 128 particles.
        /// </summary>
        private static bool Replayable(ParticleFrame frame) =>
            float.IsFinite(frame.Time) && frame.Time >= 0 && frame.Time <= MaxReplayTime && frame.Count is >= 0 and <= 128;

        public override void Release(bool commit, double time)
        {
            if (Owned && frozen)
            {
                // The frame is null only when committing with no sample selected, which stops the
                // system and clears its particles below.
                var frame = commit ? selected : live;
                if (frame != null)
                {
                    // After any simulation the chosen frame is rebuilt exactly. Seek still does
                    // nothing if either frame is not replayable.
                    if (simulated) Seek(frame.Value, true);
                    system.useAutoRandomSeed = frame.Value.AutoSeed;
                    if (renderer != null) renderer.enabled = frame.Value.RendererEnabled;
                    // Playing wins over paused. A frame that was neither is stopped without
                    // clearing particles already emitted.
                    if (frame.Value.Playing) system.Play(false);
                    else if (frame.Value.Paused) system.Pause(false);
                    else system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }
                else { system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); system.useAutoRandomSeed = live.AutoSeed; if (renderer != null) renderer.enabled = live.RendererEnabled; }
            }
            frozen = simulated = false;
            base.Release(commit, time);
        }
        /// <summary>
        /// Disposing cancels any freeze, restoring the live frame, before the history is cleared.
        /// </summary>
        public override void Dispose() { Release(false, 0); base.Dispose(); }
    }
}
