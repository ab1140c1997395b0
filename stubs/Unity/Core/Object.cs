// Stand-in for the Unity engine (UnityEngine): Object with Unity's null rule, Destroy, Instantiate, Find.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int s_NextId;

        int m_InstanceID;
        string m_Name = "";
        internal bool m_Destroyed;

        public Object()
        {
            m_InstanceID = ++s_NextId;
            if (!(this is GameObject) && !(this is Component)) EngineLoop.RegisterLoose(this);
        }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) { m_Name = value ?? ""; }

        public int GetInstanceID() => m_InstanceID;

        static bool IsAlive(Object o) => !(o is null) && !o.m_Destroyed;

        // Unity's rule: a destroyed object compares equal to null.
        static bool Same(Object x, Object y)
        {
            bool xNull = x is null, yNull = y is null;
            if (xNull && yNull) return true;
            if (yNull) return !IsAlive(x);
            if (xNull) return !IsAlive(y);
            return x.m_InstanceID == y.m_InstanceID;
        }

        public static bool operator ==(Object x, Object y) => Same(x, y);
        public static bool operator !=(Object x, Object y) => !Same(x, y);
        public static implicit operator bool(Object exists) => IsAlive(exists);

        public override bool Equals(object other)
        {
            if (other is Object o) return Same(this, o);
            return other == null && !IsAlive(this);
        }

        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Destroyed at the end of the current frame (see EngineLoop.Frame).</summary>
        public static void Destroy(Object obj)
        {
            if (IsAlive(obj)) EngineLoop.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsAlive(obj)) EngineLoop.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!IsAlive(go)) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.m_DontDestroy = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Clone(original, parent, worldPositionStays, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Clone(original, null, false, (position, rotation));

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            Clone(original, parent, false, (position, rotation));

        /// <summary>The first live object of type T on an active GameObject in a scene.</summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var o in EngineLoop.AllObjects(false)) if (o is T t) return t;
            return null;
        }

        /// <summary>All live objects of type T on active GameObjects in scenes (no assets, nothing inactive).</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in EngineLoop.AllObjects(false)) if (o is T t) list.Add(t);
            return list.ToArray();
        }

        // ---- Instantiate ----

        internal Object CloneShallow()
        {
            var c = (Object)MemberwiseClone();
            c.m_InstanceID = ++s_NextId;
            c.m_Destroyed = false;
            return c;
        }

        static T Clone<T>(T original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? pose) where T : Object
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // MemberwiseClone shares every reference-type field, so lists and arrays stay
                // shared with the original; Unity's Instantiate gives the copy its own serialized
                // arrays and lists.
                var copy = original.CloneShallow();
                copy.m_Name = original.name + "(Clone)";
                EngineLoop.RegisterLoose(copy);
                return (T)copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var srcList = new List<GameObject>();
            Collect(srcGo.transform, srcList);
            var newList = new List<GameObject>();
            foreach (var sg in srcList)
            {
                var ng = GameObject.Bare(sg);
                map[sg] = ng;
                newList.Add(ng);
                foreach (var c in sg.m_Components)
                {
                    // This is a shallow copy. Remap later copies only arrays and List<T> of Object
                    // elements, so other arrays, lists and reference fields stay shared with the
                    // source component, whereas Unity's Instantiate gives the clone its own copies
                    // of serialized arrays and lists.
                    var nc = (Component)c.CloneShallow();
                    nc.ResetForClone(ng);
                    ng.m_Components.Add(nc);
                    map[c] = nc;
                }
            }
            foreach (var sg in srcList)
            {
                if (sg == srcGo) continue;
                var nt = (Transform)map[sg.transform];
                var np = (Transform)map[sg.transform.m_Parent];
                nt.m_Parent = np;
                np.m_Children.Add(nt);
            }
            foreach (var ng in newList)
                foreach (var c in ng.m_Components) Remap(c, map);

            var root = newList[0];
            root.SetName(srcGo.name + "(Clone)");
            Transform rt = root.transform;
            Vector3 wp = srcGo.transform.position;
            Quaternion wr = srcGo.transform.rotation;
            if (parent != null)
            {
                rt.m_Parent = parent;
                parent.m_Children.Add(rt);
            }
            if (pose.HasValue) rt.SetPositionAndRotation(pose.Value.Item1, pose.Value.Item2);
            else if (parent != null && worldPositionStays) rt.SetPositionAndRotation(wp, wr);

            foreach (var ng in newList)
            {
                EngineLoop.Register(ng);
                foreach (var c in ng.m_Components)
                    if (c is MonoBehaviour mb) EngineLoop.Register(mb);
            }
            foreach (var ng in newList)
                foreach (var c in ng.m_Components.ToArray())
                    if (c is MonoBehaviour mb && IsAlive(mb)) mb.Sync();

            if (original is GameObject) return (T)(Object)root;
            return (T)map[original];
        }

        static void Collect(Transform t, List<GameObject> into)
        {
            into.Add(t.gameObject);
            foreach (var c in t.m_Children) Collect(c, into);
        }

        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        // Fields of user and stand-in component types (not the engine's own bookkeeping fields).
        static FieldInfo[] FieldsOf(Type type)
        {
            if (s_Fields.TryGetValue(type, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                 && t != typeof(MonoBehaviour) && t != typeof(Transform) && t != typeof(RectTransform); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return s_Fields[type] = list.ToArray();
        }

        // Re-point references to objects inside the copied tree to their copies; events start empty,
        // as runtime listeners are not copied by the engine.
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            foreach (var f in FieldsOf(c.GetType()))
            {
                object v = f.GetValue(c);
                if (v == null) continue;
                if (v is Object o)
                {
                    if (map.TryGetValue(o, out var n)) f.SetValue(c, n);
                }
                else if (v is ICopiedFresh fresh)
                {
                    f.SetValue(c, fresh.Fresh());
                }
                else if (v is Array arr && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
                {
                    var na = (Array)arr.Clone();
                    for (int i = 0; i < na.Length; i++)
                        if (na.GetValue(i) is Object e && map.TryGetValue(e, out var n)) na.SetValue(n, i);
                    f.SetValue(c, na);
                }
                else if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>)
                         && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
                {
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in list) nl.Add(e is Object eo && map.TryGetValue(eo, out var n) ? n : e);
                    f.SetValue(c, nl);
                }
            }
        }
    }

    /// <summary>Stand-in-only: a field value that Instantiate replaces with a fresh one instead of sharing.</summary>
    internal interface ICopiedFresh
    {
        object Fresh();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var o = (ScriptableObject)Activator.CreateInstance(type, true);
            o.SetName("");
            return o;
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Builtin = new Dictionary<string, Object>();

        /// <summary>The engine's built-in assets: the fonts "Arial.ttf" and "LegacyRuntime.ttf".</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font) || (path != "Arial.ttf" && path != "LegacyRuntime.ttf"))
                throw new ArgumentException(path + " is not a valid built-in resource.");
            if (!s_Builtin.TryGetValue(path, out var o) || o == null)
                s_Builtin[path] = o = new Font(path.Substring(0, path.Length - 4));
            return (T)o;
        }

        /// <summary>Every live object of type T: scene objects, inactive ones and assets.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in EngineLoop.AllObjects(true)) if (o is T t) list.Add(t);
            return list.ToArray();
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    /// <summary>Marks a private field the editor shows and saves; no effect in the stand-in.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;
        public Type m_Type2;

        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3)
        {
            m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3;
        }
    }
}
