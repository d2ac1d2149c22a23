using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Utilities;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WristRewind.Tests;

/// <summary>
/// Plays the host for one test, as the example does: a fresh level with the player's rig, then
/// frames at 90 per second that move what physics moves and call the mod (or, without the mod, its
/// world as the mod calls it). The mod's log is kept in Log.
/// </summary>
sealed class Game : IDisposable
{
    public const float Dt = 1 / 90f;
    public readonly RewindMod? Mod;
    public readonly RewindWorld? World;
    public readonly StringWriter Log = new();
    public readonly InputDevice Hand = InputDevices.GetDeviceAtXRNode(XRNode.LeftHand);
    readonly List<Rigidbody> moving = new();
    /// <summary>What the game changes each frame besides moving bodies.</summary>
    public Action? EachFrame;
    /// <summary>The controller that Grip and Twist drive: the left XR device unless a test points them elsewhere.</summary>
    public Action<bool> GripInput;
    public Action<Quaternion> TurnInput;
    readonly TextWriter console = Console.Out;
    float roll;

    /// <summary>With the mod, the level is loaded and the rig check waited out unless wait is false.</summary>
    public Game(bool mod = true, bool wait = true)
    {
        foreach (var node in Object.FindObjectsOfType<Transform>(true))
            if (node && !node.parent) Object.Destroy(node.gameObject);
        if (File.Exists(MelonPreferences.FilePath)) File.Delete(MelonPreferences.FilePath);
        Console.SetOut(Log);
        var rig = Make("Rig", Vector3.zero).AddComponent<RigManager>();
        rig.physicsRig = Make("Physics rig", Vector3.zero, rig.transform).AddComponent<PhysicsRig>();
        Player.RigManager = rig;
        Player.Head = Make("Head", new(0, 1.7f, 0), rig.physicsRig.transform).transform;
        Player.LeftHand = Make("Left hand", new(-0.3f, 1.2f, 0.3f), rig.physicsRig.transform).AddComponent<Hand>();
        Player.RightHand = Make("Right hand", new(0.3f, 1.2f, 0.3f), rig.physicsRig.transform).AddComponent<Hand>();
        Page.Root = new("Root", Color.white);
        Keyboard.current = new();
        MarrowGame.xr = null;
        GripInput = down => Hand.SetFeatureValue(CommonUsages.grip, down ? 1f : 0f);
        TurnInput = rotation => Hand.SetFeatureValue(CommonUsages.deviceRotation, rotation);
        Hand.SetFeatureValue(CommonUsages.isTracked, true);
        Hand.SetFeatureValue(CommonUsages.grip, 0f);
        Hand.SetFeatureValue(CommonUsages.deviceRotation, Quaternion.identity);
        if (!mod)
        {
            World = new RewindWorld(new Settings());
            return;
        }
        Mod = new RewindMod();
        Mod.OnInitializeMelon();
        Hooking.RaiseLevelLoaded(new("Test"));
        if (wait) Run(3.1f);
    }

    public static GameObject Make(string name, Vector3 position, Transform? parent = null)
    {
        var made = new GameObject(name);
        made.transform.SetParent(parent);
        made.transform.position = position;
        return made;
    }

    /// <summary>A box in front of the player that physics moves at one metre per second.</summary>
    public Rigidbody Box(string name = "Box", float z = 3, Transform? parent = null)
    {
        var box = Make(name, new(0, 1, z), parent).AddComponent<Rigidbody>();
        box.velocity = new(1, 0, 0);
        moving.Add(box);
        return box;
    }

    /// <summary>Records a moving box for two seconds, then grips and twists the wrist to rewind it for half a second.</summary>
    public Rigidbody Rewind(out float present)
    {
        var box = Box();
        Run(2);
        Grip(true);
        present = box.position.x;
        Twist(40, 0.5f);
        return box;
    }

    public void Run(float seconds)
    {
        for (var i = 0; i < Math.Round(seconds / Dt); i++)
        {
            Time.Advance(Dt);
            foreach (var body in moving)
                if (!body.isKinematic) body.position += body.velocity * Dt;
            EachFrame?.Invoke();
            if (Mod != null)
            {
                Mod.OnUpdate();
                Mod.OnLateUpdate();
                continue;
            }
            World!.Tick(Dt);
            if (World.Scrubbing) World.Apply(); else World.Capture();
        }
    }

    public void Grip(bool down)
    {
        GripInput(down);
        Run(Dt);
    }

    /// <summary>Turns the wrist to a roll in degrees, 20 a frame, then holds it for the given time.</summary>
    public void Twist(float degrees, float seconds = 0)
    {
        do
        {
            roll += Math.Clamp(degrees - roll, -20, 20);
            TurnInput(Quaternion.Euler(0, 0, roll));
            Run(Dt);
        } while (roll != degrees);
        Run(seconds);
    }

    public void Key(KeyControl key, bool down)
    {
        key.isPressed = down;
        Run(Dt);
    }

    public Element Menu(string name) => ((Page)Page.Root!.Elements.Single()).Elements.Single(e => e.ElementName == name);

    /// <summary>World mode: scrubs back by the given time and poses everything there.</summary>
    public void Scrub(double back)
    {
        Assert.True(World!.Begin());
        while (World.Behind < back - 1e-6) World.Seek(-1, (float)Math.Min(0.1, back - World.Behind));
        World.Apply();
    }

    public void Dispose()
    {
        Mod?.OnDeinitializeMelon();
        World?.Dispose();
        Console.SetOut(console);
    }
}
