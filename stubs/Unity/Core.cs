// Stand-in for the Unity engine's object model (UnityEngine, UnityEngine.SceneManagement): the object tree,
// components, the MonoBehaviour lifecycle, coroutines, Invoke, Instantiate/Destroy, Find*, scenes with
// sceneLoaded and DontDestroyOnLoad, and a fixed frame time. Plain: nothing is drawn. Engine is the
// stand-in's own driver, which the host calls once a frame; Unity has no such class.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string objName = "";
        public virtual string name { get => objName; set => objName = value; }

        static bool Gone(Object o) => o is null || o.destroyed;
        // Unity's destroyed objects compare equal to null.
        public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : !Gone(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Gone(o);
        /// <summary>
        /// Unity's Equals also treats a destroyed object as equal to null, but here Equals is
        /// reference identity only, so Equals(null) on a destroyed object gives false.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        /// <summary>
        /// Unity writes the full type name here, as in "Cube (UnityEngine.GameObject)", but this
        /// stub writes only the short name.
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var src = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = Engine.Clone(src, parent, worldPositionStays);
            return (T)map[original];
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object
        {
            // The copy gets its Awake and OnEnable at the original's place and is moved only
            // afterwards, while Unity places it before those run.
            var copy = Instantiate(original, parent, false);
            var t = copy is GameObject g ? g.transform : ((Component)(Object)copy).transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }

        public static void Destroy(Object o, float t = 0f) { if (o) Engine.destroys.Add((o, Time.time + t)); }
        public static void DestroyImmediate(Object o) => Engine.DestroyNow(o);
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? ((Component)o).gameObject;
            go.transform.root.gameObject.sceneHandle = Scene.Lasting;
        }

        public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object =>
            Engine.Find<T>(includeInactive, false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Find<T>(false, false).ToArray();
    }

    public static class Resources
    {
        // Inactive objects and prefab assets too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Find<T>(true, true).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal int sceneHandle;
        public Transform transform => (Transform)comps[0];
        public bool activeSelf { get; internal set; } = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject(string name = "GameObject", params Type[] components)
        {
            this.name = name;
            sceneHandle = Scene.active.handle;
            bool rect = components.Contains(typeof(RectTransform));
            comps.Add(rect ? new RectTransform() : new Transform());
            comps[0].gameObject = this;
            Engine.all.Add(this);
            foreach (var c in components) if (c != typeof(RectTransform)) AddComponent(c);
        }

        public Scene scene => Scene.Of(transform.root.gameObject.sceneHandle);
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            Engine.Refresh(this);
        }

        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            comps.Add(c);
            Engine.Refresh(this);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Walk(includeInactive).SelectMany(g => g.comps.OfType<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T c) return c;
            return default;
        }

        // This object and its descendants, depth first.
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToArray())
                foreach (var g in child.gameObject.Walk(includeInactive)) yield return g;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // Every primitive gets a BoxCollider here, whereas Unity gives a sphere a
            // SphereCollider, a capsule a CapsuleCollider, and a plane or quad a MeshCollider.
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        /// <summary>
        /// MemberwiseClone copies every field, including private and non-serialized ones, and the
        /// copy shares lists and other reference objects with the original, since Clone re-points
        /// only Object and Object[] fields. Unity copies serialized fields only and gives each copy
        /// its own lists.
        /// </summary>
        internal virtual Component Copy() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled { get => on; set { if (on == value) return; on = value; Engine.Refresh(gameObject); } }
        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal object waitFor;
        internal bool done;
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, live;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The coroutine starts even when this behaviour's object is inactive, where Unity
            // refuses to start it and logs an error.
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            Engine.coroutines.Add(c);
            Engine.Step(c); // Unity runs a coroutine up to its first yield at once.
            return c;
        }
        public void StopAllCoroutines() { foreach (var c in Engine.coroutines) if (c.owner == this) c.done = true; }
        public void Invoke(string methodName, float time) => Engine.invokes.Add((this, methodName, Time.time + time));
        public void CancelInvoke(string methodName) => Engine.invokes.RemoveAll(i => i.target == this && i.method == methodName);

        internal override Component Copy()
        {
            var c = (MonoBehaviour)base.Copy();
            c.awoken = c.started = c.live = false;
            return c;
        }
    }

    public static class Time
    {
        // A fixed frame step of 1/60 s.
        public const float step = 1f / 60f;
        public static float time { get; internal set; }
        public static float deltaTime => step;
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => step;
    }

    public static class Engine
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(MonoBehaviour target, string method, float at)> invokes = new List<(MonoBehaviour, string, float)>();
        internal static readonly List<(Object obj, float at)> destroys = new List<(Object, float)>();
        internal static string pendingScene;

        internal static IEnumerable<T> Find<T>(bool includeInactive, bool includeAssets) where T : Object =>
            all.ToArray().Where(g => !g.destroyed && (includeAssets || g.scene.IsValid()) && (includeInactive || g.activeInHierarchy))
                .SelectMany(g => g.comps.Cast<Object>().Prepend(g)).OfType<T>();

        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static MethodInfo Message(Type t, string name)
        {
            if (messages.TryGetValue((t, name), out var m)) return m;
            for (var b = t; b != null && m == null; b = b.BaseType)
                m = b.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(t, name)] = m;
        }

        internal static void Send(MonoBehaviour mb, string name)
        {
            var m = Message(mb.GetType(), name);
            if (m == null) return;
            try
            {
                // The return value is dropped, so a Start or other message written as an
                // IEnumerator never runs as a coroutine, as it would in Unity.
                m.Invoke(mb, null);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
        }

        // Brings each behaviour under go in line with its object's activity: Awake and OnEnable
        // when it becomes active and enabled, OnDisable when it stops. Prefab assets stay asleep.
        internal static void Refresh(GameObject go)
        {
            if (go.destroyed || !go.scene.IsValid()) return;
            foreach (var g in go.Walk(true).ToArray())
                foreach (var mb in g.comps.OfType<MonoBehaviour>().ToArray())
                {
                    if (mb.destroyed) continue;
                    bool active = g.activeInHierarchy;
                    if (active && !mb.awoken) { mb.awoken = true; Send(mb, "Awake"); }
                    bool on = active && mb.enabled && !mb.destroyed;
                    if (on && !mb.live) { mb.live = true; Send(mb, "OnEnable"); }
                    else if (!on && mb.live)
                    {
                        mb.live = false;
                        mb.StopAllCoroutines(); // Unity stops coroutines of a deactivated object.
                        Send(mb, "OnDisable");
                    }
                }
        }

        internal static Dictionary<Object, Object> Clone(GameObject src, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            // The root copy keeps the source's name, whereas Unity's Instantiate appends "(Clone)"
            // to it.
            var root = CloneTree(src, map);
            root.transform.Reparent(parent, worldPositionStays);
            // References inside the copied tree are pointed at the copies.
            foreach (var c in map.Values.OfType<Component>())
                for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var v = f.GetValue(c);
                        if (v is Object o && map.TryGetValue(o, out var n)) f.SetValue(c, n);
                        else if (v is Object[] arr)
                        {
                            var copy = (Object[])arr.Clone();
                            for (int i = 0; i < copy.Length; i++)
                                if (copy[i] != null && map.TryGetValue(copy[i], out var m)) copy[i] = m;
                            f.SetValue(c, copy);
                        }
                    }
            Refresh(root);
            return map;
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes)
            { activeSelf = src.activeSelf, layer = src.layer, tag = src.tag };
            go.transform.CopyFrom(src.transform);
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (var c in src.comps.Skip(1))
            {
                var copy = c.Copy();
                copy.gameObject = go;
                go.comps.Add(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform.children)
                CloneTree(child.gameObject, map).transform.Reparent(go.transform, false);
            return go;
        }

        /// <summary>
        /// Destroying a Transform here destroys its whole GameObject, where Unity refuses and logs
        /// an error.
        /// </summary>
        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (var g in go.Walk(true).Reverse().ToArray())
                {
                    foreach (var c in g.comps.ToArray()) Retire(c);
                    g.destroyed = true;
                    all.Remove(g);
                }
                go.transform.Reparent(null, false);
            }
            else if (o is Transform t) DestroyNow(t.gameObject);
            else if (o is Component c) { Retire(c); c.gameObject.comps.Remove(c); }
            else o.destroyed = true;
        }

        static void Retire(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.live) { mb.live = false; Send(mb, "OnDisable"); }
                mb.StopAllCoroutines();
                if (mb.awoken) Send(mb, "OnDestroy");
            }
            c.destroyed = true;
        }

        internal static void Step(Coroutine c)
        {
            c.waitFor = null;
            try
            {
                while (c.stack.Count > 0 && !c.done)
                {
                    var top = c.stack.Peek();
                    if (!top.MoveNext()) { c.stack.Pop(); continue; }
                    if (top.Current is IEnumerator nested) { c.stack.Push(nested); continue; }
                    // Any other yielded value, including a Coroutine returned by StartCoroutine,
                    // waits just one frame here, unless it is an AsyncOperation that is not done.
                    // Unity instead waits for a yielded Coroutine to finish.
                    c.waitFor = top.Current;
                    return;
                }
            }
            catch (Exception ex) { Debug.LogException(ex); }
            c.done = true;
        }

        static IEnumerable<MonoBehaviour> Live() =>
            all.ToArray().Where(g => g.activeInHierarchy && g.scene.IsValid()).SelectMany(g => g.comps.OfType<MonoBehaviour>().ToArray());

        // One frame of the game.
        public static void Frame()
        {
            Time.time += Time.step;
            foreach (var mb in Live().ToArray())
                if (mb.live && !mb.started) { mb.started = true; Send(mb, "Start"); }
            foreach (var mb in Live().ToArray()) if (mb.live && mb.started) Send(mb, "Update");
            foreach (var c in coroutines.ToArray())
            {
                bool waiting = c.waitFor is AsyncOperation op && !op.isDone;
                if (!c.done && !waiting && c.owner) Step(c);
            }
            coroutines.RemoveAll(c => c.done || !c.owner);
            foreach (var i in invokes.ToArray())
            {
                if (i.at > Time.time || !invokes.Remove(i) || !i.target || !i.target.isActiveAndEnabled) continue;
                Send(i.target, i.method);
            }
            foreach (var mb in Live().ToArray()) if (mb.live && mb.started) Send(mb, "LateUpdate");
            foreach (var d in destroys.ToArray())
                if (d.at <= Time.time) { destroys.Remove(d); DestroyNow(d.obj); }
            if (pendingScene != null) LoadNow();
        }

        static void LoadNow()
        {
            var name = pendingScene;
            pendingScene = null;
            var old = Scene.active.handle;
            foreach (var g in all.ToArray()) if (g.sceneHandle == old && g.transform.parent == null) DestroyNow(g);
            Scene.active = new Scene(Scene.active.handle + 1, name);
            SceneManager.Content?.Invoke(name);
            SceneManager.Loaded(Scene.active);
        }
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine("[Unity] " + m);
        public static void LogException(Exception e) => Console.WriteLine("[Unity] Exception: " + e);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 a, T1 b);

    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction a) => calls.Add(a);
        public void Invoke() { foreach (var a in calls.ToArray()) a(); }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal const int Lasting = -1;
        internal static Scene active = new Scene(1, "Boot");
        internal readonly int handle;
        public string name { get; }
        internal Scene(int handle, string name) { this.handle = handle; this.name = name; }
        internal static Scene Of(int handle) =>
            handle == active.handle ? active : handle == Lasting ? new Scene(Lasting, "DontDestroyOnLoad") : new Scene(handle, "");
        public bool IsValid() => handle != 0;
        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return Engine.all.Where(g => g.sceneHandle == h && g.transform.parent == null).ToArray();
        }
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        // The stand-in's scene content: the game's stand-in builds each scene by name.
        public static Action<string> Content;
        public static Scene GetActiveScene() => Scene.active;
        // Loads at the end of the frame, as Unity does.
        public static void LoadScene(string sceneName) => Engine.pendingScene = sceneName;
        internal static void Loaded(Scene s) => sceneLoaded?.Invoke(s, LoadSceneMode.Single);
    }
}
