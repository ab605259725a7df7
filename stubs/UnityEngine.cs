/*
 * Stand-in for the Unity engine, which can't be had here. It holds only the members that AnyAngle
 * calls, doing their work with plain math in Unity's conventions; nothing is rendered, and what
 * would be drawn is kept as data. The Host class is stand-in only: it lets a host program press
 * keys, turn the wheel, run frames and list the live objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        // Too short a vector gives zero, as in Unity.
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public void Normalize() => this = normalized;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        // Approximate, as Unity documents: equal when the difference is shorter than 1e-5.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944e-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float n = Dot(planeNormal, planeNormal);
            return n < float.Epsilon ? vector : vector - planeNormal * (Dot(vector, planeNormal) / n);
        }

        public override string ToString() => "(" + Text(x) + ", " + Text(y) + ", " + Text(z) + ")";

        // Up to four decimals; adding 0 turns a rounded -0 into 0.
        static string Text(float v) => (MathF.Round(v, 4) + 0f).ToString("0.####", CultureInfo.InvariantCulture);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public float magnitude => MathF.Sqrt(x * x + y * y);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        // Degrees about each axis, applied z first, then x, then y, as Unity does.
        public static Quaternion Euler(Vector3 euler) =>
            About(Vector3.up, euler.y) * About(Vector3.right, euler.x) * About(Vector3.forward, euler.z);

        public static Quaternion Euler(float x, float y, float z) => Euler(new Vector3(x, y, z));

        static Quaternion About(Vector3 axis, float degrees)
        {
            float half = degrees * MathF.PI / 360f, s = MathF.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(half));
        }

        // Turns +z onto forward, keeping the turned up as close to world up as it goes.
        public static Quaternion LookRotation(Vector3 forward)
        {
            Vector3 f = forward.normalized, r = Vector3.Cross(Vector3.up, f);
            if (r.sqrMagnitude < 1e-10f) r = Vector3.right;
            r.Normalize();
            Vector3 u = Vector3.Cross(f, r);
            // The rotation matrix has r, u and f as its columns.
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4f);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(s / 4f, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, s / 4f, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float t = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, t / 4f, (r.y - u.x) / t);
        }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        // Halves go to the even number, as in Unity.
        public static float Round(float f) => MathF.Round(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        // 1 for zero, as in Unity.
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Abs(float f) => MathF.Abs(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
    }

    public class Object
    {
        public string name;

        // Not null; nothing is destroyed here.
        public static implicit operator bool(Object o) => o is not null;

        // No scene is ever loaded here, so there is nothing to keep an object across.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public Transform transform { get; }
        public int layer;
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            Live.Add(this);
        }

        public void SetActive(bool value) => activeSelf = value;

        // Runs the new component's Awake at once, as the engine does.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = Attach(new T());
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // This object's components first, then its children's, depth first.
        public T[] GetComponentsInChildren<T>() =>
            components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public bool CompareTag(string tag) => gameObject.tag == tag;

        // This object first, then each parent in turn.
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        // Position and rotation relative to the parent; scale does not carry to children here.
        public Vector3 localPosition;
        Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Transform parent { get; private set; }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        // Calls the engine message (Awake, Update, ...) that the class declares, if any.
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out MethodInfo method))
                Messages[key] = method = GetType().GetMethod(message,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            method?.Invoke(this, null);
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
    }

    public class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];

        public bool useWorldSpace, loop;
        public int numCapVertices;
        public Color startColor, endColor;
        public float startWidth, endWidth;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Mesh
    {
        public Vector3[] vertices;
        public int[] triangles;

        // Nothing reads bounds here, so none are kept.
        public void RecalculateBounds() { }
    }

    public class Shader
    {
        public readonly string name;

        Shader(string name) { this.name = name; }

        // There are no shader files here, so every name is found.
        public static Shader Find(string name) => new Shader(name);
    }

    public class Material
    {
        public readonly Shader shader;
        public int renderQueue;
        public Color color = Color.white;
        readonly Dictionary<string, int> ints = new Dictionary<string, int>();

        public Material(Shader shader) { this.shader = shader; }

        public void SetInt(string name, int value) => ints[name] = value;
    }

    public class Texture2D
    {
        readonly Color[] pixels;
        readonly int width;

        public Texture2D(int width, int height)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        // Nothing is uploaded, as nothing is rendered.
        public void Apply() { }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;

        // The enabled camera on an active object tagged MainCamera.
        public static Camera main => Host.Components<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        // Pixels from the bottom left; z is the depth in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float focal = pixelHeight / 2f / MathF.Tan(fieldOfView * MathF.PI / 360f);
            return new Vector3(pixelWidth / 2f + p.x * focal / p.z, pixelHeight / 2f + p.y * focal / p.z, p.z);
        }
    }

    public enum FontStyle { Normal, Bold }

    public enum TextAnchor { UpperLeft, MiddleCenter }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool richText, wordWrap;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            richText = other.richText;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    // Records what one OnGUI pass draws; a drawn texture has no text.
    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color = Color.white;

        public static void Label(Rect position, string text, GUIStyle style) => Host.Drawn.Add((position, text));
        public static void DrawTexture(Rect position, Texture2D image) => Host.Drawn.Add((position, null));
    }

    public enum EventType { Layout, Repaint }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    // An axis-aligned box of the given size, centred on its transform, on its object's layer.
    public class Collider : Component
    {
        public Vector3 size = new Vector3(1f, 1f, 1f);

        // How far along the ray (from origin, along a unit direction) it enters the box.
        internal bool Hit(Vector3 origin, Vector3 direction, out float distance)
        {
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
            Vector3 c = transform.position;
            float[] centre = { c.x, c.y, c.z }, half = { size.x / 2f, size.y / 2f, size.z / 2f };
            float near = 0f, far = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float lo = centre[i] - half[i], hi = centre[i] + half[i];
                if (MathF.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < lo || o[i] > hi) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (lo - o[i]) / d[i], t2 = (hi - o[i]) / d[i];
                near = MathF.Max(near, MathF.Min(t1, t2));
                far = MathF.Min(far, MathF.Max(t1, t2));
            }
            distance = near;
            return near <= far;
        }
    }

    public static class Physics
    {
        // The nearest box on a layer of the mask, within maxDistance.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            foreach (Collider c in Host.Components<Collider>())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0 || !c.Hit(origin, dir, out float t) || t > maxDistance)
                    continue;
                if (hitInfo.collider == null || t < hitInfo.distance)
                    hitInfo = new RaycastHit { collider = c, point = origin + dir * t, distance = t };
            }
            return hitInfo.collider != null;
        }
    }

    public static class LayerMask
    {
        static readonly string[] Names = { "Default", "terrain", "piece", "piece_nonsolid", "ghost" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames) => layerNames.Sum(n => 1 << NameToLayer(n));
    }

    public enum KeyCode
    {
        None, Tab, Escape, Space, Delete,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadMinus, KeypadPlus, UpArrow, DownArrow, RightArrow, LeftArrow, PageUp, PageDown,
        RightShift, LeftShift, RightControl, LeftControl, Mouse0
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => Host.Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Host.Down.Contains(key);
        public static Vector2 mouseScrollDelta => new Vector2(0f, Host.Scroll);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>
    /// Stand-in only, for the host program: what the player and the engine do between and during
    /// frames. Nothing in the game or the add-on calls it.
    /// </summary>
    public static class Host
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        internal static float Scroll;
        static float nextScroll;

        /// <summary>What the last OnGUI pass drew: each rectangle, with its text or null for a texture.</summary>
        public static readonly List<(Rect rect, string text)> Drawn = new List<(Rect, string)>();

        public static IReadOnlyList<GameObject> Objects => GameObject.Live;

        public static void Press(KeyCode key)
        {
            Held.Add(key);
            Pressed.Add(key);
        }

        public static void Release(KeyCode key) => Held.Remove(key);

        /// <summary>Turns the wheel by this many notches during the next frame.</summary>
        public static void Wheel(float notches) => nextScroll = notches;

        /// <summary>
        /// One frame: time moves 1/60 s, keys pressed since the last frame read as down, then
        /// Update, LateUpdate and a Repaint OnGUI run on every enabled behaviour of an active object.
        /// </summary>
        public static void Frame()
        {
            Time.unscaledTime += 1f / 60f;
            Down.Clear();
            Down.UnionWith(Pressed);
            Pressed.Clear();
            Scroll = nextScroll;
            nextScroll = 0f;
            SendAll("Update");
            SendAll("LateUpdate");
            Drawn.Clear();
            Event.current = new Event { type = EventType.Repaint };
            SendAll("OnGUI");
            Scroll = 0f;
        }

        static void SendAll(string message)
        {
            foreach (MonoBehaviour b in Components<MonoBehaviour>().ToList())
                if (b.enabled) b.Send(message);
        }

        /// <summary>Components of the given type on every active object, oldest object first.</summary>
        public static IEnumerable<T> Components<T>() =>
            GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>();
    }
}

namespace UnityEngine.Rendering
{
    public enum RenderQueue { Overlay = 4000 }

    public enum CompareFunction { Always = 8 }

    public enum ShadowCastingMode { Off, On }
}
