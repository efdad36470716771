// Stand-in for the Unity engine (UnityEngine.dll): a plain, headless copy of the few engine types
// the plug-in and the example use. Objects, components, the scene, Instantiate, Awake/Update, frames,
// time, input, a sphere-only OverlapSphere and the maths. It renders and simulates nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int m_instanceId = ++_nextId;
        internal bool m_destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() { return m_instanceId; }

        /// <summary>
        /// In Unity, Equals also counts a destroyed object as equal to null, as == does; here
        /// Equals compares references only.
        /// </summary>
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return m_instanceId; }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static GameObject Instantiate(GameObject original) { return GameObject.Clone(original, null, null); }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            return GameObject.Clone(original, position, rotation);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            GameObject gameObject = obj as GameObject;
            // A Transform passed in is removed here like any other component, while Unity refuses
            // to destroy a Transform on its own.
            if (gameObject != null) gameObject.DestroyHierarchy();
            else ((Component)obj).gameObject.RemoveComponent((Component)obj);
        }

        /// <summary>Active scene objects only: prefabs (assets) and inactive objects are never found.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject gameObject in GameObject.Scene.ToArray())
            {
                if (gameObject == null || !gameObject.activeInHierarchy) continue;
                if (gameObject is T) found.Add((T)(Object)gameObject);
                found.AddRange(gameObject.Components.OfType<T>());
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private readonly bool m_asset;
        private bool m_active = true;

        public GameObject(string name) : this(name, false) { }

        /// <summary>An asset (a prefab) is never in the scene and its behaviours never wake.</summary>
        internal GameObject(string name, bool asset)
        {
            this.name = name;
            m_asset = asset;
            Components.Add(new Transform { m_gameObject = this });
            if (!asset) Scene.Add(this);
        }

        public Transform transform { get { return (Transform)Components[0]; } }
        public int layer { get; set; }

        public bool activeInHierarchy
        {
            get { return !m_asset && m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            m_active = value;
            WakeAll();
        }

        /// <summary>
        /// On an active object Unity runs Awake and then OnEnable here; this stub only runs Awake,
        /// through WakeAll, which also wakes any other behaviours in the hierarchy that have not
        /// woken yet.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.m_gameObject = this;
            Components.Add(component);
            WakeAll();
            return component;
        }

        public T GetComponent<T>() { return Components.OfType<T>().FirstOrDefault(); }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        private void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(Components.OfType<T>());
            foreach (Transform child in transform.Children) child.gameObject.CollectInChildren(found, includeInactive);
        }

        internal void RemoveComponent(Component component)
        {
            Components.Remove(component);
            component.m_destroyed = true;
        }

        internal void DestroyHierarchy()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyHierarchy();
            transform.SetParent(null, false);
            foreach (Component component in Components) component.m_destroyed = true;
            m_destroyed = true;
            Scene.Remove(this);
        }

        /// <summary>Calls Awake once on every behaviour of the active hierarchy that has not woken yet.</summary>
        internal void WakeAll()
        {
            if (!activeInHierarchy) return;
            foreach (Component component in Components.ToArray())
            {
                if (component.m_awake || component.m_destroyed) continue;
                component.m_awake = true;
                component.Invoke("Awake");
            }
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.WakeAll();
        }

        /// <summary>
        /// Copies the hierarchy with its components, as Unity's Instantiate does: public fields are
        /// copied, references inside the copied hierarchy point to the copies, serializable data is
        /// copied deeply and private state starts fresh. The copy is a scene object.
        /// </summary>
        internal static GameObject Clone(GameObject original, Vector3? position, Quaternion? rotation)
        {
            // Unity's Instantiate also copies private fields marked SerializeField, which here
            // keep their defaults; among properties, only the enabled flag of behaviours and
            // renderers is carried over.
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CopyObjects(original, map);
            copy.name = original.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                Component source = pair.Key as Component;
                if (source == null || source is Transform) continue;
                for (Type type = source.GetType(); type != typeof(Component); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                        if (!field.IsInitOnly) field.SetValue(pair.Value, CopyValue(field.GetValue(source), map));
                if (source is Behaviour) ((Behaviour)pair.Value).enabled = ((Behaviour)source).enabled;
                if (source is Renderer) ((Renderer)pair.Value).enabled = ((Renderer)source).enabled;
            }
            if (position.HasValue) copy.transform.localPosition = position.Value;
            if (rotation.HasValue) copy.transform.localRotation = rotation.Value;
            copy.WakeAll();
            return copy;
        }

        private static GameObject CopyObjects(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name);
            copy.layer = source.layer;
            copy.m_active = source.m_active;
            map[source] = copy;
            Transform from = source.transform;
            Transform to = copy.transform;
            map[from] = to;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            for (int i = 1; i < source.Components.Count; i++)
            {
                Component component = (Component)Activator.CreateInstance(source.Components[i].GetType(), true);
                component.m_gameObject = copy;
                copy.Components.Add(component);
                map[source.Components[i]] = component;
            }
            foreach (Transform child in from.Children)
                CopyObjects(child.gameObject, map).transform.SetParent(to, false);
            return copy;
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value == null || value is string || value.GetType().IsValueType) return value;
            Object unityObject = value as Object;
            if (!ReferenceEquals(unityObject, null))
            {
                Object mapped;
                return map.TryGetValue(unityObject, out mapped) ? mapped : value;
            }
            Array array = value as Array;
            if (array != null)
            {
                Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList && value.GetType().IsGenericType)
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in (IList)value) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (!value.GetType().IsDefined(typeof(SerializableAttribute), false)) return null;
            object data = Activator.CreateInstance(value.GetType(), true);
            foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                field.SetValue(data, CopyValue(field.GetValue(value), map));
            return data;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awake;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }

        /// <summary>Calls a message method (Awake, Update) declared on the component's type or a base.</summary>
        internal void Invoke(string message)
        {
            for (Type type = GetType(); type != typeof(Component); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) { method.Invoke(this, null); return; }
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class MeshFilter : Component { }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
        }

        public Vector3 position
        {
            // The getter scales the local position by the parent's localScale only, and the setter
            // ignores scale entirely; Unity uses the whole parent chain's scale both ways.
            get { return parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.localScale, localPosition); }
            set { localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position); }
        }

        /// <summary>Keeps the local position, rotation and scale (worldPositionStays false is all the callers use).</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null) parent.Children.Remove(this);
            parent = newParent;
            if (newParent != null) newParent.Children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.Children.FirstOrDefault(child => child.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }
    }

    public sealed class Sprite : Object { }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        /// <summary>Every active scene collider (all are spheres here) that touches the sphere.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction query)
        {
            List<Collider> hits = new List<Collider>();
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (collider.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                SphereCollider sphere = collider as SphereCollider;
                // Non-sphere colliders count as points at their transform and the sphere radius
                // ignores scale, while Unity tests each collider's real scaled shape; disabled
                // colliders, which Unity skips, cannot be told apart here.
                float reach = radius + (sphere == null ? 0f : sphere.radius);
                if ((collider.transform.position - position).sqrMagnitude <= reach * reach) hits.Add(collider);
            }
            return hits.ToArray();
        }
    }

    public static class LayerMask
    {
        private static readonly string[] Layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece" };

        public static int NameToLayer(string layerName) { return Array.IndexOf(Layers, layerName); }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// Always equal to time here; in Unity the two drift apart whenever timeScale is not 1.
        /// </summary>
        public static float unscaledTime { get { return time; } }
    }

    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, Space, Tab, Escape, Return
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        /// <summary>True only during the frame after the key was pressed.</summary>
        public static bool GetKeyDown(KeyCode key) { return Down.Contains(key); }

        /// <summary>The host's keyboard: the key counts as pressed down in the next frame.</summary>
        public static void PressKey(KeyCode key) { Pressed.Add(key); }

        internal static void NextFrame()
        {
            Down.Clear();
            Down.UnionWith(Pressed);
            Pressed.Clear();
        }
    }

    /// <summary>The host's main loop: one call is one frame.</summary>
    public static class PlayerLoop
    {
        /// <summary>
        /// Only Update is sent each frame; Unity also calls Start before a behaviour's first Update
        /// and calls LateUpdate after all the Updates, and neither is ever called here.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.time += deltaTime;
            Input.NextFrame();
            foreach (Behaviour behaviour in Object.FindObjectsOfType<Behaviour>())
                if (behaviour != null && behaviour.enabled && behaviour.m_awake) behaviour.Invoke("Update");
        }
    }

    public static class Random
    {
        private static System.Random _random = new System.Random();

        public static void InitState(int seed) { _random = new System.Random(seed); }
        public static float value { get { return (float)_random.NextDouble(); } }
        /// <summary>
        /// NextDouble is below 1, so max is never returned, while Unity's float Range can return
        /// max.
        /// </summary>
        public static float Range(float min, float max) { return min + (max - min) * value; }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine("[Info] " + message); }
        public static void LogWarning(object message) { Console.WriteLine("[Warning] " + message); }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Abs(float f) { return Math.Abs(f); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Min(int a, int b) { return Math.Min(a, b); }
        public static float Cos(float f) { return (float)Math.Cos(f); }
        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Clamp(float value, float min, float max) { return Math.Max(min, Math.Min(max, value)); }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }

        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return a * d; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        /// <summary>Degrees, applied z, then x, then y, as Unity does.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);
        }

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }
}
