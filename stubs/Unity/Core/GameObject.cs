// Stand-in for the Unity engine (UnityEngine): GameObject, Component, Behaviour, MonoBehaviour, Scene.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_Asset;        // on a root: a prefab asset, in no scene
        internal bool m_DontDestroy;  // on a root: in the DontDestroyOnLoad scene

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            SetName(name);
            var t = (Transform)Activator.CreateInstance(typeof(Transform), true);
            t.m_GameObject = this;
            m_Components.Add(t);
            EngineLoop.Register(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        GameObject(GameObject source, bool bare)
        {
            SetName(source.name);
            m_ActiveSelf = source.m_ActiveSelf;
            layer = source.layer;
            tag = source.tag;
        }

        // A copy of a GameObject's own settings, with no components and not yet registered (for Instantiate).
        internal static GameObject Bare(GameObject source) => new GameObject(source, true);

        public Transform transform => (Transform)m_Components[0];
        /// <summary>
        /// Any int is stored here, while Unity allows only layers 0 to 31 and reports an error for
        /// others.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag, while Unity reports an error when the tag is not
        /// defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// A tag that is not defined simply gives false in this stub, where Unity reports an error
        /// for it.
        /// </summary>
        public bool CompareTag(string t) => tag == t;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (!m_ActiveSelf || m_Destroyed) return false;
                var p = transform.m_Parent;
                return p == null ? !m_Asset : p.gameObject.activeInHierarchy;
            }
        }

        internal GameObject Root
        {
            get
            {
                var t = transform;
                while (t.m_Parent != null) t = t.m_Parent;
                return t.gameObject;
            }
        }

        internal bool IsAsset => Root.m_Asset;

        public Scene scene
        {
            get
            {
                var r = Root;
                if (r.m_Asset) return default;
                return r.m_DontDestroy ? SceneManager.s_DontDestroy : SceneManager.s_Active;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            SyncTree();
        }

        // Brings every behaviour below (and on) this object in line with its active and enabled state.
        internal void SyncTree()
        {
            foreach (var c in m_Components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_Destroyed) mb.Sync();
            foreach (var child in transform.m_Children.ToArray())
                if (!child.m_Destroyed) child.gameObject.SyncTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            if (typeof(RectTransform).IsAssignableFrom(componentType))
            {
                if (!(transform is RectTransform)) Transform.SwapToRect(transform);
                return transform;
            }
            // Only RequireComponent is honoured here; DisallowMultipleComponent is never checked,
            // so a second copy is added where Unity refuses one.
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);

            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is MonoBehaviour mb)
            {
                EngineLoop.Register(mb);
                mb.Sync();
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Gather(transform, includeInactive, list, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Gather(transform, includeInactive, list, false);
            return list.ToArray();
        }

        static bool Gather<T>(Transform t, bool includeInactive, List<T> into, bool firstOnly)
        {
            var go = t.gameObject;
            if (!includeInactive && !go.activeInHierarchy) return false;
            foreach (var c in go.m_Components)
                if (c is T x && !c.m_Destroyed)
                {
                    into.Add(x);
                    if (firstOnly) return true;
                }
            foreach (var child in t.m_Children)
                if (Gather(child, includeInactive, into, firstOnly) && firstOnly) return true;
            return false;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string t) => m_GameObject.tag == t;

        internal override string GetName() => m_GameObject != null ? m_GameObject.name : base.GetName();
        internal override void SetName(string value)
        {
            if (m_GameObject != null) m_GameObject.name = value;
            else base.SetName(value);
        }

        internal virtual void ResetForClone(GameObject owner) { m_GameObject = owner; }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && !m_Destroyed && m_GameObject != null) mb.Sync();
            }
        }

        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    /// <summary>
    /// Messages (Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy,
    /// OnAudioFilterRead) are found by name on the user's class, private or public, inherited, as Unity does;
    /// EngineLoop calls them.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;
        internal bool m_Live;   // OnEnable has run and OnDisable has not since

        internal override void ResetForClone(GameObject owner)
        {
            base.ResetForClone(owner);
            m_Awoken = m_Started = m_Live = false;
        }

        // Awake when the object first becomes active; OnEnable/OnDisable when "enabled and active" changes.
        internal void Sync()
        {
            var go = m_GameObject;
            bool active = go != null && go.activeInHierarchy;
            if (active && !m_Awoken)
            {
                m_Awoken = true;
                EngineLoop.Send(this, Message.Awake);
                if (m_Destroyed) return;
                active = go.activeInHierarchy;
            }
            bool want = active && enabled && !m_Destroyed;
            if (want && !m_Live)
            {
                m_Live = true;
                EngineLoop.Send(this, Message.OnEnable);
            }
            else if (!want && m_Live)
            {
                m_Live = false;
                EngineLoop.Send(this, Message.OnDisable);
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly int m_Handle;
        readonly string m_Name;

        internal Scene(int handle, string name) { m_Handle = handle; m_Name = name; }

        public int handle => m_Handle;
        public string name => m_Name;
        public bool isLoaded => m_Handle != 0;
        public bool IsValid() => m_Handle != 0;
    }

    public static class SceneManager
    {
        static int s_Handles = 1;
        internal static readonly Scene s_DontDestroy = new Scene(-1, "DontDestroyOnLoad");
        internal static Scene s_Active = new Scene(1, "Main");

        public static Scene GetActiveScene() => s_Active;

        /// <summary>Stand-in: at once destroys every scene root not kept by DontDestroyOnLoad and makes a new empty active scene.</summary>
        public static void LoadScene(string sceneName)
        {
            foreach (var go in EngineLoop.Roots)
                if (!go.m_DontDestroy) EngineLoop.DestroyNow(go);
            s_Active = new Scene(++s_Handles, sceneName);
        }
    }
}
