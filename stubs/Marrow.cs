// Stand-in for the game's Marrow SDK (the Il2CppSLZ.Marrow assemblies): the player rig, hands and
// controllers, the game's XR controllers, bodies and entities with teleport and packing, guns and
// magazines, projectiles, pooled objects and NPCs. Each type keeps the fields the mod reads and
// writes; the host program sets them up and changes them as the game would.
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public sealed class PhysicsRig : Component { }

    public sealed class RigManager : Component
    {
        public PhysicsRig? physicsRig;
    }

    public sealed class Hand : Component
    {
        /// <summary>What the hand holds, set by the host when it grabs something.</summary>
        public GameObject? attachedObject;
    }

    public sealed class BaseController : Component
    {
        public float gripForce, secondaryAxis;
        public bool secondaryButton;
        public float GetGripForce() => gripForce;
        public float GetSecondaryInteractionButtonAxis() => secondaryAxis;
        public bool GetSecondaryInteractionButton() => secondaryButton;
    }

    public sealed class MagazineState : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        Data.CartridgeData? cartridge;
        public int AmmoCount { get; private set; }
        public Data.CartridgeData? GetCartridgeData() => cartridge;

        public void Initialize(Data.CartridgeData cartridge, int count)
        {
            this.cartridge = cartridge;
            AmmoCount = count;
        }
    }

    public sealed class Gun : Behaviour
    {
        public bool isLoaded, isCharged, isSlideLockedOnEmpty, isTriggerPressed, isTriggerPulled, isFiring;
        public Data.CartridgeData? chamberedCartridge;
        public MagazineState? MagazineState;
    }

    public sealed class Projectile : Behaviour
    {
        public Vector3 _direction;
        public float currentSpeed;
        public bool isFinished;
        public int _lastFrameUdate;
        public TrailRenderer? trail;
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public sealed class CartridgeData
    {
        public string name = "";
    }
}

namespace Il2CppSLZ.Marrow.Utilities
{
    public static class MarrowGame
    {
        /// <summary>The game's own XR controllers; null until the game's XR starts.</summary>
        public static MarrowXR? xr;
    }

    public sealed class MarrowXR
    {
        public MarrowXRController? LeftController, RightController;
    }

    public sealed class MarrowXRController
    {
        public bool IsConnected, GripButton, IsTracking;
        public float Grip;
        public Quaternion Rotation = Quaternion.identity;
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public sealed class Poolee : Component
    {
        static uint lastId;
        public uint ID { get; } = ++lastId;
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public sealed class InteractableHost : Component
    {
        public GameObject GetHostGameObject() => gameObject;
    }

    public sealed class MarrowEntity : Component
    {
        public MarrowBody[] Bodies => GetComponentsInChildren<MarrowBody>(true);
        public bool IsDespawned => !gameObject.activeInHierarchy;
        public bool IsDestroyed => !this;

        /// <summary>Moves the entity, and the bodies under it with it.</summary>
        public void Teleport(Vector3 position, Quaternion rotation, bool resetVelocity)
        {
            transform.SetPositionAndRotation(position, rotation);
            if (resetVelocity)
                foreach (var body in Bodies)
                    if (body._rigidbody) body._rigidbody!.velocity = body._rigidbody.angularVelocity = Vector3.zero;
        }
    }

    /// <summary>Packing removes the body's Rigidbody; unpacking gives it a new one.</summary>
    public sealed class MarrowBody : Component
    {
        public Rigidbody? _rigidbody;
        public MarrowEntity? Entity => GetComponentInParent<MarrowEntity>();
        public bool IsPacked => !_rigidbody;

        public void Pack()
        {
            Destroy(_rigidbody);
            _rigidbody = null;
        }

        public void Unpack()
        {
            if (IsPacked) _rigidbody = gameObject.AddComponent<Rigidbody>();
        }
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public sealed class PuppetMaster : Behaviour
    {
        public enum State { Alive, Dead, Frozen }
        public State state;
        public Transform? targetRoot;
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public sealed class SubBehaviourHealth
    {
        public float cur_hp, cur_arm_lf, cur_arm_rt, cur_leg_lf, cur_leg_rt;
    }

    public sealed class BehaviourBaseNav : Behaviour
    {
        public SubBehaviourHealth? health;
        public UnityEngine.AI.NavMeshAgent? _navAgent;

        /// <summary>Brings the NPC back: its brain is no longer dead and its puppet lives again.</summary>
        public void Resurrect()
        {
            var brain = GetComponentInParent<AIBrain>();
            if (!brain) return;
            brain!.isDead = false;
            if (brain.puppetMaster) brain.puppetMaster!.state = PuppetMasta.PuppetMaster.State.Alive;
        }
    }

    public sealed class AIBrain : Behaviour
    {
        public BehaviourBaseNav? behaviour;
        public PuppetMasta.PuppetMaster? puppetMaster;
        public bool isDead;
    }
}
