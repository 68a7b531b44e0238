// Stand-in for Unity's object model (UnityEngine.CoreModule): Object, GameObject, Component,
// Behaviour, MonoBehaviour and Transform. The live scene is the list of GameObjects not yet
// destroyed. Not the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        /// <summary>Unity's equality: a destroyed object equals null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Unity defers Destroy to the end of the frame. This stub marks the object destroyed at
        /// once, so it equals null and leaves the live list within the same call.
        /// </summary>
        public static void Destroy(Object obj) { obj?.OnDestroy(); }

        internal virtual void OnDestroy() { destroyed = true; }

        /// <summary>Components of type T in the live scene; without includeInactive only those on active objects.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            new Il2CppArrayBase<T>(GameObject.live.ToArray()
                .Where(go => includeInactive || go.activeInHierarchy)
                .SelectMany(go => go.components.OfType<T>()).ToArray());

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object =>
            FindObjectsOfType<T>(includeInactive).FirstOrDefault();
    }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;

        public int layer;
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = Attach(new Transform());
            live.Add(this);
        }

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { _activeSelf = value; }

        public T AddComponent<T>() where T : Component, new() => Attach(new T());
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Il2CppArrayBase<T> GetComponents<T>() => new Il2CppArrayBase<T>(components.OfType<T>().ToArray());

        private T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        /// <summary>Cube: a box collider; quad: a mesh collider over a 1x1 quad in the XY plane.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Unity also builds spheres, capsules, cylinders and planes, each with a MeshFilter.
            // This stub throws NotSupportedException for every type but Cube and Quad, and adds no
            // MeshFilter.
            if (type != PrimitiveType.Cube && type != PrimitiveType.Quad) throw new NotSupportedException("primitive " + type);
            var go = new GameObject(type.ToString());
            var mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, type == PrimitiveType.Cube ? Vector3.one : new Vector3(1f, 1f, 0f)) };
            go.AddComponent<MeshRenderer>().localBounds = mesh.bounds;
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        internal override void OnDestroy()
        {
            base.OnDestroy();
            live.Remove(this);
            foreach (var c in components) c.destroyed = true;
            foreach (var child in transform.children.ToArray()) child.gameObject.OnDestroy();
            if (!(transform.parent is null)) transform.parent.children.Remove(transform);
        }

        /// <summary>Destroys every live object: what a scene load does.</summary>
        internal static void ClearScene()
        {
            foreach (var go in live.ToArray()) if (!go.destroyed) go.OnDestroy();
            live.Clear();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Il2CppArrayBase<T> GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => InChildren<T>(transform, includeInactive).FirstOrDefault();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) =>
            new Il2CppArrayBase<T>(InChildren<T>(transform, includeInactive).ToArray());

        private static IEnumerable<T> InChildren<T>(Transform t, bool includeInactive)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) yield break;
            foreach (var c in t.gameObject.components.OfType<T>()) yield return c;
            foreach (var child in t.children.ToArray())
                foreach (var c in InChildren<T>(child, includeInactive)) yield return c;
        }

        internal override void OnDestroy()
        {
            base.OnDestroy();
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>Setting the parent keeps the world position and rotation, as in Unity.</summary>
        public Transform parent
        {
            get => _parent;
            set
            {
                Vector3 p = position;
                Quaternion r = rotation;
                _parent?.children.Remove(this);
                _parent = value;
                _parent?.children.Add(this);
                position = p;
                rotation = r;
            }
        }

        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.lossyScale, localPosition);
            set
            {
                if (_parent is null) { localPosition = value; return; }
                Vector3 l = Quaternion.Inverse(_parent.rotation) * (value - _parent.position), s = _parent.lossyScale;
                localPosition = new Vector3(l.x / s.x, l.y / s.y, l.z / s.z);
            }
        }

        public Quaternion rotation
        {
            get => _parent is null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Transform root => _parent is null ? this : _parent.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>A direct child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t is null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; !(t is null); t = t._parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public void Rotate(Vector3 eulers) { localRotation = localRotation * Quaternion.Euler(eulers); }

        /// <summary>The world axis-aligned box around a box in this transform's space.</summary>
        internal Bounds WorldBounds(Vector3 center, Vector3 size)
        {
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
            for (int i = 0; i < 8; i++)
            {
                var corner = center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var w = position + rotation * Vector3.Scale(lossyScale, corner);
                min = Vector3.Min(min, w);
                max = Vector3.Max(max, w);
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }
}
