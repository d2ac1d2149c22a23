// Stand-in for the Unity engine (UnityEngine with its XR, InputSystem, AI, Rendering and
// SceneManagement parts). It keeps plain state: objects and their hierarchy, transforms with real
// math, components' fields, a clock and input that the host program sets each frame. Nothing is
// rendered, simulated or played; the host moves what physics would move.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        bool destroyed;

        public virtual string name { get; set; } = "";
        public int GetInstanceID() => id;

        /// <summary>Destroys at once: the object then compares equal to null.</summary>
        public static void Destroy(Object? target) { if (target) target!.OnDestroy(); }
        /// <summary>
        /// Unity delays the actual destruction until after the current Update loop, so code later
        /// in the same frame still reaches the object; here it is gone as soon as this runs.
        /// </summary>
        internal virtual void OnDestroy() => destroyed = true;

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Component.live.Where(c => c is T && (includeInactive || c.gameObject.activeInHierarchy)).Cast<T>().ToArray();

        public static implicit operator bool(Object? value) => value is not null && !value.destroyed;
        public static bool operator ==(Object? a, Object? b) => (!a && !b) || ReferenceEquals(a, b);
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => id;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool active = true;

        public GameObject(string name = "")
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)components[0];
        /// <summary>
        /// Every object reports the same valid scene here; in Unity an object that belongs to a
        /// prefab asset rather than a loaded scene gives an invalid one.
        /// </summary>
        public SceneManagement.Scene scene { get; } = new(1);
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent!.gameObject.activeInHierarchy);
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            component.Attach(this);
            return component;
        }

        public T? GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Climbs through inactive objects too, whereas Unity's GetComponentInParent without
        /// includeInactive skips components on inactive GameObjects.
        /// </summary>
        public T? GetComponentInParent<T>() where T : Component
        {
            for (var node = transform; node; node = node.parent!)
                if (node.gameObject.GetComponent<T>() is { } found) return found;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform node, bool includeInactive, List<T> found) where T : Component
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.components.OfType<T>());
            foreach (var child in node.children.ToArray()) Collect(child, includeInactive, found);
        }

        internal override void OnDestroy()
        {
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null, false);
            foreach (var component in components.ToArray()) component.OnDestroy();
            base.OnDestroy();
        }
    }

    public class Component : Object
    {
        internal static readonly List<Component> live = new();
        GameObject? owner;

        public GameObject gameObject => owner!;
        public Transform transform => owner!.transform;
        public override string name { get => owner!.name; set => owner!.name = value; }

        internal void Attach(GameObject target)
        {
            owner = target;
            target.components.Add(this);
            live.Add(this);
            Added();
        }

        /// <summary>Adds the components that this one requires, as Unity does.</summary>
        internal virtual void Added() { }

        internal override void OnDestroy()
        {
            owner!.components.Remove(this);
            live.Remove(this);
            base.OnDestroy();
        }

        public T? GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T? GetComponentInParent<T>() where T : Component => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class Transform : Component
    {
        Transform? parentNode;
        internal readonly List<Transform> children = new();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform? parent => parentNode;

        public Vector3 position
        {
            get => parentNode ? parentNode!.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentNode ? parentNode!.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentNode ? parentNode!.rotation * localRotation : localRotation;
            set => localRotation = parentNode ? Quaternion.Inverse(parentNode!.rotation) * value : value;
        }

        public Vector3 lossyScale => parentNode ? Vector3.Scale(parentNode!.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentNode ? parentNode!.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(localRotation) * ((parentNode ? parentNode!.InverseTransformPoint(point) : point) - localPosition);
            return new(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform? parent, bool worldPositionStays = true)
        {
            Vector3 world = position, scale = lossyScale;
            var turn = rotation;
            parentNode?.children.Remove(this);
            parentNode = parent;
            parent?.children.Add(this);
            if (!worldPositionStays) return;
            position = world;
            rotation = turn;
            var over = parent ? parent!.lossyScale : Vector3.one;
            localScale = new(scale.x / over.x, scale.y / over.y, scale.z / over.z);
        }

        public bool IsChildOf(Transform parent)
        {
            for (var node = this; node; node = node.parentNode!)
                if (node == parent) return true;
            return false;
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        /// <summary>Equal within 1e-5, as Unity compares vectors.</summary>
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object? other) => other is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => a + (b - a) * t;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        internal N.Vector3 Numerics => new(x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new(0, 0, 0, 1);
        N.Quaternion Numerics => new(x, y, z, w);
        static Quaternion From(N.Quaternion q) => new(q.X, q.Y, q.Z, q.W);

        public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.Numerics * b.Numerics);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = N.Vector3.Transform(v.Numerics, q.Numerics);
            return new(r.X, r.Y, r.Z);
        }

        public static Quaternion Inverse(Quaternion q) => From(N.Quaternion.Inverse(q.Numerics));
        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t) => From(N.Quaternion.Slerp(a.Numerics, b.Numerics, t));
        /// <summary>Degrees, applied about z, then x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            From(N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));

        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            var z = forward.normalized;
            var x = Vector3.Cross(up, z).normalized;
            var y = Vector3.Cross(z, x);
            return From(N.Quaternion.CreateFromRotationMatrix(new N.Matrix4x4(
                x.x, x.y, x.z, 0, y.x, y.y, y.z, 0, z.x, z.y, z.z, 0, 0, 0, 0, 1)));
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color green => new(0, 1, 0);
        public static Color cyan => new(0, 1, 1);
        public static Color yellow => new(1, 0.92f, 0.016f);
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0, 1);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            MathF.Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;
    }

    /// <summary>The frame clock; the host program starts each frame with Advance.</summary>
    public static class Time
    {
        public static float unscaledDeltaTime { get; private set; }
        public static double realtimeSinceStartupAsDouble { get; private set; }
        /// <summary>
        /// Unity fixes unscaledTime at the start of the frame while realtimeSinceStartup keeps
        /// running during it; here both read one clock that moves only in Advance.
        /// </summary>
        public static float unscaledTime => (float)realtimeSinceStartupAsDouble;
        public static int frameCount { get; private set; }

        public static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            realtimeSinceStartupAsDouble += dt;
            frameCount++;
        }
    }

    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    /// <summary>A body's pose is its transform's pose; the host moves it by its velocity.</summary>
    public sealed class Rigidbody : Component
    {
        bool sleeping;
        public Vector3 velocity, angularVelocity;
        public bool isKinematic, useGravity = true, detectCollisions = true;
        public RigidbodyInterpolation interpolation;

        /// <summary>
        /// Writes the transform at once, whereas setting Rigidbody.position in Unity moves the
        /// transform only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public bool IsSleeping() => sleeping;
        public void Sleep() => sleeping = true;
        public void WakeUp() => sleeping = false;
    }

    public static class Physics
    {
        /// <summary>Bodies read their transforms directly here, so there is nothing to push.</summary>
        public static void SyncTransforms() { }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash;
        public float normalizedTime;
    }

    public sealed class Animator : Behaviour
    {
        readonly AnimatorStateInfo[] layers = new AnimatorStateInfo[1];
        /// <summary>
        /// Only stored: nothing here scales normalizedTime by it, which Unity's Animator does as it
        /// plays.
        /// </summary>
        public float speed = 1;
        /// <summary>
        /// Always one layer here; in Unity the count comes from the layers of the animator
        /// controller.
        /// </summary>
        public int layerCount => layers.Length;
        public bool isInitialized => gameObject.activeInHierarchy;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => layers[layer];
        public void Play(int stateNameHash, int layer, float normalizedTime) =>
            layers[layer] = new() { fullPathHash = stateNameHash, normalizedTime = normalizedTime };
    }

    public sealed class AudioClip : Object
    {
        float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(Il2CppStructArray<float> values, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples * channels + values.Length > data.Length) return false;
            for (var i = 0; i < values.Length; i++) data[offsetSamples * channels + i] = values[i];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        bool paused;
        public AudioClip? clip;
        public int timeSamples, priority = 128;
        public float pitch = 1, volume = 1, spatialBlend;
        public bool playOnAwake = true, loop, ignoreListenerPause, bypassListenerEffects, bypassReverbZones;
        public bool isPlaying { get; private set; }
        /// <summary>The clip of the last PlayOneShot, which the host can check.</summary>
        public AudioClip? lastOneShot { get; private set; }

        public void Play() { isPlaying = true; paused = false; }
        public void Pause() { if (isPlaying) { isPlaying = false; paused = true; } }
        public void UnPause() { if (paused) { isPlaying = true; paused = false; } }
        /// <summary>
        /// Leaves timeSamples where it was, whereas Unity's Stop rewinds the source to the start of
        /// its clip.
        /// </summary>
        public void Stop() => isPlaying = paused = false;
        public void PlayOneShot(AudioClip? clip, float volumeScale) { lastOneShot = clip; isPlaying = true; }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class ParticleSystem : Component
    {
        public float time;
        public uint randomSeed;
        public bool useAutoRandomSeed = true;
        public int particleCount { get; set; }
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }

        internal override void Added() => gameObject.AddComponent<ParticleSystemRenderer>();
        public void Play(bool withChildren = true) { isPlaying = true; isPaused = false; }
        public void Pause(bool withChildren = true) { isPlaying = false; isPaused = true; }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            isPlaying = isPaused = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }

        /// <summary>Moves the effect's time on (or to t, when restarting) and leaves it paused there.</summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            // The particle count stays as set here; Unity's Simulate advances the particles
            // themselves, so their number can change, and with restart it clears them first.
            time = restart ? t : time + t;
            Pause();
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public Material[] sharedMaterials = Array.Empty<Material>();
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public Material? sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = value is null ? Array.Empty<Material>() : new[] { value };
        }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { }
    public sealed class AnimationCurve { }
    public sealed class Gradient { }

    public sealed class TrailRenderer : Renderer
    {
        /// <summary>
        /// Points stay until Clear; Unity drops each trail point once it is older than time.
        /// </summary>
        readonly List<Vector3> points = new();
        public bool emitting = true, autodestruct;
        public float time = 5, widthMultiplier = 1;
        public AnimationCurve widthCurve = new();
        public Gradient colorGradient = new();
        public int positionCount => points.Count;
        public Vector3 GetPosition(int index) => points[index];
        public void AddPosition(Vector3 position) => points.Add(position);
        public void Clear() => points.Clear();
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = Array.Empty<Vector3>();
        public bool useWorldSpace = true;
        public float widthMultiplier = 1, startWidth = 1, endWidth = 1;
        public int numCapVertices, numCornerVertices;
        public Color startColor = Color.white, endColor = Color.white;
        public AnimationCurve widthCurve = new();
        public Gradient colorGradient = new();
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public Vector3 GetPosition(int index) => points[index];
        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> builtIn = new[] { "Sprites/Default" }.ToDictionary(n => n, n => new Shader { name = n });
        /// <summary>
        /// Only "Sprites/Default" is known here, so any other name gives null; Unity finds any
        /// shader that is included in the build.
        /// </summary>
        public static Shader? Find(string name) => builtIn.GetValueOrDefault(name);
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, float> values;
        readonly Dictionary<string, string> tags;
        readonly HashSet<string> keywords;
        public Shader shader;
        public Color color = Color.white;
        public int renderQueue = 2000;

        public Material(Shader shader) { this.shader = shader; values = new(); tags = new(); keywords = new(); }

        public Material(Material source)
        {
            shader = source.shader; color = source.color; renderQueue = source.renderQueue;
            values = new(source.values); tags = new(source.tags); keywords = new(source.keywords);
        }

        /// <summary>
        /// True here only after a value was set under that name; Unity answers from the properties
        /// the material's shader declares, whether set or not.
        /// </summary>
        public bool HasProperty(string name) => values.ContainsKey(name);
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetInt(string name, int value) => values[name] = value;
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class Font : Object
    {
        public Material? material;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> builtIn = new() { ["Arial.ttf"] = new Font { name = "Arial", material = new(Shader.Find("Sprites/Default")!) } };
        public static T? GetBuiltinResource<T>(string path) where T : Object => builtIn.GetValueOrDefault(path) as T;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }

    public sealed class TextMesh : Component
    {
        public string text = "";
        public Font? font;
        public Color color = Color.white;
        public int fontSize;
        public float characterSize = 1;
        public TextAnchor anchor;
        public TextAlignment alignment;
        public bool richText = true;
        internal override void Added() => gameObject.AddComponent<MeshRenderer>();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene(int handle)
    {
        public bool IsValid() => handle != 0;
    }
}

namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : Behaviour
    {
        public Vector3 destination;
        /// <summary>
        /// Counts any enabled agent on an active object as placed; Unity also requires the agent to
        /// stand on a NavMesh.
        /// </summary>
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;

        public bool Warp(Vector3 position)
        {
            // The target position is not checked here; Unity's Warp also fails when no NavMesh
            // lies near the given position.
            if (!isOnNavMesh) return false;
            transform.position = position;
            ResetPath();
            return true;
        }

        public void ResetPath() => destination = transform.position;
    }
}

namespace UnityEngine.XR
{
    public enum XRNode { LeftEye, RightEye, CenterEye, Head, LeftHand, RightHand }

    public readonly struct InputFeatureUsage<T>(string name)
    {
        public string name { get; } = name;
    }

    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<float> grip = new("Grip");
        public static readonly InputFeatureUsage<bool> gripButton = new("GripButton");
        public static readonly InputFeatureUsage<bool> isTracked = new("IsTracked");
        public static readonly InputFeatureUsage<Quaternion> deviceRotation = new("DeviceRotation");
    }

    /// <summary>A device is valid once the host has given it a feature value.</summary>
    public readonly struct InputDevice
    {
        readonly Dictionary<string, object> features;
        internal InputDevice(Dictionary<string, object> features) => this.features = features;

        public bool isValid => features.Count > 0;

        public bool TryGetFeatureValue<T>(InputFeatureUsage<T> usage, out T value)
        {
            var found = features.TryGetValue(usage.name, out var stored) && stored is T;
            value = found ? (T)stored! : default!;
            return found;
        }

        public void SetFeatureValue<T>(InputFeatureUsage<T> usage, T value) => features[usage.name] = value!;
    }

    public static class InputDevices
    {
        static readonly Dictionary<XRNode, Dictionary<string, object>> devices = new();

        public static InputDevice GetDeviceAtXRNode(XRNode node) =>
            new(devices.TryGetValue(node, out var features) ? features : devices[node] = new());
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class KeyControl
    {
        bool pressed;
        int pressedFrame = -1;

        /// <summary>The host presses and releases the key between frames; a press counts in the next frame.</summary>
        public bool isPressed
        {
            get => pressed;
            set
            {
                if (value && !pressed) pressedFrame = Time.frameCount + 1;
                pressed = value;
            }
        }

        public bool wasPressedThisFrame => pressed && pressedFrame == Time.frameCount;
    }

    public sealed class Keyboard
    {
        /// <summary>
        /// A keyboard is always present here; Unity's Keyboard.current is null while no keyboard is
        /// connected.
        /// </summary>
        public static Keyboard? current { get; set; } = new();
        public readonly KeyControl f6Key = new(), f8Key = new(), f9Key = new();
    }
}
