// Stand-in for the engine's object model (UnityEngine: Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour, ScriptableObject, Time, Resources, Camera, Physics). Objects behave as in the engine: a
// destroyed object equals null and reads WasCollected; Instantiate clones a whole hierarchy with its
// components' fields and points references inside it at the copies (assets stay shared); Awake runs when an
// object becomes active in the hierarchy; prefab assets are in no valid scene. The frame loop is StandIn.Engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using StandIn;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class UnityException : Exception { public UnityException(string m) : base(m) { } }

    public class Object : Il2CppObjectBase
    {
        private string _name = "";
        internal bool Destroyed;
        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public override bool WasCollected => Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.Destroyed, bn = b is null || b.Destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>A copy of an asset (ScriptableObject, Material, ...); components and objects clone as hierarchies.</summary>
        protected internal virtual Object CloneAsset() => (Object)CloneObject();

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => (T)Engine.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Engine.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Engine.Clone(original, parent, true, position, rotation);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (!(obj is null) && !obj.Destroyed) Engine.ScheduleDestroy(obj, Time.time + Math.Max(0f, t)); }
        /// <summary>
        /// The empty body leaves the object in its scene, while the engine moves it into its
        /// DontDestroyOnLoad scene so that loading another scene keeps it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Active objects in the scene (no assets, nothing inactive).</summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Find<T>(sceneOnly: true);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here; the engine's CreateInstance also calls the new
        /// instance's Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        /// <summary>Every loaded object of the type: assets, inactive and scene objects alike.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Find<T>(sceneOnly: false);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        internal bool IsAsset;
        private bool _active = true;
        public int layer { get; set; }
        public Transform transform { get; private set; }

        public GameObject(string name) : this(name, true) { }
        public GameObject() : this("New Game Object") { }

        internal GameObject(string name, bool withTransform)
        {
            this.name = name;
            if (withTransform) { transform = new Transform(); Attach(transform); }
            Engine.Register(this);
        }

        internal void Attach(Component c)
        {
            c.GameObjectRef = this;
            Components.Add(c);
            if (c is Transform t) transform = t;
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => !Destroyed && _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene => new(!IsAsset && !Destroyed);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            // Deactivating only clears the flag here, so no behaviour gets OnDisable as it would
            // in the engine.
            _active = value;
            if (value) Engine.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type.Assembly != typeof(Object).Assembly && typeof(MonoBehaviour).IsAssignableFrom(type)
                && !Il2CppInterop.Runtime.Injection.ClassInjector.IsRegistered(type))
                throw new InvalidOperationException($"AddComponent: {type.FullName} is not registered with the game (ClassInjector.RegisterTypeInIl2Cpp)");
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            var c = (Component)(ctor != null ? ctor.Invoke(null) : Activator.CreateInstance(type, (nint)0));
            Attach(c);
            if (activeInHierarchy && !IsAsset) Engine.Wake(this);
            return c;
        }

        public T GetComponent<T>() where T : class => transform.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : class => transform.GetComponentInParent<T>();
    }

    public class Component : Object
    {
        internal GameObject GameObjectRef;
        internal bool Awoken;
        public GameObject gameObject => GameObjectRef;
        public Transform transform => GameObjectRef?.transform;
        public override string name { get => GameObjectRef?.name ?? ""; set { if (GameObjectRef != null) GameObjectRef.name = value; } }

        /// <summary>Called on a fresh clone so it can copy what must not be shared with the original.</summary>
        protected internal virtual void OnCloned() { }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in gameObject.Components) if (!c.Destroyed && c is T t) return t;
            return null;
        }

        public T[] GetComponents<T>() where T : class
            => gameObject.Components.Where(c => !c.Destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class
            => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy && !t.gameObject.IsAsset) return;
                if (!includeInactive && t.gameObject.IsAsset && !t.gameObject.activeSelf) return;
                foreach (var c in t.gameObject.Components) if (!c.Destroyed && c is T x) found.Add(x);
                foreach (var ch in t.Children.ToArray()) Walk(ch);
            }
            Walk(transform);
            return found.ToArray();
        }

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; !(t is null); t = t.parent)
            {
                var c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        /// <summary>The constructor a plug-in's injected behaviour is made with.</summary>
        public MonoBehaviour(IntPtr ptr) { }
    }

    /// <summary>A running coroutine's handle.</summary>
    public class Coroutine : Il2CppObjectBase { }

    public class Transform : Component, IEnumerable
    {
        internal List<Transform> Children = new();
        private Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>A copied transform starts with no parent and no children; the copy of the tree adopts them.</summary>
        protected internal override void OnCloned() { Children = new(); _parent = null; }

        internal void Adopt(Transform child) { child._parent = this; Children.Add(child); }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (!(t._parent is null)) t = t._parent; return t; } }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => !c.Destroyed && c.gameObject.name == part);
                if (t is null) return null;
            }
            return t;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (p is not null && p.gameObject.IsAsset) Engine.MarkAsset(gameObject);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (!wasActive && gameObject.activeInHierarchy) Engine.Wake(gameObject);
        }

        private static float Div(float a, float b) => Math.Abs(b) < 1e-8f ? a : a / b;

        internal Vector3 ToParent(Vector3 p) => localPosition + localRotation * Vector3.Scale(localScale, p);
        internal Vector3 FromParent(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }

        public Vector3 TransformPoint(Vector3 p) { var q = ToParent(p); return _parent is null ? q : _parent.TransformPoint(q); }
        public Vector3 InverseTransformPoint(Vector3 p) => FromParent(_parent is null ? p : _parent.InverseTransformPoint(p));
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void LookAt(Vector3 target)
        {
            Vector3 d = target - position;
            if (d.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(d, Vector3.up);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeSinceLevelLoad => time - Engine.LevelLoadedAt;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    /// <summary>
    /// Camera.main here takes the first enabled camera whatever its tag, while the engine's picks
    /// an enabled camera tagged MainCamera.
    /// </summary>
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float aspect = 16f / 9f;
        public int cullingMask = -1;

        /// <summary>The first enabled camera in the scene.</summary>
        public static Camera main => Engine.Find<Camera>(sceneOnly: true).FirstOrDefault(c => c.enabled);

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float t = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = local.z;
            if (Math.Abs(z) < 1e-6f) z = 1e-6f;
            return new Vector3(0.5f + local.x / (z * t * aspect) * 0.5f, 0.5f + local.y / (z * t) * 0.5f, local.z);
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        public Vector3 center;
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    /// <summary>The level has no colliders here: nothing is ever hit.</summary>
    public static class Physics
    {
        /// <summary>The layer mask of the built-in Ignore Raycast layer (layer 2).</summary>
        public const int IgnoreRaycastLayer = 4;
        /// <summary>
        /// Every query misses and leaves hit at its default, even where a SphereCollider exists,
        /// while the engine tests the scene's colliders.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        { hit = default; return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) => false;
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) => false;
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask, QueryTriggerInteraction q)
        { hit = default; return false; }
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        private readonly bool _valid;
        public Scene(bool valid) { _valid = valid; }
        public bool IsValid() => _valid;
    }
}

namespace UnityEngine
{
    /// <summary>The engine's console log.</summary>
    public static class Debug
    {
        public static void Log(object message) => StandIn.Engine.Log("[Message:     Unity] " + message);
        public static void LogWarning(object message) => StandIn.Engine.Log("[Warning:     Unity] " + message);
        public static void LogError(object message) => StandIn.Engine.Log("[Error  :     Unity] " + message);
    }
}
