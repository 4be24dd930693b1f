// Stand-in for the engine's runtime: the list of live objects, cloning, destruction at the end of a frame,
// the behaviours' messages (Awake, Update, LateUpdate, OnDestroy, OnApplicationQuit) and the frame loop with
// its clocks. The host program drives it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Engine
    {
        private static readonly List<GameObject> All = new();
        private static readonly List<(Object obj, float due)> Doomed = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
        private static readonly Dictionary<Type, FieldInfo[]> RefFields = new();
        private static readonly HashSet<Type> EngineTypes = new() { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };

        /// <summary>Time.time when the current level was loaded.</summary>
        public static float LevelLoadedAt { get; private set; }

        /// <summary>Everything printed for the engine's own errors goes here.</summary>
        public static Action<string> Log = Console.WriteLine;

        internal static void Register(GameObject go) => All.Add(go);

        /// <summary>A prefab asset: in no scene, never awake, never updated.</summary>
        public static GameObject Asset(string name, Transform parent = null)
        {
            var go = new GameObject(name, true) { IsAsset = true };
            if (parent is not null) go.transform.SetParent(parent, false);
            return go;
        }

        internal static void MarkAsset(GameObject go)
        {
            go.IsAsset = true;
            foreach (var c in go.transform.Children) MarkAsset(c.gameObject);
        }

        public static void LevelLoaded() => LevelLoadedAt = Time.time;

        /// <summary>Set when something in the run (a test kit) asks the host to end it.</summary>
        public static bool EndRequested { get; set; }

        internal static T[] Find<T>(bool sceneOnly) where T : Object
        {
            var found = new List<T>();
            foreach (var go in All.ToArray())
            {
                if (go.Destroyed || sceneOnly && (go.IsAsset || !go.activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.Components) if (!c.Destroyed && c is T t) found.Add(t);
            }
            return found.ToArray();
        }

        // ----- cloning -----

        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? pos, Quaternion? rot)
        {
            if (original is null || original.Destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is GameObject g ? g : (original as Component)?.gameObject;
            if (source is null)
            {
                var copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var kv in map) if (kv.Value is Component c) Remap(c, map);
            Transform t = root.transform;
            if (parent is not null) t.SetParent(parent, worldSpace && pos.HasValue);
            if (pos.HasValue) t.position = pos.Value;
            if (rot.HasValue) t.rotation = rot.Value;
            if (root.activeInHierarchy && !root.IsAsset) Wake(root);
            return map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, false) { layer = src.layer, hideFlags = src.hideFlags };
            if (!src.activeSelf) go.SetActive(false);
            map[src] = go;
            foreach (var c in src.Components)
            {
                if (c.Destroyed) continue;
                var copy = (Component)c.CloneAsset();
                copy.Awoken = false;
                go.Attach(copy);
                map[c] = copy;
                copy.OnCloned();
            }
            foreach (var child in src.transform.Children)
                if (!child.Destroyed) go.transform.Adopt(CloneTree(child.gameObject, map).transform);
            return go;
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            if (RefFields.TryGetValue(type, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && !EngineTypes.Contains(t) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsValueType && f.FieldType != typeof(string) && !typeof(Delegate).IsAssignableFrom(f.FieldType)) list.Add(f);
            return RefFields[type] = list.ToArray();
        }

        /// <summary>References inside the copied hierarchy point at the copies; lists are the clone's own.</summary>
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            foreach (var f in FieldsOf(c.GetType()))
            {
                object v = f.GetValue(c);
                if (v is Object o) { if (map.TryGetValue(o, out var m)) f.SetValue(c, m); }
                else if (v is Array arr)
                {
                    var copy = (Array)arr.Clone();
                    for (int i = 0; i < copy.Length; i++)
                        if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var m)) copy.SetValue(m, i);
                    f.SetValue(c, copy);
                }
                else if (v is IList list && v.GetType().IsGenericType)
                {
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in list) copy.Add(e is Object eo && map.TryGetValue(eo, out var m) ? m : e);
                    f.SetValue(c, copy);
                }
            }
        }

        // ----- messages -----

        private static MethodInfo Message(Type type, string name)
        {
            if (Messages.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Messages[(type, name)] = m;
        }

        private static void Send(Component c, string name)
        {
            var m = Message(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Log($"[Error  : Unity] {name} of {c.GetType().Name} on {c.name}: {e.InnerException}"); }
        }

        /// <summary>Awake for every behaviour that has just become active in the hierarchy.</summary>
        internal static void Wake(GameObject go)
        {
            if (go.IsAsset || !go.activeInHierarchy) return;
            foreach (var c in go.Components.ToArray())
            {
                if (c.Awoken || c.Destroyed || c is not MonoBehaviour) continue;
                c.Awoken = true;
                Send(c, "Awake");
            }
            foreach (var ch in go.transform.Children.ToArray()) Wake(ch.gameObject);
        }

        private static IEnumerable<MonoBehaviour> Running()
        {
            foreach (var go in All.ToArray())
            {
                if (go.Destroyed || go.IsAsset || !go.activeInHierarchy) continue;
                foreach (var c in go.Components.ToArray())
                    if (c is MonoBehaviour b && b.Awoken && b.enabled && !b.Destroyed) yield return b;
            }
        }

        /// <summary>One frame: the clocks move on, then Update, LateUpdate and the frame's destroys.</summary>
        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            // deltaTime is dt times timeScale with no cap; Unity clamps it to
            // Time.maximumDeltaTime.
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            // This clock advances by the frame's dt, not by wall-clock time as in Unity.
            Time.realtimeSinceStartup += dt;
            float level = Time.timeSinceLevelLoad;
            Shader.SetGlobalVector("_Time", new Vector4(level / 20f, level, level * 2f, level * 3f));
            BeforeUpdate?.Invoke();
            // Update and LateUpdate are the only per-frame messages, and besides them only Awake,
            // OnDestroy and OnApplicationQuit are ever sent; Unity also sends Start before a
            // behaviour's first Update, OnEnable, OnDisable and FixedUpdate, which never run in
            // this engine.
            foreach (var b in Running().ToArray()) if (!b.Destroyed && b.enabled) Send(b, "Update");
            foreach (var b in Running().ToArray()) if (!b.Destroyed && b.enabled) Send(b, "LateUpdate");
            EndOfFrame();
            UnityEngine.InputSystem.Keyboard.current?.EndFrame();
        }

        /// <summary>Runs at the start of each frame, before the behaviours update (the host's input and network).</summary>
        public static event Action BeforeUpdate;

        public static void Quit()
        {
            foreach (var b in Running().ToArray()) Send(b, "OnApplicationQuit");
        }

        internal static void ScheduleDestroy(Object obj, float due) => Doomed.Add((obj, due));

        private static void EndOfFrame()
        {
            var now = Doomed.Where(d => d.due <= Time.time).ToList();
            Doomed.RemoveAll(d => d.due <= Time.time);
            foreach (var (obj, _) in now) DestroyNow(obj);
        }

        public static void DestroyNow(Object obj)
        {
            if (obj is null || obj.Destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var ch in go.transform.Children.ToArray()) DestroyNow(ch.gameObject);
                foreach (var c in go.Components.ToArray())
                {
                    if (c is MonoBehaviour && c.Awoken) Send(c, "OnDestroy");
                    c.Destroyed = true;
                }
                go.transform.parent?.Children.Remove(go.transform);
                go.Destroyed = true;
                All.Remove(go);
            }
            else if (obj is Component comp)
            {
                // Destroying a Transform here destroys its whole GameObject; Unity refuses,
                // logging an error that a Transform can't be destroyed, and leaves the object
                // alive.
                if (comp is Transform) { DestroyNow(comp.gameObject); return; }
                if (comp is MonoBehaviour && comp.Awoken) Send(comp, "OnDestroy");
                comp.Destroyed = true;
                comp.gameObject?.Components.Remove(comp);
            }
            else obj.Destroyed = true;
        }
    }
}
