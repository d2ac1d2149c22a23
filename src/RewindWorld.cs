/*
 * Records nearby scene objects into per-object tracks and plays them back while scrubbing through
 * a rolling time window. Tick advances the window clock and rescans the scene every half second.
 * Capture samples every track at most 30 times per second, and only while not scrubbing. A scrub
 * runs Begin, then Seek and Apply each frame, then End, which passes its commit flag to every
 * track, the bullets and the window. Tracks are keyed by category index and instance ID, and
 * per-category counts cap how many of each kind are recorded; bullets are kept separately in
 * Projectiles, which reads the same clock and scrubbing flag.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;
using WristRewind.Core;
using WristRewind.Tracks;

namespace WristRewind;

internal sealed class RewindWorld : IDisposable
   {
       readonly Settings settings;
       /// <summary>
       /// Key is (category index into categories, Unity instance ID). The same component can be
       /// tracked once per category.
       /// </summary>
       readonly Dictionary<(int, int), ITrack> tracks = [];
       /// <summary>
       /// Live track count per category index, kept in step with tracks by Add and by the cleanup
       /// in Discover.
       /// </summary>
       readonly int[] counts = new int[9];
       readonly TimeWindow window;
       /// <summary>
       /// Body tracks belonging to objects held at Begin. They are neither applied during the scrub
       /// nor forced to the cursor on commit, and the set is cleared at End.
       /// </summary>
       readonly HashSet<ITrack> skipped = [];
       readonly HashSet<int> heldBodies = [];
       readonly List<Transform> heldRoots = [];
       /// <summary>
       /// Rigidbody IDs already covered by a MarrowBody track, so the plain Rigidbody pass does not
       /// record them a second time.
       /// </summary>
       readonly HashSet<int> marrowBodies = [];
       readonly List<(int, int)> stale = [];
       readonly List<ParticleSystem> pausedParticles = [];
       readonly List<ITrack> releaseOrder = [];
       readonly HashSet<int> warned = [];
       /// <summary>
       /// Samples per track: 30 per second of history plus 4 spare. With 10 s this is 300 + 4 =
       /// 304.
       /// </summary>
       readonly int capacity;
       static readonly string[] categories =
       [
           "physics bodies","animation nodes","NPCs","animators","guns",
           "particle effects","trails","lines","audio sources"
       ];
       /// <summary>
       /// Deadlines on the window clock. Setting one to 0 or Now makes the next call scan or sample
       /// at once.
       /// </summary>
       double nextScan, nextSample;
       bool discovered;

       public bool Scrubbing => window.Scrubbing;
       public double Now => window.Now;
       public double Cursor => window.Cursor;
       public double Oldest => window.Oldest;
       /// <summary>
       /// Clamped to zero so the cursor can never read as ahead of now.
       /// </summary>
       public double Behind => Math.Max(0, Now - Cursor);
       public float PlaybackRate => window.PlaybackRate;
       public bool AtPresent => Behind < 0.001;
       public bool AtOldest => Cursor - Oldest < 0.001;
       public int Count => tracks.Count;
       public Projectiles Bullets { get; }

       public RewindWorld(Settings settings)
       {
           this.settings = settings;
           window = new(settings.Seconds);
           capacity = (int)Math.Ceiling(settings.Seconds * 30) + 4;
           Bullets = new(() => Now, () => Scrubbing);
       }

       /// <summary>
       /// The clock does not advance while scrubbing. Rescans run at most once per 0.5 s of window
       /// time.
       /// </summary>
       public void Tick(float dt)
       {
           if (Scrubbing) return;
           window.Advance(dt);
           if (Now < nextScan) return;
           nextScan = Now + .5;
           Discover();
       }

       /// <summary>
       /// Bullets are polled on every call, while tracks are sampled only when the 1/30 s interval
       /// has passed. A failing track is logged, and the rest are still captured.
       /// </summary>
       public void Capture()
       {
           if (Scrubbing) return;
           Bullets.Poll();
           if (Now < nextSample) return;
           nextSample = Now + 1 / 30.0;
           foreach (var track in tracks.Values)
               try { track.Capture(Now, Oldest); }
               catch (Exception error) { RewindMod.Warn(track.GetType().Name, error); }
           Bullets.Trim(Oldest);
       }

       /// <summary>
       /// Rejects destroyed or inactive objects, anything under the player's RigManager, and the
       /// mod's own "WristRewind" objects. It also rejects anything farther than Radius from the
       /// head, compared in squared form: Radius 100 allows sqrMagnitude up to 10000. Cleanup uses
       /// the same test, so objects that leave the radius are dropped.
       /// </summary>
       bool Eligible(Component component)
       {
           if (component == null || !component.gameObject.activeInHierarchy || Player.Head == null)
               return false;
           if (component.GetComponentInParent<RigManager>() != null)
               return false;
           if (component.gameObject.name.StartsWith("WristRewind", StringComparison.Ordinal))
               return false;
           var offset = component.transform.position - Player.Head.position;
           return offset.sqrMagnitude <= settings.Radius * settings.Radius;
       }

       /// <summary>
       /// Returns false if the key is already tracked or the category is full. The limit warning is
       /// logged once per category for this instance's lifetime, because warned is never cleared. A
       /// new track is sampled immediately, so it has history from the moment it is added.
       /// </summary>
       bool Add(int kind, Component component, int limit, Func<ITrack> create)
       {
           var key = (kind, component.GetInstanceID());
           if (tracks.ContainsKey(key)) return false;
           if (counts[kind] >= limit)
           {
               if (warned.Add(kind))
                   MelonLogger.Warning($"[WristRewind] Recording limit: {categories[kind]} {counts[kind]}/{limit}. Other recording remains active.");
               return false;
           }
           var track = create();
           tracks.Add(key, track);
           counts[kind]++;
           Safe(track, () => track.Capture(Now, Oldest));
           return true;
       }

       /// <summary>
       /// Transforms carrying a Rigidbody are left to body tracks.
       /// </summary>
       void Node(Transform node)
       {
           if (node == null || node.GetComponent<Rigidbody>() != null || !Eligible(node))
               return;
           Add(1, node, 1536, () => new NodeTrack(node, capacity));
       }

       /// <summary>
       /// Removal keys are gathered into stale first, because the dictionary cannot be changed
       /// while it is being enumerated. The MarrowBody pass must run before the Rigidbody pass,
       /// since it fills marrowBodies.
       /// </summary>
       public void Discover()
       {
           Phase("cleanup");

           stale.Clear();
           foreach (var pair in tracks)
               if (!pair.Value.Alive || !Eligible(pair.Value.Source)) stale.Add(pair.Key);
           foreach (var key in stale)
           {
               Safe(tracks[key], tracks[key].Dispose);
               tracks.Remove(key);
               counts[key.Item1]--;
           }

           Phase("physics");
           marrowBodies.Clear();
           foreach (var body in UnityEngine.Object.FindObjectsOfType<MarrowBody>())
               if (Eligible(body))
               {
                   if (body._rigidbody != null) marrowBodies.Add(body._rigidbody.GetInstanceID());
                   Add(0, body, 768, () => new BodyTrack(body, capacity));
               }
           foreach (var body in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
               if (Eligible(body) && !marrowBodies.Contains(body.GetInstanceID()))
                   Add(0, body, 768, () => new BodyTrack(body, capacity));

           Phase("NPCs");
           foreach (var npc in UnityEngine.Object.FindObjectsOfType<AIBrain>())
               if (Eligible(npc))
               {
                   Add(2, npc, 48, () => new NpcTrack(npc, capacity));
                   Node(npc.transform);
                   if (npc.puppetMaster != null && npc.puppetMaster.targetRoot != null)
                       Node(npc.puppetMaster.targetRoot);
               }

           Phase("animation");
           foreach (var animator in UnityEngine.Object.FindObjectsOfType<Animator>())
               if (Eligible(animator))
               {
                   Add(3, animator, 64, () => new AnimatorTrack(animator, capacity));
                   foreach (var node in animator.GetComponentsInChildren<Transform>(true))
                       Node(node);
               }

           Phase("guns");
           foreach (var gun in UnityEngine.Object.FindObjectsOfType<Gun>())
               if (Eligible(gun)) Add(4, gun, 64, () => new GunTrack(gun, capacity));

           Phase("particles");
           foreach (var system in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
               if (Eligible(system) && system.particleCount > 0 && system.particleCount <= 128)
               {
                   Add(5, system, 16, () => new ParticleTrack(system, capacity));
                   Node(system.transform);
               }

           Phase("trails");
           foreach (var trail in UnityEngine.Object.FindObjectsOfType<TrailRenderer>())
               if (Eligible(trail) && trail.GetComponentInParent<Projectile>() == null)
                   Add(6, trail, 48, () => new TrailTrack(trail, capacity));
           foreach (var line in UnityEngine.Object.FindObjectsOfType<LineRenderer>())
               if (Eligible(line)) Add(7, line, 32, () => new TrailTrack(line, capacity));

           Phase("audio");
           foreach (var source in UnityEngine.Object.FindObjectsOfType<AudioSource>())
               if (Eligible(source)) Add(8, source, 96, () => new AudioTrack(source, capacity));

           if (!discovered)
           {
               MelonLogger.Msg("[WristRewind] Scene discovery complete. Recording active.");
               discovered = true;
           }
       }

       /// <summary>
       /// Logs progress only during the first discovery.
       /// </summary>
       void Phase(string name) { if (!discovered) MelonLogger.Msg("[WristRewind] Discovery: " + name + "."); }

       /// <summary>
       /// Refuses if already scrubbing or if under 0.15 s has been recorded. Zeroing nextSample
       /// forces a final capture, so history ends at the present. If the window refuses, nothing is
       /// frozen and the method returns false.
       /// </summary>
       public bool Begin()
       {
           if (Scrubbing || Now < .15)
               return false;
           nextSample = 0;
           Capture();
           if (!window.Begin()) return false;
           heldBodies.Clear();
           heldRoots.Clear();
           RememberHeld(Player.LeftHand);
           RememberHeld(Player.RightHand);
           skipped.Clear();
           foreach (var track in tracks.Values)
           {
               // A body counts as held if its rigidbody ID was collected, or if its root is a held
               // root or lies under one.
               if (track is BodyTrack body && ((body.Body != null && heldBodies.Contains(body.Body.GetInstanceID())) || heldRoots.Any(root => body.Root == root || body.Root.IsChildOf(root))))
               {
                   skipped.Add(track);
                   continue;
               }
               Safe(track, track.Freeze);
           }
           // Playing particle systems that have no track are paused so they do not keep running
           // during the scrub. End resumes them.
           foreach (var system in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
               if (Eligible(system) && !tracks.ContainsKey((5, system.GetInstanceID())) && system.isPlaying)
               {
                   pausedParticles.Add(system);
                   system.Pause(false);
               }
           Bullets.Freeze();
           return true;
       }

       /// <summary>
       /// Uses the interactable host's object as the root when there is one, so every rigidbody of
       /// a multi-part item is marked as held.
       /// </summary>
       void RememberHeld(Hand hand)
       {
           if (hand == null) return;
           var held = Player.GetObjectInHand(hand);
           if (held == null) return;
           var host = held.GetComponentInParent<InteractableHost>();
           var root = host != null ? host.GetHostGameObject() : held;
           if (root == null) return;
           heldRoots.Add(root.transform);
           foreach (var body in root.GetComponentsInChildren<Rigidbody>(true)) heldBodies.Add(body.GetInstanceID());
           var rigidbody = held.GetComponentInParent<Rigidbody>();
           if (rigidbody != null) heldBodies.Add(rigidbody.GetInstanceID());
       }

       public void Seek(float speed, float dt)
       {
           if (!Scrubbing) return;
           window.Seek(speed, dt);
       }

       /// <summary>
       /// Bodies are applied after all other tracks. SyncTransforms then pushes the moved
       /// transforms into physics before bullets are applied.
       /// </summary>
       public void Apply()
       {
           if (!Scrubbing) return;
           foreach (var track in tracks.Values)
               if (track is not BodyTrack && !skipped.Contains(track))
                   try { track.Apply(Cursor); } catch (Exception error) { RewindMod.Warn(track.GetType().Name, error); }
           foreach (var track in tracks.Values)
               if (track is BodyTrack && !skipped.Contains(track))
                   try { track.Apply(Cursor); } catch (Exception error) { RewindMod.Warn(track.GetType().Name, error); }
           Physics.SyncTransforms();
           Bullets.Apply(Cursor);
       }

       /// <summary>
       /// Tracks are released in Rank order: NPCs, then animators, then other tracks, with bodies
       /// last. On commit, each body that was not skipped is first set to the cursor once more.
       /// Afterwards the deadlines are reset to Now, so sampling and scanning resume immediately.
       /// </summary>
       public void End(bool commit)
       {
           if (!Scrubbing) return;
           releaseOrder.Clear();
           releaseOrder.AddRange(tracks.Values);
           releaseOrder.Sort((a, b) => Rank(a).CompareTo(Rank(b)));
           foreach (var track in releaseOrder)
           {
               if (!skipped.Contains(track) && track is BodyTrack && commit)
                   Safe(track, () => track.Apply(Cursor));
               Safe(track, () => track.Release(commit, Cursor));
           }
           foreach (var particle in pausedParticles)
               if (particle != null) particle.Play(false);
           pausedParticles.Clear();
           Bullets.Release(commit, Cursor);
           window.End(commit);
           if (commit) nextSample = nextScan = Now;
           skipped.Clear();
           Physics.SyncTransforms();
       }

       static int Rank(ITrack track) =>
           track is NpcTrack ? 0 :
           track is AnimatorTrack ? 1 :
           track is BodyTrack ? 3 : 2;

       /// <summary>
       /// Logs the exception under the track's type name and swallows it, so one failing track
       /// cannot stop the loop that calls it.
       /// </summary>
       static void Safe(ITrack track, Action action)
       {
           try { action(); }
           catch (Exception error) { RewindMod.Warn(track.GetType().Name, error); }
       }

       /// <summary>
       /// Logs counters, then details for up to 4 bodies whose root name contains "cone" and for
       /// the 2 other bodies that moved farthest. Input is appended verbatim.
       /// </summary>
       public void PrintStatus(string input = "")
       {
           var bodies = tracks.Values.OfType<BodyTrack>().ToArray();
           MelonLogger.Msg($"[WristRewind] history={settings.Seconds:0}s objects={Count} bodies={counts[0]} recordedBodies={bodies.Count(t => t.SampleCount > 1)} movingBodies={bodies.Count(t => t.DistanceRecorded > .05f)} appliedBodies={bodies.Count(t => t.Applied)} nodes={counts[1]} particles={counts[5]} trails={counts[6] + counts[7]} bulletHistory={Bullets.Count} capturedBullets={Bullets.Captured} scrubbing={Scrubbing} behind={Behind:0.00}s cursor={Cursor:0.00} now={Now:0.00} playbackRate={PlaybackRate:0.00} atPresent={AtPresent} {input}");
           foreach (var body in bodies.Where(t => t.Root.gameObject.name.Contains("cone", StringComparison.OrdinalIgnoreCase)).Take(4))
               MelonLogger.Msg("[WristRewind] " + body.Describe(skipped.Contains(body)));
           foreach (var body in bodies.Where(t => !t.Root.gameObject.name.Contains("cone", StringComparison.OrdinalIgnoreCase)).OrderByDescending(t => t.DistanceRecorded).Take(2))
               MelonLogger.Msg("[WristRewind] " + body.Describe(skipped.Contains(body)));
       }

       /// <summary>
       /// End(false) releases any active scrub without committing before the tracks are disposed.
       /// </summary>
       public void Dispose()
       {
           End(false);
           foreach (var track in tracks.Values) Safe(track, track.Dispose);
           tracks.Clear();
           Bullets.Dispose();
       }
   }
