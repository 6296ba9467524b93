// Stands in for Unity's object model and player loop: Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour (Awake on AddComponent, Start before the first Update, Update, coroutines, LateUpdate, OnGUI,
// OnApplicationQuit, OnDestroy), yield instructions, Time, Screen, Resources, Cursor.
// EngineHost is the part the game host drives: one call runs one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool Destroyed;
        private static int _nextId;
        private readonly int _id = System.Threading.Interlocked.Increment(ref _nextId);
        private string _name;
        public virtual string name { get => _name ?? ""; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        // Like the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.Destroyed, bn = b is null || b.Destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.Destroyed;
        public override bool Equals(object o) => o is Object u ? this == u : o == null && Destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t)
        {
            if (o is null || o.Destroyed) return;
            EngineHost.DestroyAt(o, t <= 0 ? -1 : Time.time + t);
        }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which keeps the object alive across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static Object FindObjectOfType(Type t) => EngineHost.AllComponents().FirstOrDefault(t.IsInstanceOfType);
        /// <summary>
        /// Also returns components of inactive game objects, unlike Unity, which skips them by
        /// default. It searches components only, so asking for GameObject gives nothing, while
        /// Unity would return the active game objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => EngineHost.AllComponents().OfType<T>().ToArray();
    }

    [Flags] public enum HideFlags { None = 0, DontSave = 52 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            EngineHost.Objects.Add(this);
            foreach (var t in components) AddComponent(t);
        }
        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted here, unlike Unity, which throws when the tag is not defined in
        /// the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool v)
        {
            if (_active == v) return;
            _active = v;
            // Only this object's own behaviours get ActiveChanged. Behaviours on child objects get
            // no OnEnable or OnDisable, unlike Unity, which passes activation changes down the
            // hierarchy.
            foreach (var b in Components.OfType<Behaviour>().ToArray()) b.ActiveChanged();
        }

        private void Attach(Component c) { c.gameObject = this; Components.Add(c); }

        // A UI graphic needs a RectTransform in place of the plain one: same place, parent and children.
        private void UseRectTransform()
        {
            var old = transform;
            var rt = new RectTransform { gameObject = this, localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
            old.MoveTo(rt);
            Components[Components.IndexOf(old)] = rt;
            transform = rt;
            old.Destroyed = true;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            if (typeof(UI.Graphic).IsAssignableFrom(t) && !(transform is RectTransform)) UseRectTransform();
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            if (c is MonoBehaviour mb) mb.Created();
            return c;
        }
        public T GetComponent<T>() => Components.Where(c => !c.Destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => Components.FirstOrDefault(c => !c.Destroyed && t.IsInstanceOfType(c));
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => _parent; set => SetParent(value); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position; Quaternion wr = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            // Only world position and rotation are kept on reparenting. Local scale is left as it
            // was, while Unity also adjusts it so the world scale stays the same.
            if (worldPositionStays) { position = wp; rotation = wr; }
        }
        internal void MoveTo(Transform t)
        {
            t._parent = _parent;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(this)] = t;
            foreach (var ch in Children) { ch._parent = t; t.Children.Add(ch); }
            Children.Clear(); _parent = null;
        }
        public Matrix4x4 localToWorldMatrix => (_parent == null ? Matrix4x4.identity : _parent.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 l = _parent == null ? p : _parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (l - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled { get => _enabled; set { if (_enabled == value) return; _enabled = value; ActiveChanged(); } }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
        internal virtual void ActiveChanged() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started, Awoken, WasEnabled;
        internal readonly List<Coroutine> Routines = new List<Coroutine>();

        internal void Created()
        {
            if (!gameObject.activeInHierarchy) return;
            Awoken = true;
            EngineHost.Call(this, "Awake");
            ActiveChanged();
        }
        internal override void ActiveChanged()
        {
            bool on = isActiveAndEnabled && !Destroyed;
            if (on && !Awoken) { Awoken = true; EngineHost.Call(this, "Awake"); }
            if (on == WasEnabled) return;
            WasEnabled = on;
            EngineHost.Call(this, on ? "OnEnable" : "OnDisable");
            // Coroutines end with the object's deactivation, not with the behaviour's own enabled flag.
            if (!gameObject.activeInHierarchy) Routines.Clear();
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            Routines.Add(c);
            c.Step();
            return c;
        }
        public void StopCoroutine(Coroutine c) { if (c != null) { c.Done = true; Routines.Remove(c); } }
        public void StopCoroutine(IEnumerator e) { foreach (var c in Routines.Where(c => c.Root == e).ToList()) StopCoroutine(c); }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float Seconds; public WaitForSeconds(float s) { Seconds = s; } }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _until;
        public WaitForSecondsRealtime(float s) { _until = Time.realtimeSinceStartup + s; }
        public override bool keepWaiting => Time.realtimeSinceStartup < _until;
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
        public virtual float progress => isDone ? 1f : 0f;
        internal void Finish() { isDone = true; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Root;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _wait;
        private float _until;
        internal bool Done;
        internal int LastFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator root) { Owner = owner; Root = root; if (root != null) _stack.Push(root); else Done = true; }

        private bool Waiting()
        {
            switch (_wait)
            {
                case null: return false;
                case WaitForSeconds _: return Time.time < _until;
                case Coroutine c: return !c.Done;
                case AsyncOperation op: return !op.isDone;
                default: return false;
            }
        }

        // Runs until the next yield that must wait, as the engine does once per frame.
        internal void Step()
        {
            if (Done || Waiting()) return;
            LastFrame = Time.frameCount;
            _wait = null;
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { EngineHost.Log("Error", e); Finish(); return; }
                if (!more) { _stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { _stack.Push(nested); continue; }
                if (y is WaitForSeconds w) { _until = Time.time + w.Seconds; _wait = w; return; }
                _wait = y;
                return;
            }
            Finish();
        }
        private void Finish() { Done = true; Owner.Routines.Remove(this); }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        internal static float realtimeSinceStartup => (float)EngineHost.Clock.Elapsed.TotalSeconds;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed values that any code may set, unlike Unity, where width and height are read-only
        /// and report the real window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    /// <summary>Only named (AudioProbe aliases it against System.Diagnostics.Debug); nothing calls it.</summary>
    public static class Debug { }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineHost.Assets.OfType<T>().Where(o => !o.Destroyed)
            .Concat(EngineHost.AllComponents().OfType<T>()).Distinct().ToArray();
        /// <summary>
        /// Returns an operation that is already finished and frees nothing, unlike Unity, which
        /// unloads unreferenced assets over a later frame.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Finish(); return op; }
    }

    /// <summary>The engine side the game host drives: frames, quit, and the hooks the other stand-in files use.</summary>
    public static class EngineHost
    {
        internal static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> Assets = new List<Object>();
        private static readonly List<(Object obj, float at)> Doomed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        private static float _lastReal;
        /// <summary>Where engine logs (Debug.Log, exceptions in callbacks) go; the host may replace it.</summary>
        public static Action<string, object> LogSink = (level, m) => Console.WriteLine($"[{level,-7}:   Unity] {m}");

        internal static void Log(string level, object m) => LogSink(level, m);

        private static readonly System.Collections.Concurrent.ConcurrentQueue<Action> Posted = new System.Collections.Concurrent.ConcurrentQueue<Action>();
        /// <summary>Runs work from another thread on the main thread, at the start of the next frame.</summary>
        internal static void Post(Action a) => Posted.Enqueue(a);

        internal static object Call(MonoBehaviour mb, string method)
        {
            var key = (mb.GetType(), method);
            if (!Methods.TryGetValue(key, out var mi))
            {
                for (var t = mb.GetType(); t != null && mi == null; t = t.BaseType)
                    mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = mi;
            }
            if (mi == null) return null;
            try { return mi.Invoke(mb, null); }
            catch (TargetInvocationException e) { Log("Error", e.InnerException); return null; }
        }

        internal static IEnumerable<Component> AllComponents() =>
            Objects.Where(g => !g.Destroyed).SelectMany(g => g.Components).Where(c => !c.Destroyed).ToList();

        internal static List<MonoBehaviour> Live(bool enabledOnly = true) =>
            Objects.Where(g => !g.Destroyed && g.activeInHierarchy).SelectMany(g => g.Components).OfType<MonoBehaviour>()
                   .Where(b => !b.Destroyed && (!enabledOnly || b.enabled)).ToList();

        /// <summary>Calls a message on every live behaviour (OnGUI, OnApplicationQuit, ...).</summary>
        internal static void Broadcast(string method) { foreach (var b in Live()) if (!b.Destroyed) Call(b, method); }

        internal static void DestroyAt(Object o, float at) { if (!Doomed.Any(d => ReferenceEquals(d.obj, o))) Doomed.Add((o, at)); }

        internal static void DestroyNow(Object o)
        {
            if (o.Destroyed) return;
            if (o is GameObject g)
            {
                foreach (var ch in g.transform.Children.ToList()) DestroyNow(ch.gameObject);
                foreach (var c in g.Components.Where(c => !(c is Transform)).ToList()) DestroyNow(c);
                g.Destroyed = g.transform.Destroyed = true;
                g.transform.parent?.Children.Remove(g.transform);
                Objects.Remove(g);
                return;
            }
            if (o is MonoBehaviour mb)
            {
                if (mb.WasEnabled) { mb.WasEnabled = false; Call(mb, "OnDisable"); }
                if (mb.Awoken) Call(mb, "OnDestroy");
                mb.Routines.Clear();
            }
            if (o is Transform t && !t.gameObject.Destroyed) { DestroyNow(t.gameObject); return; }
            o.Destroyed = true;
            Assets.Remove(o);
            (o as Component)?.gameObject?.Components.Remove((Component)o);
        }

        /// <summary>Runs one frame: time, input, Start, Update, coroutines, LateUpdate, OnGUI, end of frame, destroys.</summary>
        public static void Frame()
        {
            float now = Time.realtimeSinceStartup;
            float dt = Time.frameCount == 0 ? 1f / 60f : Math.Min(now - _lastReal, 1f / 3f);
            _lastReal = now;
            Time.frameCount++;
            Time.unscaledDeltaTime = dt; Time.unscaledTime += dt;
            Time.deltaTime = dt * Time.timeScale; Time.time += Time.deltaTime;

            while (Posted.TryDequeue(out var a)) { try { a(); } catch (Exception e) { Log("Error", e); } }
            HostInput.Apply();
            foreach (var b in Live()) if (!b.Started && !b.Destroyed) { b.Started = true; if (EngineHost.Call(b, "Start") is IEnumerator e) b.StartCoroutine(e); }
            // FixedUpdate is never sent in this frame loop, unlike Unity, which calls it on its
            // fixed timestep before Update.
            foreach (var b in Live()) if (b.Started && !b.Destroyed) Call(b, "Update");
            foreach (var b in Live(false)) foreach (var c in b.Routines.ToList()) if (!b.Destroyed && c.LastFrame != Time.frameCount) c.Step();
            foreach (var b in Live()) if (b.Started && !b.Destroyed) Call(b, "LateUpdate");
            TMPro.TMP_Text.UpdateDirty();
            GUI.RunFrame();
            foreach (var d in Doomed.ToList())
                if (d.at < 0 || Time.time >= d.at) { Doomed.Remove(d); DestroyNow(d.obj); }
        }

        /// <summary>Quitting as the engine does it: OnApplicationQuit on every behaviour, then every object destroyed.</summary>
        public static void Quit()
        {
            Broadcast("OnApplicationQuit");
            foreach (var g in Objects.ToList()) DestroyNow(g);
        }
    }
}
