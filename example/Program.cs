// The host: plays MelonLoader's and the game's part, using the stand-ins in stubs/. It loads the
// mod as MelonLoader does, builds a small level, raises the level events and runs frames at 90 per
// second while a player rewinds with the left wrist, then prints the mod's status with F8.
using System.Globalization;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.XR;

const float dt = 1 / 90f;

// MelonLoader reads the assembly's MelonInfo, creates the mod class it names and initialises it.
var info = Assembly.Load("WristRewind").GetCustomAttribute<MelonInfoAttribute>()!;
var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
mod.OnInitializeMelon();

// The player's rig: a physics rig with a head, and both hands with their controllers.
var rig = Make("Rig", Vector3.zero).AddComponent<RigManager>();
rig.physicsRig = Make("Physics rig", Vector3.zero, rig.transform).AddComponent<PhysicsRig>();
Player.RigManager = rig;
Player.Head = Make("Head", new(0, 1.7f, 0), rig.physicsRig.transform).transform;
Player.LeftHand = Make("Left hand", new(-0.3f, 1.2f, 0.3f), rig.physicsRig.transform).AddComponent<Hand>();
Player.RightHand = Make("Right hand", new(0.3f, 1.2f, 0.3f), rig.physicsRig.transform).AddComponent<Hand>();
Player.LeftController = Make("Left controller", Vector3.zero, rig.transform).AddComponent<BaseController>();
Player.RightController = Make("Right controller", Vector3.zero, rig.transform).AddComponent<BaseController>();
Page.Root = new Page("Root", Color.white);
var hand = InputDevices.GetDeviceAtXRNode(XRNode.LeftHand);
hand.SetFeatureValue(CommonUsages.isTracked, true);
hand.SetFeatureValue(CommonUsages.grip, 0f);
hand.SetFeatureValue(CommonUsages.deviceRotation, Quaternion.identity);

// One object of each recorded kind, a few metres in front of the player.
var box = Make("Box", new(0, 1, 3)).AddComponent<Rigidbody>();
box.velocity = new(1, 0, 0);
var trail = box.gameObject.AddComponent<TrailRenderer>();
var prop = Make("Crate", new(2, 0, 4)).AddComponent<MarrowEntity>();
var crate = Make("Crate body", new(2, 0.5f, 4), prop.transform).AddComponent<MarrowBody>();
crate._rigidbody = crate.gameObject.AddComponent<Rigidbody>();
var npc = Make("Ford", new(-2, 0, 5)).AddComponent<AIBrain>();
npc.behaviour = npc.gameObject.AddComponent<BehaviourBaseNav>();
npc.behaviour.health = new() { cur_hp = 100, cur_arm_lf = 25, cur_arm_rt = 25, cur_leg_lf = 25, cur_leg_rt = 25 };
npc.behaviour._navAgent = npc.gameObject.AddComponent<NavMeshAgent>();
npc.puppetMaster = Make("Puppet", new(-2, 0, 5), npc.transform).AddComponent<PuppetMaster>();
npc.puppetMaster.targetRoot = Make("Puppet target", new(-2, 1, 5), npc.transform).transform;
var animator = Make("Fan", new(1, 2, 6)).AddComponent<Animator>();
Make("Blade", new(1, 2.2f, 6), animator.transform);
var gun = Make("Pistol", new(0.5f, 1, 2)).AddComponent<Gun>();
gun.MagazineState = new();
gun.MagazineState.Initialize(new CartridgeData { name = "9mm" }, 15);
var sparks = Make("Sparks", new(-1, 0.5f, 3)).AddComponent<ParticleSystem>();
sparks.particleCount = 24;
sparks.Play();
var wire = Make("Wire", new(-1, 0, 2)).AddComponent<LineRenderer>();
wire.positionCount = 2;
wire.SetPosition(1, new(-1, 2, 2));
var radio = Make("Radio", new(1, 1, 2)).AddComponent<AudioSource>();
radio.clip = AudioClip.Create("Song", 44100 * 30, 1, 44100, false);
radio.Play();
var bullet = Make("Bullet", new(0, 1.5f, 1)).AddComponent<Projectile>();
bullet._direction = Vector3.forward;
bullet.currentSpeed = 8;
bullet.trail = bullet.gameObject.AddComponent<TrailRenderer>();

Hooking.RaiseLevelLoading(new LevelInfo("Example"));
Hooking.RaiseLevelLoaded(new LevelInfo("Example"));

// The rig check takes 3 s; then a few seconds are recorded.
Run(6 * 90);
Console.WriteLine($"Box at the present: {box.position}");

// Hold the left grip and turn the wrist until the label shows about two seconds behind.
hand.SetFeatureValue(CommonUsages.grip, 1f);
Run(1);
var frames = 0;
for (var angle = 4f; angle <= 40; angle += 4) Turn(angle);
while (Behind() < 2 && frames++ < 900) Run(1);
Console.WriteLine($"Wrist label: {Label().Replace('\n', ' ')}");
Console.WriteLine($"Box while rewound: {box.position}");
Turn(0);
hand.SetFeatureValue(CommonUsages.grip, 0f);
Run(1);
Console.WriteLine($"Box just after release: {box.position}");
Run(45);
Console.WriteLine($"Box half a second later: {box.position}");

Keyboard.current!.f8Key.isPressed = true;
Run(1);
Keyboard.current.f8Key.isPressed = false;
mod.OnDeinitializeMelon();

void Turn(float degrees)
{
    hand.SetFeatureValue(CommonUsages.deviceRotation, Quaternion.Euler(0, 0, degrees));
    Run(1);
}

string Label() => UnityEngine.Object.FindObjectsOfType<TextMesh>().FirstOrDefault()?.text ?? "";

double Behind()
{
    var text = Label();
    return text.Contains("\n-") ? double.Parse(text[(text.IndexOf("\n-") + 2)..^1], CultureInfo.InvariantCulture) : 0;
}

// One frame as the game runs it: the clock, what physics moves, then the mod's updates.
void Run(int count)
{
    for (var i = 0; i < count; i++)
    {
        Time.Advance(dt);
        if (!box.isKinematic) box.position += box.velocity * dt;
        if (trail.emitting) trail.AddPosition(box.position);
        if (bullet.enabled && !bullet.isFinished)
        {
            bullet.transform.position += bullet._direction * bullet.currentSpeed * dt;
            bullet.trail!.AddPosition(bullet.transform.position);
            bullet._lastFrameUdate++;
        }
        if (sparks.isPlaying) sparks.time += dt;
        if (radio.isPlaying) radio.timeSamples += 490;
        if (animator.enabled) animator.Play(1, 0, animator.GetCurrentAnimatorStateInfo(0).normalizedTime + dt);
        mod.OnUpdate();
        mod.OnLateUpdate();
    }
}

static GameObject Make(string name, Vector3 position, Transform? parent = null)
{
    var made = new GameObject(name);
    made.transform.SetParent(parent);
    made.transform.position = position;
    return made;
}
