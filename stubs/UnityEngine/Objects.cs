// Stand-in for Unity's object model: Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour, plus Debug, Time and Random. A real hierarchy; no engine loop of its own (the
// game's stand-in drives frames and calls the scripts' methods by name).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Assembly-CSharp")]

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, DontUnloadUnusedAsset = 32 }

    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object u ? this == u : (o == null && destroyed);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public static void Destroy(Object o)
        {
            // Destroys at once: components leave, OnDestroy runs and the object compares equal to
            // null straight away; Unity waits until the end of the current frame.
            if (o == null) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c && !(c is Transform)) c.gameObject.RemoveComponent(c);
            else o.destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            // Only meshes can be copied and any other type throws, where Unity's Instantiate
            // clones any object, whole GameObjects included.
            if (original is Mesh m) return (T)(Object)m.Copy();
            throw new NotSupportedException("Instantiate of " + original.GetType().Name);
        }

        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        // Every live root object, so a host can walk the scene.
        static readonly List<GameObject> roots = new List<GameObject>();
        readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            roots.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => active = value;

        public static IEnumerable<GameObject> SceneRoots => roots.ToArray();
        internal static void SetRoot(GameObject go, bool root)
        {
            roots.Remove(go);
            if (root) roots.Add(go);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            // Unity calls Awake, and on an active object OnEnable, during AddComponent; this stub
            // calls no script method here.
            Component c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            // As in Unity, a particle system brings its renderer.
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent<ParticleSystemRenderer>();
            return c;
        }
        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in components) if (c is T t) return t;
            return null;
        }
        public Component[] GetComponents() => components.ToArray();
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            if (!includeInactive && !activeInHierarchy) return null;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return null;
        }

        internal void RemoveComponent(Component c)
        {
            components.Remove(c);
            c.destroyed = true;
            if (c is MonoBehaviour mb) mb.SendMessage("OnDestroy");
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in components.ToArray()) if (!(c is Transform)) RemoveComponent(c);
            transform.SetParent(null, false);
            roots.Remove(this);
            transform.destroyed = true;
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // Calls a script method by name, as the engine does; false when the script has none.
        public bool SendMessage(string method)
        {
            // Looks only on this script, passes no arguments and returns whether a method was
            // found; Unity's SendMessage calls the method on every MonoBehaviour of the GameObject
            // and returns nothing.
            var m = GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return false;
            try { m.Invoke(this, null); }
            catch (System.Reflection.TargetInvocationException e) { Debug.LogError(e.InnerException.ToString()); }
            return true;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentT;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];

        // worldPositionStays = false keeps the local values, so they now count from the new parent.
        public void SetParent(Transform p, bool worldPositionStays)
        {
            // Unity, given true, recomputes the local values so the world pose stays the same;
            // this stub throws instead.
            if (worldPositionStays) throw new NotSupportedException("SetParent(p, true)");
            if (parentT != null) parentT.children.Remove(this);
            parentT = p;
            if (p != null) p.children.Add(this);
            GameObject.SetRoot(gameObject, p == null && !gameObject.destroyed);
        }

        public Quaternion rotation => parentT == null ? localRotation : parentT.rotation * localRotation;
        public Vector3 position => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
        public Vector3 up => rotation * Vector3.up;
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 own = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentT == null ? own : parentT.localToWorldMatrix * own;
            }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentT == null ? inParent : parentT.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 inParent = parentT == null ? world : parentT.InverseTransformPoint(world);
            Vector3 v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        // Directions turn with the rotation alone; scale doesn't touch them.
        public Vector3 InverseTransformDirection(Vector3 dir) => Quaternion.Inverse(rotation) * dir;
    }

    public static class Debug
    {
        public static void Log(object message) => Write("LOG", message);
        public static void LogWarning(object message) => Write("WARNING", message);
        public static void LogError(object message) => Write("ERROR", message);
        static void Write(string level, object message) => Console.WriteLine("[" + Time.time.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " s] [" + level + "] " + message);
    }

    // Driven by the host, as the engine's clock is.
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
    }

    public static class Random
    {
        /// <summary>
        /// Fixed seed, so every run draws the same numbers; Unity seeds its generator anew each
        /// run.
        /// </summary>
        static readonly System.Random rng = new System.Random(0);
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
    }
}
