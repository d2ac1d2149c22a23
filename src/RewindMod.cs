/*
 * Lets the player scrub recorded world state by gripping a controller and twisting the wrist, or
 * by holding F6, inside a MelonLoader mod. Level hooks reset everything, and OnUpdate waits for a
 * stable player rig before lazily creating a RewindWorld. Each frame OnUpdate then reads input and
 * drives world.Begin, Seek and End, with the held, waitForRelease, rate and activeInput fields
 * carrying the grip state between frames. OnLateUpdate runs afterwards and either applies playback
 * or captures history, then feeds the audio, effects and display subsystems. Each subsystem is
 * switched off on its own after its first exception, and ResetWorld is the shared teardown.
 */
using MelonLoader;
using BoneLib;
using UnityEngine.InputSystem;
using WristRewind.Core;
using Il2CppSLZ.Marrow;

[assembly: MelonInfo(typeof(WristRewind.RewindMod), "WristRewind", "1.0.0", "WristRewind developers")]

namespace WristRewind
{
    public sealed class RewindMod : MelonMod
    {
        private Settings settings;
        private RewindWorld world;
        private readonly LevelGate level = new LevelGate(3);
        private readonly WristDial dial = new WristDial();
        private readonly WristDisplay display = new WristDisplay();
        private readonly TimeEffects effects = new TimeEffects();
        private readonly TimeAudio audio = new TimeAudio();
        /// <summary>
        /// True once the current grip has been seen, so the next frame does not treat the same grip
        /// as a new press.
        /// </summary>
        private bool held;
        /// <summary>
        /// Blocks any new scrub until the grip is let go; ResetWorld sets it, so a grip held across
        /// a reset never starts scrubbing.
        /// </summary>
        private bool waitForRelease;
        /// <summary>
        /// Set by an uncaught exception; both update loops then do nothing until Loading or Loaded
        /// clears it.
        /// </summary>
        private bool failed;
        private bool displayFailed;
        /// <summary>
        /// Last dial rate, passed to effects and the display; it is zeroed whenever scrubbing
        /// stops.
        /// </summary>
        private float rate;
        private double menuAttempt;
        /// <summary>
        /// Root page the menu was last built on; a different root object triggers a rebuild.
        /// </summary>
        private BoneLib.BoneMenu.Page menuParent;
        /// <summary>
        /// Static, so a single throttle in Warn covers every warning context.
        /// </summary>
        private static double nextWarning;
        private ControlInput input;
        /// <summary>
        /// Input source the dial was calibrated against; a change during a scrub forces
        /// recalibration.
        /// </summary>
        private InputSource activeInput;
        /// <summary>
        /// F6 state from the previous frame, used to detect press and release edges.
        /// </summary>
        private bool keyboardHeld;
        private bool effectsFailed;
        private bool audioFailed;
        private float forwardTimer;
        private int forwardSamples;

        public override void OnInitializeMelon()
        {
            settings = new Settings();
            Hooking.OnLevelLoading += Loading;
            Hooking.OnLevelLoaded += Loaded;
            Hooking.OnLevelUnloaded += Unloaded;
            MelonLogger.Msg("[WristRewind] 1.0.0. Time sounds and wrist rings. Waiting for level loaded.");
        }

        public override void OnUpdate()
        {
            if (failed) return;
            try
            {
                // Wrapped in its own try so a menu failure is logged without stopping time
                // control; it runs even before a level is loaded.
                try { Menu(); } catch (System.Exception ex) { Warn("BoneMenu", ex); }
                if (!level.IsLoaded) return;
                bool loading = HelperMethods.IsLoading();
                RigManager rig = Player.RigManager;
                bool playerReady = !loading && rig != null && rig.physicsRig != null &&
                    Player.Head != null && rig.gameObject.activeInHierarchy &&
                    Player.Head.gameObject.activeInHierarchy;
                // An instance id of 0 is passed while the rig is not ready; if the gate refuses,
                // any existing world is torn down.
                if (!level.Ready(loading, playerReady ? rig.GetInstanceID() : 0, UnityEngine.Time.realtimeSinceStartupAsDouble))
                {
                    if (world != null) ResetWorld();
                    return;
                }
                if (world == null)
                {
                    world = new RewindWorld(settings);
                    MelonLogger.Msg("[WristRewind] Player rig stable. Starting scene discovery.");
                }
                float unscaled = UnityEngine.Time.unscaledDeltaTime;
                // Uses unscaledDeltaTime, so Time.timeScale does not change how the world ticks.
                world.Tick(unscaled);
                Keyboard keyboard = Keyboard.current;
                if (keyboard?.f9Key.wasPressedThisFrame ?? false)
                {
                    // F9 cancels the scrub with End(false) and requires the grip to be released
                    // first.
                    world.End(false); dial.Reset(); waitForRelease = true;
                }
                input = ControllerInput.Read(settings.RightHand, held);
                bool keyboardRewind = keyboard?.f6Key.isPressed ?? false;
                // F6 press edge: cancels any scrub and clears held and waitForRelease, so the
                // synthetic keyboard input below can start a fresh scrub this same frame.
                if (keyboardRewind && !keyboardHeld)
                {
                    world.End(false); held = waitForRelease = false; dial.Reset();
                }
                else if (!keyboardRewind && keyboardHeld)
                {
                    // F6 release edge ends with End(true), like a normal grip release;
                    // waitForRelease copies the controller grip so a grip still held does not
                    // start a scrub.
                    world.End(true); held = false; waitForRelease = input.Grip;
                    dial.Reset(); activeInput = InputSource.None; rate = 0;
                }
                keyboardHeld = keyboardRewind;
                if (keyboardRewind)
                    input = ControlInput.Create(InputSource.Keyboard, 1, true, true, System.Numerics.Quaternion.Identity, held);
                var wrist = input.Rotation;
                if (!input.Tracked)
                {
                    // Tracking lost: cancel, and OR the grip into held so that a grip kept through
                    // the loss is not read as a new press when tracking returns.
                    if (world.Scrubbing) world.End(false);
                    if (held) waitForRelease = true;
                    held |= input.Grip; dial.Reset(); rate = 0;
                }
                else if (!input.Grip)
                {
                    // Grip released: a running scrub ends with End(true), logging how far behind
                    // the present it was.
                    if (held && world.Scrubbing) { MelonLogger.Msg($"[WristRewind] Time control released: -{world.Behind:0.00}s."); world.End(true); }
                    held = waitForRelease = false; dial.Reset(); rate = 0;
                }
                else if (!settings.Enabled || waitForRelease)
                {
                    // Disabled or waiting for release: cancel, but mark held so that letting go
                    // later clears the wait.
                    if (world.Scrubbing) world.End(false);
                    held = true; rate = 0;
                }
                else
                {
                    if (!held)
                    {
                        held = true;
                        activeInput = input.Source;
                        // Short-circuit order matters: if calibration fails, Begin is never
                        // called, and either failure makes the player release and grip again.
                        if (!dial.Calibrate(wrist) || !world.Begin())
                            waitForRelease = true;
                        else
                            MelonLogger.Msg($"[WristRewind] Time control active: {input.Source}.");
                    }
                    if (world.Scrubbing)
                    {
                        // Switching sources mid-scrub recalibrates, so the dial's zero point
                        // follows the new input.
                        if (activeInput != input.Source) { dial.Calibrate(wrist); activeInput = input.Source; }
                        // Keyboard scrubbing always uses a fixed rate of -1.
                        if (input.Source == InputSource.Keyboard) { rate = -1; world.Seek(rate, unscaled); }
                        else if (!dial.Read(wrist, unscaled, settings.Deadzone, 70, settings.Speed,
                            settings.Invert, out rate))
                        { world.End(false); waitForRelease = true; }
                        else
                            world.Seek(rate, unscaled);
                    }
                }
                if (keyboard?.f8Key.wasPressedThisFrame ?? false) PrintStatus();
            }
            catch (System.Exception ex)
            {
                // Any uncaught exception tears the world down and sets failed until the next level
                // load.
                Warn("Time control stopped", ex); ResetWorld(); failed = true;
            }
        }

        public override void OnLateUpdate()
        {
            if (world == null || failed) return;
            try
            {
                // History is only captured while not scrubbing; during a scrub the recorded state
                // is applied instead.
                if (world.Scrubbing) world.Apply(); else world.Capture();
                TraceForward();
                // Audio, effects and display each stop after their first exception; ResetWorld
                // clears those flags so they retry.
                if (!audioFailed) try
                {
                    audio.Update(world.Scrubbing, world.PlaybackRate, settings.Sound,
                        settings.SoundVolume, UnityEngine.Time.unscaledDeltaTime);
                }
                catch (System.Exception ex) { Warn("Time audio", ex); audio.Dispose(); audioFailed = true; }
                if (!effectsFailed) try
                {
                    effects.Update(world.Scrubbing && settings.Magic, settings.RightHand, world.Behind, rate);
                }
                catch (System.Exception ex) { Warn("Time effects", ex); effects.Dispose(); effectsFailed = true; }
                if (!displayFailed) try
                {
                    display.Update(settings.Hud && world.Scrubbing, settings.RightHand, world.Behind, rate, world.AtPresent, world.AtOldest);
                }
                catch (System.Exception ex) { Warn("Wrist display", ex); display.Dispose(); displayFailed = true; }
            }
            catch (System.Exception ex) { Warn("World playback stopped", ex); ResetWorld(); failed = true; }
        }

        private void PrintStatus()
        {
            world?.PrintStatus($"input={input.Source} grip={input.Grip} axis={input.Axis:0.00} tracked={input.Tracked} roll={dial.Roll:0.0} rate={rate:0.00} waitingForRelease={waitForRelease} enabled={settings.Enabled}");
        }

        private void TraceForward()
        {
            // Sampling only runs while scrubbing at a rate above 0.02; any other state restarts
            // the timer.
            if (world == null || !world.Scrubbing || rate <= 0.02f) { forwardTimer = 0; forwardSamples = 0; return; }
            // A frame's delta counts at most 0.1 s, so a hitch cannot skip ahead. Sample k fires
            // at 0.2 + k seconds: the first at 0.2 s, the second at 1.2 s, and no more.
            forwardTimer += System.Math.Clamp(UnityEngine.Time.unscaledDeltaTime, 0, 0.1f);
            if (forwardSamples >= 2 || forwardTimer < 0.2f + forwardSamples) return;
            forwardSamples++;
            MelonLogger.Msg($"[WristRewind] Forward playback sample {forwardSamples}.");
            PrintStatus();
        }

        /// <summary>
        /// Retries at most every 3 seconds and builds the page once per root object; a new root
        /// gets a new page.
        /// </summary>
        private void Menu()
        {
            double now = UnityEngine.Time.realtimeSinceStartupAsDouble;
            if (now < menuAttempt) return;
            menuAttempt = now + 3;
            var root = BoneLib.BoneMenu.Page.Root;
            if (root == null || root == menuParent) return;
            var page = root.CreatePage("WristRewind", UnityEngine.Color.cyan);
            page.CreateBool("Enabled", UnityEngine.Color.green, settings.Enabled, value =>
            {
                // Toggling Enabled cancels any scrub and requires a fresh grip.
                world?.End(false); settings.Enabled = value; settings.Save();
                waitForRelease = true;
            });
            page.CreateBool("Use right hand", UnityEngine.Color.white, settings.RightHand, value =>
            {
                world?.End(false); settings.RightHand = value; settings.Save();
                // Changing hands also clears held and the dial, since the old hand's calibration
                // no longer applies.
                waitForRelease = true; held = false; dial.Reset();
            });
            page.CreateBool("Invert wrist twist", UnityEngine.Color.white, settings.Invert, value =>
            { settings.Invert = value; settings.Save(); });
            page.CreateBool("Wrist display", UnityEngine.Color.white, settings.Hud, value =>
            { settings.Hud = value; settings.Save(); });
            page.CreateBool("Wrist magic", UnityEngine.Color.green, settings.Magic, value =>
            { settings.Magic = value; settings.Save(); });
            page.CreateBool("Time sounds", UnityEngine.Color.white, settings.Sound, value =>
            { settings.Sound = value; settings.Save(); });
            page.CreateFloat("Time sound volume", UnityEngine.Color.white, settings.SoundVolume, 0.05f, 0, 1, value =>
            { settings.SoundVolume = value; settings.Save(); });
            page.CreateFloat("Maximum speed", UnityEngine.Color.white, settings.Speed, 0.25f, 0.25f, 12, value =>
            { settings.Speed = value; settings.Save(); });
            page.CreateFunction("Cancel rewind", UnityEngine.Color.yellow, () => { world?.End(false); waitForRelease = true; });
            // Clearing history drops the world; OnUpdate creates a new one on a later frame once
            // the level gate reports ready again.
            page.CreateFunction("Clear history", UnityEngine.Color.yellow, ResetWorld);
            page.CreateFunction("Print status", UnityEngine.Color.white, PrintStatus);
            menuParent = root;
        }

        private void Loading(LevelInfo info)
        {
            // The gate is reset before the world is dropped, so OnUpdate cannot rebuild the world
            // mid-load.
            level.Reset();
            ResetWorld();
            failed = false;
        }

        private void Loaded(LevelInfo info)
        {
            ResetWorld();
            failed = false;
            // Opens the gate; the world is still only created after Ready accepts the rig.
            level.Loaded();
            MelonLogger.Msg("[WristRewind] Level loaded. Waiting for a stable player rig.");
        }

        private void Unloaded()
        {
            // Does not clear failed; only Loading or Loaded do that.
            level.Reset();
            ResetWorld();
        }

        private void ResetWorld()
        {
            // World disposal is guarded so that the remaining fields are still reset if it throws.
            try { world?.Dispose(); } catch (System.Exception ex) { Warn("World cleanup", ex); }
            world = null;
            display.Dispose();
            effects.Dispose();
            audio.Dispose();
            dial.Reset();
            held = false;
            waitForRelease = true;
            rate = 0;
            displayFailed = false;
            input = default;
            activeInput = InputSource.None;
            keyboardHeld = false;
            effectsFailed = false;
            audioFailed = false;
            forwardTimer = 0;
            forwardSamples = 0;
        }

        /// <summary>
        /// Keeps at most one warning per 5 seconds across all contexts and silently drops the rest;
        /// after a warning at 10.0 s, the next one logged is at 15.0 s or later.
        /// </summary>
        internal static void Warn(string context, System.Exception ex)
        {
            double now = UnityEngine.Time.realtimeSinceStartupAsDouble;
            if (now < nextWarning) return;
            nextWarning = now + 5;
            MelonLogger.Warning($"[WristRewind] {context}: {ex.GetType().Name}: {ex.Message}");
        }

        public override void OnDeinitializeMelon()
        {
            // Unsubscribes the same handlers added in OnInitializeMelon, then tears the world
            // down.
            Hooking.OnLevelLoading -= Loading;
            Hooking.OnLevelLoaded -= Loaded;
            Hooking.OnLevelUnloaded -= Unloaded;
            ResetWorld();
        }
    }
}
