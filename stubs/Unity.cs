/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.AI, Unity.Collections): the object model,
 * the clock, the maths types and a frame loop (Engine) that does the host's part. Plain, no
 * rendering: Awake runs at AddComponent, Start before the first Update, then Update and OnGUI each
 * frame on every enabled behaviour, all called by name through reflection like the engine does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        /// <summary>Every live game object, in creation order.</summary>
        internal static readonly List<GameObject> Live = new List<GameObject>();

        public static T FindObjectOfType<T>() where T : Object => Engine.FindAll<T>().FirstOrDefault();

        /// <summary>
        /// Unlike Unity, which clones the whole hierarchy and adds a (Clone) suffix to the name,
        /// this copies only the object's own components as shallow member-wise copies, keeps the
        /// name and ignores rotation.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var go = new GameObject(original.name) { layer = original.layer };
            foreach (var c in original.components.Where(c => !(c is Transform)))
                go.Attach(c.Copy());
            go.transform.position = position;
            go.transform.parent = parent;
            return go;
        }

        /// <summary>Calls OnDestroy on the object's behaviours and drops it from the scene.</summary>
        public static void Destroy(Object obj)
        {
            var go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go == null) return;
            foreach (var c in go.components.ToList()) Engine.Call(c, "OnDestroy");
            Live.Remove(go);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly bool live;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name) : this(name, true) { }
        /// <summary>A prefab is not live: it is neither found, updated nor woken until copied.</summary>
        internal GameObject(string name, bool live)
        {
            this.name = name; this.live = live;
            transform = new Transform();
            Attach(transform);
            if (live) Live.Add(this);
        }

        internal void Attach(Component c)
        {
            c.gameObject = this; c.name = name;
            components.Add(c);
            if (live && !(c is Transform)) Engine.Call(c, "Awake");
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            Attach(c);
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        /// <summary>
        /// includeInactive is ignored.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Live.Where(g => g == this || g.transform.IsChildOf(transform)).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal Component Copy() => (Component)MemberwiseClone();
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Transform parent;
        /// <summary>
        /// Unlike Unity's IsChildOf, this is false for the transform itself, which is why
        /// GetComponentsInChildren tests g == this separately.
        /// </summary>
        internal bool IsChildOf(Transform t) => parent != null && (parent == t || parent.IsChildOf(t));
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        /// <summary>
        /// Unlike Unity, no step runs inside this call and nothing is returned; the first step runs
        /// on the next Frame.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) => Engine.Routines.Add((this, routine, 0f));
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        public static float time, deltaTime = Engine.Step;
        /// <summary>
        /// This is game time, not wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => time;
    }

    public static class Random
    {
        static System.Random rng = new System.Random();
        /// <summary>Host's part: makes the draws repeatable.</summary>
        public static void InitState(int seed) => rng = new System.Random(seed);
        public static float value => (float)rng.NextDouble();
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static float Range(float min, float max) => min + (max - min) * value;
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp01(float f) => f < 0f ? 0f : f > 1f ? 1f : f;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 0 ? new Vector3(x / magnitude, y / magnitude, z / magnitude) : this;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    }

    public struct Quaternion { public static Quaternion identity => new Quaternion(); }

    public static class Screen { public static int width = 1920, height = 1080; }

    public enum CursorLockMode { None, Locked }
    public static class Cursor
    {
        public static CursorLockMode lockState = CursorLockMode.Locked;
        public static bool visible;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public class Texture : Object { }
    public class Texture2D : Texture
    {
        readonly Color[] pixels;
        readonly int width;
        public Texture2D(int width, int height) { this.width = width; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public void Apply() { }
    }

    public class AudioClip : Object { }

    /// <summary>A device: says which clip played.</summary>
    public class AudioSource : Behaviour
    {
        /// <summary>
        /// Prints the clip's name instead of playing it, and volumeScale is ignored.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) => Console.WriteLine("[sound] " + clip.name);
    }

    public class Camera : Behaviour { }

    public class Collider : Behaviour { }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        /// <summary>No level geometry here, so nothing ever blocks a line.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => false;

        /// <summary>
        /// Tests each game object's position rather than collider shapes, and ignores the trigger
        /// setting.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Object.Live.Where(g => (layerMask & (1 << g.layer)) != 0 && Vector3.Distance(g.transform.position, position) <= radius)
                .SelectMany(g => g.components).OfType<Collider>().Where(c => c.enabled).ToArray();
    }

    /// <summary>
    /// The host's part: runs frames. Each frame starts new behaviours, updates the enabled ones,
    /// resumes coroutines, runs one IMGUI pass and advances the clock by Step.
    /// </summary>
    public static class Engine
    {
        public const float Step = 0.05f;
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine, float resume)> Routines =
            new List<(MonoBehaviour, IEnumerator, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls a message method by name, whatever its access, as the engine does.</summary>
        public static void Call(object target, string name)
        {
            var key = (target.GetType(), name);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = key.Item1; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            try { m?.Invoke(target, null); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        static List<MonoBehaviour> Behaviours() => FindAll<MonoBehaviour>().ToList();

        public static void Frame()
        {
            foreach (var b in Behaviours().Where(b => b.enabled && !b.started)) { b.started = true; Call(b, "Start"); }
            foreach (var b in Behaviours().Where(b => b.enabled && Object.Live.Contains(b.gameObject))) Call(b, "Update");
            foreach (var r in Routines.ToList())
            {
                if (r.resume > Time.time) continue;
                Routines.Remove(r);
                if (!Object.Live.Contains(r.owner.gameObject) || !r.routine.MoveNext()) continue;
                float wait = r.routine.Current is WaitForSeconds w ? w.seconds : 0f;
                Routines.Add((r.owner, r.routine, Time.time + wait));
            }
            GUI.BeginPass();
            foreach (var b in Behaviours().Where(b => b.enabled)) Call(b, "OnGUI");
            GUI.EndPass();
            Time.time += Time.deltaTime;
        }

        public static void Run(float seconds)
        {
            for (int n = Mathf.CeilToInt(seconds / Time.deltaTime - 0.001f); n > 0; n--) Frame();
        }

        public static IEnumerable<T> FindAll<T>() => Object.Live.SelectMany(g => g.components).OfType<T>();
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour { public float speed; }
}

namespace UnityEngine.SceneManagement
{
    public class SceneManager { }
}

namespace Unity.Collections
{
    public enum Allocator { Temp }
}
