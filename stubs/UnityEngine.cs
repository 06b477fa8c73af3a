// Stand-in for UnityEngine (the engine): objects, components, coroutines, the frame loop the host
// drives, and the value types the plugin calls. Not the engine: no rendering, physics or scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        bool destroyed;
        public virtual string name { get; set; }

        public int GetInstanceID() { return id; }

        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        /// <summary>
        /// A GameObject goes with its components and children; a component alone otherwise.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            // Unlike Unity, which destroys at the end of the frame and calls OnDisable and
            // OnDestroy on scripts, this stub marks the object destroyed at once and never calls
            // either method.
            o.destroyed = true;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.components.ToArray()) Destroy(c);
                if (go.transform.parent) go.transform.parent.children.Remove(go.transform);
            }
            if (o is MonoBehaviour mb) FrameLoop.Remove(mb);
            if (o is Component comp) comp.OnDestroyed();
        }

        /// <summary>
        /// Unity's ToString puts the type in parentheses after the name; this stub returns the name
        /// alone.
        /// </summary>
        public override string ToString() { return name; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        readonly Transform tr;
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            tr = new Transform();
            Attach(tr);
        }

        public Transform transform { get { return tr; } }
        public bool activeInHierarchy { get { return active && (!tr.parent || tr.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// Unlike Unity, SetActive only sets the flag; OnEnable and OnDisable are never called.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        /// <summary>
        /// Runs the component's Awake at once, as the loader and the engine do.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            Attach(c);
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null) FrameLoop.Add(mb);
            c.OnAdded();
            // Unity calls Awake only when the object is active; this stub calls it even on an
            // inactive object and never calls OnEnable.
            FrameLoop.Invoke(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components) if (c && c is T) return c as T;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            List<Component> found = new List<Component>();
            Collect(gameObject, type, includeInactive, found);
            return found.ToArray();
        }

        static void Collect(GameObject go, Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components) if (c && type.IsInstanceOfType(c)) found.Add(c);
            foreach (Transform child in go.transform.children) Collect(child.gameObject, type, includeInactive, found);
        }

        /// <summary>Stand-in hook: a built-in component sets itself up here (before Awake).</summary>
        internal virtual void OnAdded() { }
        /// <summary>Stand-in hook: runs when the component is destroyed.</summary>
        internal protected virtual void OnDestroyed() { }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion rotation = Quaternion.identity;

        /// <summary>World position: the parent's plus the local offset (no rotation or scale).</summary>
        public Vector3 position
        {
            get { return parent ? parent.position + localPosition : localPosition; }
            set { localPosition = parent ? value - parent.position : value; }
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            if (parent) parent.children.Remove(this);
            parent = p;
            if (p) p.children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>Runs to the first yield now; the frame loop goes on from there.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine { owner = this, routine = routine };
            if (FrameLoop.Step(c)) FrameLoop.coroutines.Add(c);
            return c;
        }
    }

    /// <summary>
    /// Stand-in for the engine's player loop, driven by the host one frame at a time: time, keys,
    /// network messages, Start, coroutines, Update, LateUpdate, then Canvas.willRenderCanvases.
    /// </summary>
    public static class FrameLoop
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        internal static void Add(MonoBehaviour b) { behaviours.Add(b); }
        internal static void Remove(MonoBehaviour b) { behaviours.Remove(b); }

        /// <summary>The key goes down in the next frame.</summary>
        public static void PressKey(KeyCode key) { pressed.Add(key); }

        internal static void Invoke(object target, string method)
        {
            string k = target.GetType().FullName + "." + method;
            MethodInfo m;
            if (!methods.TryGetValue(k, out m))
                methods[k] = m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m != null) m.Invoke(target, null);
        }

        /// <summary>Moves a coroutine on; false once it has ended.</summary>
        internal static bool Step(Coroutine c)
        {
            if (!c.owner || !c.routine.MoveNext()) return false;
            // Any yielded value other than WaitForSeconds, a Coroutine included, resumes on the
            // next frame here, whereas Unity waits for a yielded Coroutine to finish.
            WaitForSeconds w = c.routine.Current as WaitForSeconds;
            c.resumeAt = w != null ? Time.time + w.seconds : Time.time;
            return true;
        }

        public static void Frame(float dt)
        {
            Time.Advance(dt);
            down.Clear();
            down.UnionWith(pressed);
            pressed.Clear();
            Networking.NetworkTransport.Dispatch();
            RunStarts();
            // Coroutines resume here before Update, unlike Unity, which resumes yield-null
            // coroutines after Update and before LateUpdate.
            foreach (Coroutine c in coroutines.ToArray())
                if (Time.time >= c.resumeAt && !Step(c)) coroutines.Remove(c);
            foreach (MonoBehaviour b in Live()) if (b) Invoke(b, "Update");
            foreach (MonoBehaviour b in Live()) if (b) Invoke(b, "LateUpdate");
            Canvas.Render();
        }

        /// <summary>Start runs once for each live behaviour, before its first Update.</summary>
        public static void RunStarts()
        {
            foreach (MonoBehaviour b in Live()) if (!b.started) { b.started = true; Invoke(b, "Start"); }
        }

        /// <summary>The live behaviours of a type, for the host to look at.</summary>
        public static List<T> Find<T>() where T : MonoBehaviour { return Live().OfType<T>().ToList(); }

        static List<MonoBehaviour> Live()
        {
            return behaviours.FindAll(b => b && b.enabled && b.gameObject.activeInHierarchy);
        }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) { return FrameLoop.down.Contains(key); }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        internal static void Advance(float dt)
        {
            deltaTime = unscaledDeltaTime = dt;
            time += dt;
            unscaledTime += dt;
        }
    }

    public static class Application
    {
        public static event Action quitting;
        /// <summary>
        /// Unlike Unity, Quit does not end the program; it only raises quitting.
        /// </summary>
        public static void Quit() { if (quitting != null) quitting(); }
    }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        internal static void Render() { if (willRenderCanvases != null) willRenderCanvases(); }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>The host has no camera, so this stays null.</summary>
        public static Camera main { get { return null; } }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; }
    }

    public enum KeyCode
    {
        None = 0, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Texture
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        /// <summary>Takes the size from a PNG's header; false for data that is no PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Unity's LoadImage also accepts JPG and decodes the pixels; here JPG data is refused
            // and no pixels are kept.
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < sig.Length; i++) if (data[i] != sig[i]) return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// Unlike Unity, the texture, rect and pivot are ignored and an empty sprite comes back.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite(); }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Unity returns null for a shader name it does not know; this stub always returns a new
        /// shader with that name.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        public Shader shader;
        public int renderQueue;
        public void SetInt(string name, int value) { ints[name] = value; }
    }

    public class Renderer : Component
    {
        public int sortingOrder;
    }

    public sealed class MeshRenderer : Renderer { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
        public static Vector3 up { get { return new Vector3(0, 1, 0); } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this * (1f / m) : zero; } }

        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return a * d; }
        public override string ToString() { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z); }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity { get { return new Quaternion { w = 1f }; } }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white { get { return new Color(1, 1, 1, 1); } }
        public static Color black { get { return new Color(0, 0, 0, 1); } }
        public override string ToString() { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "RGBA({0:0.000}, {1:0.000}, {2:0.000}, {3:0.000})", r, g, b, a); }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
    }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
        public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static int Min(int a, int b) { return a < b ? a : b; }
        /// <summary>Halves go to the even number, as in the engine.</summary>
        public static int RoundToInt(float f) { return (int)Math.Round(f, MidpointRounding.ToEven); }
        public static float Round(float f) { return (float)Math.Round(f, MidpointRounding.ToEven); }
        public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);
        }
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        public static float value { get { return (float)rng.NextDouble(); } }
        /// <summary>
        /// Unity's float Range can return max; NextDouble stays below 1, so here max is never
        /// returned.
        /// </summary>
        public static float Range(float min, float max) { return min + (float)rng.NextDouble() * (max - min); }
        /// <summary>max is exclusive.</summary>
        public static int Range(int min, int max) { return max <= min ? min : rng.Next(min, max); }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Always = 8 }
}
