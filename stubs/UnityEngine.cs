// Stand-in for the Unity engine (UnityEngine.dll): only the members BiomeLock and the other stand-ins call.
// Objects live in plain lists; nothing is drawn or heard. EngineLoop.Step is the frame loop the host calls:
// it advances Time, runs Update on every live MonoBehaviour and steps their coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        public virtual string name { get; set; } = "";

        public static bool operator ==(Object? a, Object? b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public static implicit operator bool(Object? o) => o != null;
        public override bool Equals(object? other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => base.GetHashCode();

        // Only GameObjects are instantiated here.
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)(Object)Clone((original as GameObject)!, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var clone = Clone((original as GameObject)!, null);
            clone.transform.position = position;
            return (T)(Object)clone;
        }

        static GameObject Clone(GameObject go, Transform? parent)
        {
            var clone = CloneTree(go);
            clone.name = go.name + "(Clone)";
            if (parent != null) clone.transform.SetParent(parent, false);
            // Awake runs on every cloned MonoBehaviour, inactive ones included, while Unity delays
            // Awake until the object becomes active.
            foreach (var mb in clone.GetComponentsInChildren<MonoBehaviour>(true)) mb.Wake();
            return clone;
        }

        static GameObject CloneTree(GameObject go)
        {
            var clone = new GameObject(go.name) { m_active = go.m_active };
            clone.transform.localPosition = go.transform.localPosition;
            foreach (var c in go.m_components.Skip(1))
            {
                // Components are shallow copies, so fields that point at objects inside the
                // original hierarchy keep pointing there. Unity remaps such references to the
                // clone's own objects.
                var copy = (Component)c.MemberwiseClone();
                copy.m_gameObject = clone;
                clone.m_components.Add(copy);
            }
            foreach (var child in go.transform.m_children)
                CloneTree(child.gameObject).transform.SetParent(clone.transform, false);
            return clone;
        }

        /// <summary>
        /// Unity destroys objects at the end of the current frame. This stub kills them and runs
        /// OnDestroy at once, so == null is true right after the call.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is Component c && obj is not Transform) { c.gameObject.m_components.Remove(c); c.Kill(); return; }
            // Passing a Transform destroys its whole GameObject here, whereas Unity refuses to
            // destroy a Transform and logs an error.
            var go = obj as GameObject ?? (obj as Transform)?.gameObject;
            if (go == null) { obj.m_destroyed = true; return; }
            go.transform.SetParent(null, false);
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                foreach (var comp in t.gameObject.m_components) comp.Kill();
                t.gameObject.m_destroyed = true;
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            m_components.Add(new Transform { m_gameObject = this });
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        /// <summary>
        /// Only the flag changes here; no OnEnable, OnDisable or delayed Awake runs, as they would
        /// in Unity.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true)!;
            c.m_gameObject = this;
            m_components.Add(c);
            (c as MonoBehaviour)?.Wake();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T))!;
        public Component? GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent(typeof(T)) is Component c) return (T)(object)c;
            return default!;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !go.m_active) return;
            found.AddRange(go.m_components.OfType<T>());
            foreach (var child in go.transform.m_children) Collect(child.gameObject, found, includeInactive);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject = null!;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual void Kill() => m_destroyed = true;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        Transform? m_parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform? parent { get => m_parent; set => SetParent(value, true); }
        public Vector3 position
        {
            // Only local offsets are summed; parent rotation and scale are ignored, unlike Unity.
            get => m_parent == null ? localPosition : m_parent.position + localPosition;
            set => localPosition = m_parent == null ? value : value - m_parent.position;
        }

        public void SetParent(Transform? newParent, bool worldPositionStays)
        {
            var world = position;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            m_parent?.m_children.Add(this);
            if (worldPositionStays) position = world;
        }

        public Transform? Find(string path)
        {
            Transform? t = this;
            foreach (var part in path.Split('/'))
                if ((t = t?.m_children.FirstOrDefault(c => c.gameObject.name == part)) == null) return null;
            return t;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        List<IEnumerator> m_coroutines = new List<IEnumerator>();

        internal static IEnumerable<MonoBehaviour> All() => s_live.ToArray().Where(b => b);

        internal void Wake()
        {
            m_coroutines = new List<IEnumerator>();
            s_live.Add(this);
            Send("Awake");
        }

        internal override void Kill()
        {
            if (m_destroyed) return;
            s_live.Remove(this);
            Send("OnDestroy");
            base.Kill();
        }

        void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine's first step waits for the next Tick, while Unity runs it up to its
            // first yield inside StartCoroutine.
            m_coroutines.Add(routine);
            return new Coroutine();
        }

        internal void Tick()
        {
            // Only this object's own active flag is checked, not its parents'. Disabling the
            // behaviour also pauses its coroutines, whereas Unity keeps a disabled behaviour's
            // coroutines running.
            if (!enabled || !gameObject.m_active) return;
            Send("Update");
            // Start is never sent. Whatever a routine yields, it advances exactly one step per
            // frame, with none of Unity's waiting on yield instructions.
            foreach (var routine in m_coroutines.ToArray())
                if (!m_destroyed && !routine.MoveNext()) m_coroutines.Remove(routine);
        }
    }

    public sealed class Coroutine { }

    // The frame loop: the host calls Step once per frame.
    public static class EngineLoop
    {
        static readonly Queue<Action> s_pending = new Queue<Action>();

        public static void Post(Action action) { lock (s_pending) s_pending.Enqueue(action); }

        public static void Step(float dt = 0.02f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            // realtimeSinceStartup follows the simulated steps here, not the wall clock as in
            // Unity.
            Time.realtimeSinceStartup += dt;
            while (true)
            {
                Action next;
                lock (s_pending) { if (s_pending.Count == 0) break; next = s_pending.Dequeue(); }
                next();
            }
            foreach (var behaviour in MonoBehaviour.All()) behaviour.Tick();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float realtimeSinceStartup { get; internal set; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class Sprite : Object { }
    public sealed class Camera : Behaviour { }

    public sealed class AssetBundle : Object
    {
        readonly HashSet<string> m_names = new HashSet<string>();

        // The placeholder bundle names one asset a line; each loads as a blank object of the asked type.
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var bundle = new AssetBundle();
            foreach (var line in System.Text.Encoding.UTF8.GetString(binary).Split('\n'))
                if (line.Trim().Length > 0) bundle.m_names.Add(line.Trim());
            return bundle;
        }

        public T? LoadAsset<T>(string name) where T : Object
        {
            if (!m_names.Contains(name)) return null;
            var asset = typeof(T) == typeof(GameObject) ? new GameObject(name) : (Object)Activator.CreateInstance(typeof(T), true)!;
            asset.name = name;
            return (T)asset;
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public override string ToString() => $"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})";
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    public static class Random
    {
        static readonly System.Random s_random = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => s_random.Next(minInclusive, maxExclusive);
    }

    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public static class RenderSettings
    {
        public static bool fog;
        public static FogMode fogMode = FogMode.Exponential;
        public static Color fogColor;
        public static float fogDensity;
    }

    public static class Shader
    {
        static readonly List<string> s_ids = new List<string>();
        public static readonly Dictionary<int, Color> s_globalColors = new Dictionary<int, Color>();

        public static int PropertyToID(string name)
        {
            if (!s_ids.Contains(name)) s_ids.Add(name);
            return s_ids.IndexOf(name);
        }
        public static void SetGlobalColor(int nameID, Color value) => s_globalColors[nameID] = value;
    }

    public sealed class Material : Object
    {
        public readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
        public bool HasProperty(int nameID) => m_floats.ContainsKey(nameID);
        public float GetFloat(int nameID) => m_floats[nameID];
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
        public bool isEmpty => m_floats.Count == 0;
        public void SetFloat(int nameID, float value) => m_floats[nameID] = value;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        readonly Dictionary<int, MaterialPropertyBlock> m_blocks = new Dictionary<int, MaterialPropertyBlock>();

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.m_floats.Clear();
            if (m_blocks.TryGetValue(materialIndex, out var block))
                foreach (var kv in block.m_floats) properties.m_floats[kv.Key] = kv.Value;
        }

        /// <summary>
        /// The block is stored by reference, so later SetFloat calls on it change this renderer
        /// too. Unity copies the values when the block is set.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock? properties, int materialIndex)
        {
            if (properties == null) m_blocks.Remove(materialIndex);
            else m_blocks[materialIndex] = properties;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public float volume = 1f, spatialBlend;
        public bool loop, playOnAwake = true;
        /// <summary>
        /// Neither playOnAwake here nor the ParticleSystem's starts playback: isPlaying stays false
        /// until Play is called, unlike Unity, which plays such components when they become active.
        /// </summary>
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public struct ParticleSystemMinMaxCurve
    {
        public float constant;
        public static implicit operator ParticleSystemMinMaxCurve(float constant) => new ParticleSystemMinMaxCurve { constant = constant };
    }

    public sealed class ParticleSystem : Component
    {
        float m_rateOverTime = 10f;
        bool m_playOnAwake = true;

        public bool isPlaying { get; private set; }
        public EmissionModule emission => new EmissionModule(this);
        public MainModule main => new MainModule(this);
        public void Play(bool withChildren = true) => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;

        public struct EmissionModule
        {
            readonly ParticleSystem m_system;
            internal EmissionModule(ParticleSystem system) => m_system = system;
            public ParticleSystemMinMaxCurve rateOverTime { get => m_system.m_rateOverTime; set => m_system.m_rateOverTime = value.constant; }
        }

        public struct MainModule
        {
            readonly ParticleSystem m_system;
            internal MainModule(ParticleSystem system) => m_system = system;
            public bool playOnAwake { get => m_system.m_playOnAwake; set => m_system.m_playOnAwake = value; }
        }
    }
}
