// Stand-in for Unity's UnityEngine and UnityEngine.Networking: only the members the plug-in calls.
// Objects live in Host.Live; Host.Step is the fixed-step loop that runs them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int count;
        internal int id = ++count;
        public string name;
        /// <summary>
        /// Only null converts to false in this stub; in Unity a destroyed object also converts to
        /// false.
        /// </summary>
        public static implicit operator bool(Object o) => o != null;
        public static GameObject Instantiate(GameObject original) => original.Copy(original.name + "(Clone)", true);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool live;
        public Transform transform;
        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool live)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            this.live = live;
            if (live) Stubs.Host.Live.Add(this);
        }
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            components.Add(c);
            if (live) c.Call("Awake");
            return c;
        }
        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t) return t;
            return default;
        }
        /// <summary>
        /// Only the object itself is searched in this stub, while Unity also searches its children.
        /// </summary>
        public T GetComponentInChildren<T>() => GetComponent<T>();

        // A copy whose components point at each other, not at the original's.
        internal GameObject Copy(string newName, bool makeLive)
        {
            GameObject g = new GameObject(newName, false);
            g.components.Clear();
            var map = new Dictionary<object, object> { [this] = g };
            foreach (Component c in components) { Component k = c.Clone(); map[c] = k; g.components.Add(k); }
            foreach (Component k in g.components)
                for (Type t = k.GetType(); t != null; t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.FieldType.IsValueType && f.GetValue(k) is object v && map.TryGetValue(v, out object n)) f.SetValue(k, n);
            g.transform = (Transform)map[transform];
            if (!makeLive) return g;
            g.live = true;
            Stubs.Host.Live.Add(g);
            foreach (Component k in g.components.ToArray()) k.Call("Awake");
            return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        internal bool started;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        internal Component Clone() => (Component)MemberwiseClone();
        internal void Call(string method) => GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public class MonoBehaviour : Component { }
    public class Transform : Component { public Vector3 position; }
    public class CapsuleCollider : Component { public float radius; }
    public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T)); }
    public class Texture2D : Object { public Texture2D(int width, int height) { } }
    /// <summary>
    /// The texture, rect and pivot are ignored here and an empty sprite comes back; Unity builds
    /// the sprite from them.
    /// </summary>
    public class Sprite : Object { public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite(); }

    public struct Vector2 { public float x, y; public Vector2(float x, float y) { this.x = x; this.y = y; } }
    public struct Rect { public float x, y, width, height; public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; } }
    public struct Color { public float r, g, b, a; public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; } }
    public struct Ray { public Vector3 origin, direction; public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; } }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Angle(Vector3 a, Vector3 b)
        {
            float d = a.magnitude * b.magnitude;
            return d < 1e-10f ? 0f : (float)(Math.Acos(Math.Max(-1f, Math.Min(1f, Dot(a, b) / d))) * 180.0 / Math.PI);
        }
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta)
        {
            float length = current.magnitude + Math.Max(-maxMagnitudeDelta, Math.Min(maxMagnitudeDelta, target.magnitude - current.magnitude));
            float angle = Angle(current, target) * (float)Math.PI / 180f;
            if (angle <= maxRadiansDelta) return target.normalized * length;
            Vector3 from = current.normalized, side = (target.normalized - from * Dot(from, target.normalized)).normalized;
            return (from * (float)Math.Cos(maxRadiansDelta) + side * (float)Math.Sin(maxRadiansDelta)) * length;
        }
    }

    public static class Mathf { public static int Min(int a, int b) => Math.Min(a, b); }
    public static class Random { private static readonly System.Random rng = new System.Random(); public static float value => (float)rng.NextDouble(); }
    /// <summary>
    /// Fixed at 0.02 s in this stub; in Unity this is a settable property whose default is 0.02 s.
    /// </summary>
    public static class Time { public static float fixedDeltaTime => 0.02f; }
}

namespace UnityEngine.Networking
{
    /// <summary>
    /// Always true in this stub, whereas Unity reports true only while a server is running.
    /// </summary>
    public static class NetworkServer { public static bool active => true; }
    public class NetworkWriter { private readonly List<byte> bytes = new List<byte>(); public void Write(byte b) => bytes.Add(b); public byte[] ToArray() => bytes.ToArray(); }
    public class NetworkReader { private readonly byte[] bytes; private int at; public NetworkReader(byte[] b) { bytes = b; } public byte ReadByte() => bytes[at++]; }
}
