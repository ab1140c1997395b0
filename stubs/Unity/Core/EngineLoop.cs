// Stand-in for the Unity engine (UnityEngine): the player loop. EngineLoop is the stand-in's own class,
// not a Unity API: the host program and the tests drive the engine through it (Boot once, then Frame
// once a frame; SetKey/TypeText for the keyboard; Roots to walk what is on screen).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;

namespace UnityEngine
{
    internal enum Message { Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy }

    public static partial class EngineLoop
    {
        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Object> s_Loose = new List<Object>();
        static readonly List<Object> s_DestroyQueue = new List<Object>();
        static readonly HashSet<Object> s_Queued = new HashSet<Object>(ReferenceEqualityComparer.Instance);

        static readonly object s_Lock = new object();
        static List<(SendOrPostCallback, object)> s_Posted = new List<(SendOrPostCallback, object)>();
        static readonly List<(KeyCode, bool)> s_KeyEvents = new List<(KeyCode, bool)>();
        static readonly StringBuilder s_Typed = new StringBuilder();
        static Thread s_MainThread;
        static FrameContext s_Context;

        internal static double s_Time, s_UnscaledTime, s_FixedTime;
        internal static float s_DeltaTime, s_UnscaledDeltaTime;
        internal static int s_FrameCount;
        internal static bool s_InFixedUpdate;
        internal static Vector3 s_MousePosition;

        /// <summary>Set by Application.Quit; the host program stops when it sees it.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>
        /// Installs on the calling thread a SynchronizationContext whose Post/Send queue work for the start of
        /// the next Frame (Send from this thread runs at once). Safe to call again.
        /// </summary>
        public static void Boot()
        {
            s_MainThread = Thread.CurrentThread;
            s_Context ??= new FrameContext();
            SynchronizationContext.SetSynchronizationContext(s_Context);
        }

        /// <summary>
        /// One frame, in Unity's order: advance Time, run posted continuations, Start, FixedUpdate steps,
        /// Update, LateUpdate, the audio step, then destroy what Destroy marked.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            s_FrameCount++;
            s_UnscaledDeltaTime = deltaTime;
            s_UnscaledTime += deltaTime;
            s_DeltaTime = deltaTime * Time.timeScale;
            s_Time += s_DeltaTime;

            lock (s_Lock)
            {
                Input.BeginFrame(s_KeyEvents, s_Typed.ToString());
                s_KeyEvents.Clear();
                s_Typed.Clear();
            }
            RunPosted();

            // Behaviours added during this frame start on the next one.
            var snap = s_Behaviours.ToArray();
            foreach (var b in snap)
                if (b.m_Live && !b.m_Started && !b.m_Destroyed) StartBehaviour(b);

            float step = Time.fixedDeltaTime;
            while (step > 0f && s_FixedTime + step <= s_Time + 1e-7)
            {
                s_FixedTime += step;
                s_InFixedUpdate = true;
                try
                {
                    foreach (var b in snap)
                        if (b.m_Live && b.m_Started && !b.m_Destroyed) Send(b, Message.FixedUpdate);
                }
                finally { s_InFixedUpdate = false; }
            }

            foreach (var b in snap)
            {
                if (!b.m_Live || b.m_Destroyed) continue;
                if (!b.m_Started) StartBehaviour(b);
                if (b.m_Live && !b.m_Destroyed) Send(b, Message.Update);
            }
            foreach (var b in snap)
                if (b.m_Live && b.m_Started && !b.m_Destroyed) Send(b, Message.LateUpdate);

            AudioStep();
            ProcessDestroyQueue();
        }

        static partial void AudioStep();

        /// <summary>The live root GameObjects (scene and DontDestroyOnLoad ones), in creation order.</summary>
        public static IReadOnlyList<GameObject> Roots
        {
            get
            {
                var list = new List<GameObject>();
                foreach (var g in s_GameObjects)
                    if (!g.m_Destroyed && g.transform.m_Parent == null && !g.m_Asset) list.Add(g);
                return list;
            }
        }

        /// <summary>
        /// The key state Input reads; GetKeyDown/GetKeyUp are true during the one frame after the change.
        /// As in Unity, pressing Return or KeypadEnter also types '\n' and Backspace types '\b' into Input.inputString.
        /// </summary>
        public static void SetKey(KeyCode key, bool down)
        {
            lock (s_Lock)
            {
                s_KeyEvents.Add((key, down));
                if (down && (key == KeyCode.Return || key == KeyCode.KeypadEnter)) s_Typed.Append('\n');
                if (down && key == KeyCode.Backspace) s_Typed.Append('\b');
            }
        }

        /// <summary>Input.mousePosition (pixels from the bottom left); mouse buttons are the keys Mouse0..Mouse6.</summary>
        public static void SetMousePosition(Vector2 screenPoint) => s_MousePosition = screenPoint;

        /// <summary>Input.inputString for the next frame ('\b' backspace, '\n' or '\r' return).</summary>
        public static void TypeText(string s)
        {
            lock (s_Lock) s_Typed.Append(s);
        }

        /// <summary>
        /// Makes a root GameObject a prefab asset: in no scene (scene.IsValid() false), never active in the
        /// hierarchy so never updated, found by Resources.FindObjectsOfTypeAll; Instantiate of it makes a scene
        /// object. Mark it before adding behaviours, or they will have had Awake already. Returns go.
        /// </summary>
        public static GameObject MarkAsset(GameObject go)
        {
            if (go.transform.m_Parent != null) go.transform.SetParent(null, false);
            go.m_Asset = true;
            go.m_DontDestroy = false;
            go.SyncTree();
            return go;
        }

        // ---- registry ----

        internal static void Register(GameObject go) => s_GameObjects.Add(go);
        internal static void Register(MonoBehaviour mb) => s_Behaviours.Add(mb);
        internal static void RegisterLoose(Object o) => s_Loose.Add(o);

        internal static void MoveToEnd(GameObject go)
        {
            s_GameObjects.Remove(go);
            s_GameObjects.Add(go);
        }

        internal static int RootIndex(GameObject go)
        {
            var roots = Roots;
            for (int i = 0; i < roots.Count; i++) if (ReferenceEquals(roots[i], go)) return i;
            return 0;
        }

        // Scene objects (active ones only unless all), or with all also assets, inactive ones and loose objects.
        internal static IEnumerable<Object> AllObjects(bool all)
        {
            foreach (var g in s_GameObjects.ToArray())
            {
                if (g.m_Destroyed || (!all && !g.activeInHierarchy)) continue;
                yield return g;
                foreach (var c in g.m_Components.ToArray())
                    if (!c.m_Destroyed) yield return c;
            }
            if (!all) yield break;
            foreach (var o in s_Loose.ToArray())
                if (!o.m_Destroyed) yield return o;
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object o)
        {
            if (s_Queued.Add(o)) s_DestroyQueue.Add(o);
        }

        static void ProcessDestroyQueue()
        {
            while (s_DestroyQueue.Count > 0)
            {
                var batch = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                s_Queued.Clear();
                foreach (var o in batch)
                    if (!o.m_Destroyed) DestroyNow(o);
            }
            s_GameObjects.RemoveAll(g => g.m_Destroyed);
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            s_Loose.RemoveAll(o => o.m_Destroyed);
        }

        internal static void DestroyNow(Object o)
        {
            switch (o)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. Destroy the GameObject instead.");
                    break;
                case Component c:
                    if (c is MonoBehaviour mb) Retire(mb);
                    c.m_Destroyed = true;
                    c.m_GameObject?.m_Components.Remove(c);
                    break;
                default:
                    o.m_Destroyed = true;
                    break;
            }
        }

        static readonly HashSet<GameObject> s_Dying = new HashSet<GameObject>(ReferenceEqualityComparer.Instance);

        static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed || !s_Dying.Add(go)) return;
            try
            {
                var all = new List<GameObject>();
                Collect(go.transform, all);
                foreach (var g in all)
                    foreach (var c in g.m_Components.ToArray())
                        if (c is MonoBehaviour mb && mb.m_Live)
                        {
                            mb.m_Live = false;
                            Send(mb, Message.OnDisable);
                        }
                foreach (var g in all)
                    foreach (var c in g.m_Components.ToArray())
                        if (c is MonoBehaviour mb && !mb.m_Destroyed) Retire(mb);
                foreach (var g in all)
                {
                    foreach (var c in g.m_Components) c.m_Destroyed = true;
                    g.m_Destroyed = true;
                }
                var p = go.transform.m_Parent;
                if (p != null) p.m_Children.Remove(go.transform);
            }
            finally { s_Dying.Remove(go); }
        }

        static void Collect(Transform t, List<GameObject> into)
        {
            into.Add(t.gameObject);
            foreach (var c in t.m_Children.ToArray()) Collect(c, into);
        }

        // OnDisable if live, OnDestroy if it had Awake.
        static void Retire(MonoBehaviour mb)
        {
            if (mb.m_Live)
            {
                mb.m_Live = false;
                Send(mb, Message.OnDisable);
            }
            if (mb.m_Awoken)
            {
                mb.m_Awoken = false;
                Send(mb, Message.OnDestroy);
            }
        }

        // ---- messages ----

        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly object[] s_NoArgs = Array.Empty<object>();
        static readonly string[] s_MessageNames = Enum.GetNames(typeof(Message));

        internal static MethodInfo FindMessage(Type type, string name, Type[] args)
        {
            if (s_Methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                null, args, null);
            return s_Methods[(type, name)] = m;
        }

        static void StartBehaviour(MonoBehaviour b)
        {
            b.m_Started = true;
            Send(b, Message.Start);
        }

        internal static void Send(MonoBehaviour b, Message msg)
        {
            var m = FindMessage(b.GetType(), s_MessageNames[(int)msg], Type.EmptyTypes);
            if (m != null) Invoke(b, m, s_NoArgs);
        }

        // A message that throws is logged, as Unity does, and the loop goes on.
        internal static void Invoke(MonoBehaviour b, MethodInfo m, object[] args)
        {
            try { m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, args, null); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // ---- main-thread queue ----

        static void RunPosted()
        {
            List<(SendOrPostCallback, object)> work;
            lock (s_Lock)
            {
                work = s_Posted;
                s_Posted = new List<(SendOrPostCallback, object)>();
            }
            foreach (var (cb, state) in work)
            {
                try { cb(state); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        sealed class FrameContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                lock (s_Lock) s_Posted.Add((d, state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == s_MainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Exception error = null;
                Post(_ =>
                {
                    try { d(state); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                }, null);
                done.Wait();
                if (error != null) throw error;
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
