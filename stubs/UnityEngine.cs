// Stand-in for the Unity engine: objects with Unity's null, game objects and components in a real
// transform hierarchy, renderers, colliders, terrain, rigidbodies, layers, resources and a frame
// loop. There is no rendering and no physics simulation: bounds and rays are worked out from
// meshes and boxes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Tracks every object in a live list that the finds, Resources and scene loads read, and runs
    /// frames only when Time.Frame is called. Unlike Unity, Destroy takes effect at once: the
    /// object equals null straight away, and a destroyed game object is unparented with its whole
    /// tree removed, where Unity waits until the end of the frame.
    /// </summary>
    public class Object : Il2CppObjectBase
    {
        // Every object that exists and was not destroyed.
        internal static readonly List<Object> live = [];
        internal static readonly HashSet<Object> kept = [];
        private string objectName = "";

        public Object() => live.Add(this);

        public virtual string name { get => objectName; set => objectName = value; }

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => Pointer.GetHashCode();

        private static bool IsNull(Object o) => o is null || o.WasCollected;

        /// <summary>
        /// Only a game object can be the original here, and a component throws
        /// InvalidCastException; Unity instead copies the component's game object and returns the
        /// matching component of the copy.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)(Object)((GameObject)(Object)original).Copy(parent);

        public static void Destroy(Object obj)
        {
            // A Transform passed on its own is marked destroyed here, while Unity refuses to
            // destroy a Transform and logs an error.
            if (obj is Component c && obj is not Transform)
            {
                c.gameObject.components.Remove(c);
            }
            var go = obj as GameObject;
            go?.transform.SetParent(null, false);
            foreach (var o in go != null ? go.Tree() : [obj])
            {
                o.WasCollected = true;
                live.Remove(o);
            }
        }

        // Kept across scene loads.
        public static void DontDestroyOnLoad(Object target) => kept.Add(target);

        public static T[] FindObjectsOfType<T>() where T : Object =>
            live.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray();

        internal Object Clone()
        {
            var copy = (Object)MemberwiseClone();
            copy.Pointer = NewPointer();
            live.Add(copy);
            return copy;
        }
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal List<Component> components = [];

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; private set; }

        public int layer { get; set; }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// No OnEnable or OnDisable runs here, as it would in Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        // Injected behaviours are made through their (IntPtr) constructor, as the runtime does.
        public T AddComponent<T>() where T : Component
        {
            // No Awake, OnEnable or Start runs for the new component, unlike Unity; only
            // Time.Frame later calls its Update.
            var type = typeof(T);
            var c = (T)(type.GetConstructor(Type.EmptyTypes) != null
                ? Activator.CreateInstance(type)
                : Activator.CreateInstance(type, IntPtr.Zero));
            Attach(c);
            return c;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) where T : class =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public Component GetComponentInChildren(Il2CppSystem.Type type, bool includeInactive) =>
            GetComponentsInChildren<Component>(includeInactive).FirstOrDefault(type.Managed.IsInstanceOfType);

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class =>
            Tree().OfType<GameObject>()
                .Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<T>()).ToArray();

        private void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        // This object, its components and everything below it, parents first.
        internal IEnumerable<Object> Tree()
        {
            yield return this;
            foreach (var c in components.ToArray())
            {
                yield return c;
            }
            foreach (var child in transform.children.ToArray())
            {
                foreach (var o in child.gameObject.Tree())
                {
                    yield return o;
                }
            }
        }

        // A deep copy under a parent, keeping the local placement (Instantiate).
        internal GameObject Copy(Transform parent)
        {
            var copy = (GameObject)Clone();
            copy.name = name + "(Clone)";
            copy.components = [];
            foreach (var c in components)
            {
                var cc = (Component)c.Clone();
                copy.Attach(cc);
                if (cc is Transform t)
                {
                    copy.transform = t;
                    t.children = [];
                    t.parent = null;
                }
            }
            copy.transform.SetParent(parent, false);
            foreach (var child in transform.children.ToArray())
            {
                child.gameObject.Copy(copy.transform).name = child.gameObject.name;
            }
            return copy;
        }
    }

    public class Component : Object
    {
        private GameObject owner;

        // Like the engine, a destroyed component can't be used.
        public GameObject gameObject
        {
            get => WasCollected ? throw new NullReferenceException("The object was destroyed.") : owner;
            internal set => owner = value;
        }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() where T : class => gameObject.components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class =>
            gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class =>
            gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal List<Transform> children = [];

        public Transform parent { get; internal set; }

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        // The descendant at a path of names ("a/b").
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t?.children.FirstOrDefault(c => c.name == part);
            }
            return t;
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent == null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(localRotation) * ((parent == null ? p : parent.InverseTransformPoint(p)) - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            var rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }

        public MonoBehaviour(IntPtr pointer) { }
    }

    public class LODGroup : Component { }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class Material : Object { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public Material[] sharedMaterials { get; set; } = [];

        public ShadowCastingMode shadowCastingMode { get; set; }

        public bool receiveShadows { get; set; } = true;

        public int lightmapIndex { get; set; } = -1;

        public Vector4 lightmapScaleOffset { get; set; }

        // The mesh's box, in world space.
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh == null ? new Bounds(transform.position, Vector3.zero) : transform.WorldBox(mesh.bounds);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        public virtual Bounds bounds => new(transform.position, Vector3.zero);

        // A ray against the collider's box.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Bounds b = bounds;
            float near = 0f, far = maxDistance;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = Axis(ray.origin, axis), d = Axis(ray.direction, axis);
                float lo = Axis(b.min, axis), hi = Axis(b.max, axis);
                if (Mathf.Abs(d) < 1e-6f)
                {
                    if (o < lo || o > hi)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                near = Mathf.Max(near, Mathf.Min(t1, t2));
                far = Mathf.Min(far, Mathf.Max(t1, t2));
            }
            if (near > far)
            {
                return false;
            }
            hitInfo = new RaycastHit { point = ray.origin + ray.direction * near };
            return true;
        }

        private static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => transform.WorldBox(new Bounds(center, size));
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }

        public Vector3 linearVelocity { get; set; }

        public Vector3 angularVelocity { get; set; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public class TerrainData : Object
    {
        public Vector3 size { get; set; }

        public int heightmapResolution { get; set; } = 513;
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
    }

    public static class LayerMask
    {
        // The project's layer names, as the game sets them up.
        public static readonly string[] Names = new string[32];

        public static string LayerToName(int layer) => Names[layer] ?? "";
    }

    public static class Physics
    {
        // Transforms here are always in step with their colliders.
        public static void SyncTransforms() { }
    }

    public static class Resources
    {
        // Every object of the type, loaded assets and inactive objects included.
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
            new(Object.live.Where(type.Managed.IsInstanceOfType));
    }

    public static class Time
    {
        private static readonly Dictionary<Type, MethodInfo> updates = [];

        public static float unscaledTime { get; private set; }

        // Runs before the behaviours' Update in each frame.
        internal static event Action EarlyFrame;

        // One frame: the clock moves on, then every live, enabled behaviour gets its Update.
        public static void Frame(float seconds = 1f / 60f)
        {
            unscaledTime += seconds;
            EarlyFrame?.Invoke();
            // Only Update is called; Start, FixedUpdate and LateUpdate never run here, unlike
            // Unity.
            foreach (var b in Object.FindObjectsOfType<MonoBehaviour>())
            {
                var type = b.GetType();
                if (!updates.TryGetValue(type, out var update))
                {
                    updates[type] = update = type.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                if (b.enabled && !b.WasCollected)
                {
                    update?.Invoke(b, null);
                }
            }
        }
    }

    internal static class Boxes
    {
        // A local box's box in world space.
        internal static Bounds WorldBox(this Transform t, Bounds local)
        {
            var corners = new Vector3[8];
            var e = local.extents;
            for (int i = 0; i < 8; i++)
            {
                corners[i] = t.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
            }
            return Bounds.Around(corners);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // A new scene: every object that was not kept is destroyed.
        public static void LoadScene(string sceneName)
        {
            // The scene name is ignored and nothing is loaded, and roots are destroyed at once,
            // where Unity finishes the load in the next frame. Only a root game object that was
            // itself passed to DontDestroyOnLoad survives, while Unity also keeps the game object
            // of a component passed to it.
            foreach (var go in Object.live.OfType<GameObject>().Where(g => g.transform.parent == null && !Object.kept.Contains(g)).ToArray())
            {
                Object.Destroy(go);
            }
        }
    }
}
