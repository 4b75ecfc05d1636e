// Stand-in for the Unity engine (not rebuilt): vectors, rotations, bounds, objects, components,
// transforms, time and random, with only the members the plug-in calls. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        public static Quaternion Euler(float pitch, float yaw, float roll)
        {
            double p = pitch * Math.PI / 360, q = yaw * Math.PI / 360, r = roll * Math.PI / 360;
            double cx = Math.Cos(p), sx = Math.Sin(p), cy = Math.Cos(q), sy = Math.Sin(q), cz = Math.Cos(r), sz = Math.Sin(r);
            return new((float)(sx * cy * cz + cx * sy * sz), (float)(cx * sy * cz - sx * cy * sz),
                (float)(cx * cy * sz - sx * sy * cz), (float)(cx * cy * cz + sx * sy * sz));
        }
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static float Angle(Quaternion a, Quaternion b)
        {
            float d = Math.Min(Math.Abs(Dot(a, b)), 1f);
            return d > 0.999999f ? 0f : (float)(Math.Acos(d) * 2 * 180 / Math.PI);
        }
        public Vector3 eulerAngles
        {
            get
            {
                double sp = 2 * (w * x - y * z);
                double pitch = Math.Abs(sp) >= 1 ? Math.CopySign(Math.PI / 2, sp) : Math.Asin(sp);
                double yaw = Math.Atan2(2 * (w * y + x * z), 1 - 2 * (x * x + y * y));
                double roll = Math.Atan2(2 * (w * z + x * y), 1 - 2 * (x * x + z * z));
                static float Deg(double r) { double d = r * 180 / Math.PI; return (float)(d < 0 ? d + 360 : d); }
                return new(Deg(pitch), Deg(yaw), Deg(roll));
            }
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new(r.x, r.y, r.z);
        }
        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public override bool Equals(object obj) => obj is Quaternion q && q == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
        public bool Intersects(Bounds o) => min.x < o.max.x && max.x > o.min.x && min.y < o.max.y && max.y > o.min.y && min.z < o.max.z && max.z > o.min.z;
    }

    public struct Vector3Int
    {
        public int x, y, z;
        public Vector3Int(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static int Clamp(int v, int min, int max) => Math.Clamp(v, min, max);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static float Abs(float v) => Math.Abs(v);
        public static float Sqrt(float v) => MathF.Sqrt(v);
    }

    /// <summary>The engine's clock; the example host and tests advance it by hand.</summary>
    public static class Time
    {
        public static float time;
        public static float unscaledTime;
        public static float deltaTime = 1f / 60f;
        public static int frameCount;
        public static double realtimeSinceStartupAsDouble;
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static void Advance(float seconds)
        {
            time += seconds; unscaledTime += seconds; realtimeSinceStartupAsDouble += seconds; frameCount++;
        }
    }

    public static class Random
    {
        public struct State { public int s0, s1; }
        static System.Random _rng = new(0);
        static int _seed;
        static int _draws;
        public static State state
        {
            get => new State { s0 = _seed, s1 = _draws };
            // The state is just the seed and a count of draws, restored by reseeding and replaying
            // that many draws, unlike Unity's opaque generator state.
            set { _seed = value.s0; _rng = new System.Random(_seed); _draws = 0; for (int i = 0; i < value.s1; i++) Next(); }
        }
        static double Next() { _draws++; return _rng.NextDouble(); }
        public static void InitState(int seed) { _seed = seed; _rng = new System.Random(seed); _draws = 0; }
        public static float value => (float)Next();
        public static float Range(float min, float max) => min + (float)Next() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : min + (int)(Next() * (max - min));
    }

    public static class Debug
    {
        /// <summary>
        /// Warnings and errors reach the same listener with the same prefix as plain messages, so
        /// the separate severities that Unity's console keeps are lost here.
        /// </summary>
        public static void Log(object message) => BepInEx.Logging.Logger.Listener("[Unity] " + message);
        public static void LogWarning(object message) => Log(message);
        public static void LogError(object message) => Log(message);
    }

    public class Object
    {
        public string name { get; set; } = "";
        static readonly HashSet<Object> Destroyed = new(ReferenceEqualityComparer.Instance);
        protected bool IsDestroyed => Destroyed.Contains(this);
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || Destroyed.Contains(a), bn = b is null || Destroyed.Contains(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        /// <summary>
        /// Destroy acts at once through DestroyImmediate, while Unity delays destruction to the end
        /// of the current frame, so code reading the object later in the same frame finds it gone
        /// here.
        /// </summary>
        public static void Destroy(Object o) { if (o is null) return; DestroyImmediate(o); }
        public static void DestroyImmediate(Object o)
        {
            if (o is null || !Destroyed.Add(o)) return;
            if (o is GameObject go)
            {
                foreach (var c in go.Components.ToArray()) c.Destroyed_();
                foreach (var child in go.transform.Children.ToArray()) DestroyImmediate(child.gameObject);
                go.transform.SetParent(null);
            }
            else if (o is Component c) { c.gameObject.Components.Remove(c); c.Destroyed_(); }
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            if (original is GameObject go) return (T)(Object)go.Clone(position, rotation);
            if (original is Component c) return (T)(Object)c.gameObject.Clone(position, rotation).GetComponent(c.GetType());
            // Only GameObjects and components can be copied here; Unity's Instantiate also copies
            // other objects such as ScriptableObjects, which throw in this stub.
            throw new NotSupportedException();
        }
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, Vector3.zero, Quaternion.identity);
        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        bool _active = true;
        public GameObject(string name = "GameObject") { this.name = name; transform = new Transform(this); }
        public GameObject gameObject => this;
        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes: OnEnable and OnDisable are not sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => _active = value;
        public int layer { get; set; }
        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.Attach(this);
            Components.Add(c);
            // Awake runs here even when the object is inactive, whereas Unity waits until the
            // object becomes active.
            c.Created_();
            return c;
        }
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        /// <summary>Copies the object tree; component fields are copied by value, as the engine's clone does.</summary>
        internal GameObject Clone(Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copy = CloneTree(null, map);
            // As the engine does, references into the copied tree point at the copies.
            foreach (var c in copy.GetComponentsInChildren<Component>(true))
                for (var type = c.GetType(); type != typeof(Component); type = type.BaseType)
                    foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                        if (typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(c) is Object target && map.TryGetValue(target, out var remapped))
                            field.SetValue(c, remapped);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (var c in copy.GetComponentsInChildren<Component>(true)) c.Created_();
            return copy;
        }
        GameObject CloneTree(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(parent == null ? name + "(Clone)" : name) { _active = _active, layer = layer };
            map[this] = copy; map[transform] = copy.transform;
            copy.transform.SetParent(parent);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var c in Components)
            {
                // MemberwiseClone leaves any list or array field shared between the original and
                // the copy, while Unity's clone gives the copy its own serialized collections;
                // only fields holding engine objects from the tree are remapped afterwards in
                // Clone.
                var clone = (Component)c.Copy();
                map[c] = clone;
                clone.Attach(copy);
                copy.Components.Add(clone);
            }
            foreach (var child in transform.Children) child.gameObject.CloneTree(copy.transform, map);
            return copy;
        }
    }

    public class Component : Object
    {
        GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        internal void Attach(GameObject go) { _gameObject = go; name = go.name; }
        internal object Copy() => MemberwiseClone();
        internal virtual void Created_() { }
        internal virtual void Destroyed_() { }
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        /// <summary>
        /// includeInactive is ignored and inactive parents are searched as well, while Unity by
        /// default skips components on inactive objects.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => results.AddRange(GetComponentsInChildren<T>());
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    /// <summary>Awake runs when the component is added or cloned, OnDestroy when it is destroyed.</summary>
    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Start, OnEnable and Update are never invoked here, though Unity calls them.
        /// </summary>
        internal override void Created_() => Call("Awake");
        internal override void Destroyed_() => Call("OnDestroy");
        void Call(string name) => GetType().GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class Collider : Component
    {
        public Bounds bounds;
        public bool isTrigger;
        /// <summary>Hits the collider's box from above along a downward ray.</summary>
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            var p = ray.origin; var b = bounds;
            // The ray's direction is not read; any ray counts as pointing straight down.
            if (p.x < b.min.x || p.x > b.max.x || p.z < b.min.z || p.z > b.max.z || p.y < b.max.y || p.y - b.max.y > maxDistance) return false;
            hit.point = new Vector3(p.x, b.max.y, p.z); hit.normal = Vector3.up;
            return true;
        }
    }

    public struct Ray { public Vector3 origin, direction; public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; } }
    public struct RaycastHit { public Vector3 point, normal; }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        internal Transform(GameObject owner) { Attach(owner); }
        public Transform parent { get => _parent; set => SetParent(value); }
        public bool IsChildOf(Transform parent) { for (var t = this; t != null; t = t._parent) if (t == parent) return true; return false; }
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (worldPositionStays) { SetParent(parent); return; }
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
        }
        public void SetParent(Transform parent)
        {
            var world = position; var rot = rotation;
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
            position = world; rotation = rot;
        }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public Vector3 position
        {
            // Parent localScale is ignored, unlike Unity, where a parent's scale stretches child
            // offsets.
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        /// <summary>
        /// Scale is ignored here too, whereas Unity's TransformPoint and InverseTransformPoint
        /// apply it.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
        internal T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }
        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeSelf) return;
            list.AddRange(gameObject.Components.OfType<T>());
            foreach (var child in Children) child.Collect(list, includeInactive);
        }
    }

    public static class Physics
    {
        public static void SyncTransforms() { }
        /// <summary>
        /// Always finds nothing, whereas Unity returns the colliders overlapping the box, so any
        /// check built on it sees empty space in this stub.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask) => Array.Empty<Collider>();
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction query) => Array.Empty<Collider>();
    }
}

namespace TMPro
{
    // Stand-in for TextMeshPro (not rebuilt): a text label holding its string.
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text { get; set; }
    }
}
