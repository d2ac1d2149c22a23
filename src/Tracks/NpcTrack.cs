/*
 * Records an AI NPC's overall health, its four limb health values, its death flag and its puppet
 * state over time. Freeze snapshots the live state and disables the brain, behaviour, puppet and
 * nav agent, which holds the NPC still. Apply then picks the recorded state at the scrub time.
 * Release writes back either that picked state or the snapshot, restores the enabled flags and
 * lets the base class trim history on commit.
 */
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;
namespace WristRewind.Tracks
{
    internal readonly record struct NpcState(float Health, float LeftArm, float RightArm, float LeftLeg, float RightLeg,
        bool Dead, PuppetMaster.State PuppetState);
    // An AI NPC records health, limb health, death and puppet state.
    internal sealed class NpcTrack : Track<NpcState>
    {
        private readonly AIBrain brain;
        private readonly BehaviourBaseNav behaviour;
        private readonly PuppetMaster puppet;
        private readonly SubBehaviourHealth health;
        private readonly UnityEngine.AI.NavMeshAgent nav;
        /// <summary>
        /// Enabled flags captured at freeze, so Release can restore whatever each component had
        /// rather than forcing it on.
        /// </summary>
        private bool brainEnabled, behaviourEnabled, puppetEnabled, navEnabled, frozen;
        /// <summary>
        /// live is the state at freeze and is restored on cancel. selected is the last state Apply
        /// picked and is written back on commit.
        /// </summary>
        private NpcState live, selected;

        public NpcTrack(AIBrain brain, int capacity) : base(capacity, brain)
        {
            this.brain = brain;
            behaviour = brain.behaviour;
            puppet = brain.puppetMaster;
            health = behaviour != null ? behaviour.health : null;
            nav = behaviour != null ? behaviour._navAgent : null;
        }

        /// <summary>
        /// Without a health sub-behaviour every health value reads as zero, and without a puppet
        /// master the puppet state reads as its default.
        /// </summary>
        protected override NpcState Read() => new(
            health != null ? health.cur_hp : 0, health != null ? health.cur_arm_lf : 0,
            health != null ? health.cur_arm_rt : 0, health != null ? health.cur_leg_lf : 0,
            health != null ? health.cur_leg_rt : 0, brain.isDead, puppet != null ? puppet.state : default);
        public override void Freeze()
        {
            // Repeated freezes are ignored so the first snapshot and enabled flags are not
            // overwritten by the already-disabled state.
            if (!Alive || frozen) return;
            live = selected = Read();
            brainEnabled = brain.enabled;
            behaviourEnabled = behaviour != null && behaviour.enabled;
            puppetEnabled = puppet != null && puppet.enabled;
            navEnabled = nav != null && nav.enabled;
            frozen = true;
            brain.enabled = false;
            if (behaviour != null) behaviour.enabled = false;
            if (puppet != null) puppet.enabled = false;
            if (nav != null) nav.enabled = false;
        }

        public override void Apply(double time)
        {
            // Only the older sample is used because these values are discrete. When no sample
            // covers the time, the previous selection stays.
            if (Alive && frozen && History.Sample(time, out var older, out _, out _)) selected = older;
        }

        public override void Release(bool commit, double time)
        {
            if (Owned && frozen)
            {
                var state = commit ? selected : live;
                // Resurrect runs only when committing from a dead live state back to a recorded
                // living one.
                if (commit && live.Dead && !state.Dead && behaviour != null) behaviour.Resurrect();
                brain.isDead = state.Dead;
                if (puppet != null) puppet.state = state.PuppetState;
                if (health != null)
                {
                    health.cur_hp = state.Health;
                    health.cur_arm_lf = state.LeftArm;
                    health.cur_arm_rt = state.RightArm;
                    health.cur_leg_lf = state.LeftLeg;
                    health.cur_leg_rt = state.RightLeg;
                }
                brain.enabled = brainEnabled;
                // A resurrected NPC gets its behaviour enabled even if the behaviour was disabled
                // at freeze.
                if (behaviour != null) behaviour.enabled = behaviourEnabled || (commit && live.Dead && !state.Dead);
                if (puppet != null) puppet.enabled = puppetEnabled;
                if (nav != null)
                {
                    nav.enabled = navEnabled;
                    // Warping to the current position and clearing the path makes the agent
                    // continue from where the body now is.
                    if (navEnabled && nav.isOnNavMesh) { nav.Warp(nav.transform.position); nav.ResetPath(); }
                }
            }
            // Cleared even when ownership was lost, so a recycled source is never restored into.
            frozen = false;
            base.Release(commit, time);
        }
        /// <summary>
        /// Disposing cancels any freeze, restoring the live state, before the history is cleared.
        /// </summary>
        public override void Dispose() { Release(false, 0); base.Dispose(); }
    }
}
