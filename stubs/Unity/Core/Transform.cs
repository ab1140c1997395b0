// Stand-in for the Unity engine (UnityEngine): Transform hierarchy and RectTransform layout data.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        protected Transform() { }

        internal override void ResetForClone(GameObject owner)
        {
            base.ResetForClone(owner);
            m_Parent = null;
            m_Children = new List<Transform>();
        }

        // RectTransform derives its local position and (on a root canvas) its scale from layout data.
        internal virtual Vector3 LocalPos { get => m_LocalPosition; set => m_LocalPosition = value; }
        internal virtual Vector3 LocalScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                var t = this;
                while (t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        /// <summary>
        /// This walks a copy of the child list taken when enumeration starts, while Unity's
        /// enumerator reads children by index from the live list.
        /// </summary>
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is null || p.m_Destroyed) p = null;
            if (p == m_Parent && p != null) return;
            for (var a = p; a != null; a = a.m_Parent)
                if (ReferenceEquals(a, this))
                {
                    Debug.LogError("Cannot set the parent of " + name + " to itself or to one of its children.");
                    return;
                }
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            var go = gameObject;
            var oldRoot = go.Root;
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = p;
            if (p != null)
            {
                p.m_Children.Add(this);
                go.m_DontDestroy = false;
                go.m_Asset = false;
            }
            else if (!ReferenceEquals(oldRoot, go))
            {
                go.m_DontDestroy = oldRoot.m_DontDestroy;
                go.m_Asset = oldRoot.m_Asset;
                EngineLoop.MoveToEnd(go);
            }
            if (worldPositionStays)
            {
                rotation = wr;
                position = wp;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                LocalScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            go.SyncTree();
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.m_Children)
                    if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.m_Parent)
                if (t == parent) return true;
            return false;
        }

        public int GetSiblingIndex() =>
            m_Parent != null ? m_Parent.m_Children.IndexOf(this) : EngineLoop.RootIndex(gameObject);

        public void SetSiblingIndex(int index)
        {
            if (m_Parent == null)
            {
                // For a root object, only an index at or past the last root moves it to the end of
                // EngineLoop.Roots, and any other index leaves the order unchanged; Unity places
                // root objects at any index in the scene.
                if (index >= EngineLoop.Roots.Count - 1) EngineLoop.MoveToEnd(gameObject);
                return;
            }
            var list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling()
        {
            if (m_Parent != null) SetSiblingIndex(0);
        }

        public Vector3 localPosition { get => LocalPos; set => LocalPos = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = Quaternion.Normalize(value); }
        public Vector3 localScale { get => LocalScale; set => LocalScale = value; }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => m_LocalRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => m_Parent == null ? LocalPos : m_Parent.TransformPoint(LocalPos);
            set => LocalPos = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => m_LocalRotation = Quaternion.Normalize(m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value);
        }

        public Vector3 lossyScale => m_Parent == null ? LocalScale : Vector3.Scale(m_Parent.lossyScale, LocalScale);

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = LocalPos + m_LocalRotation * Vector3.Scale(LocalScale, p);
            return m_Parent == null ? local : m_Parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = m_Parent == null ? p : m_Parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(m_LocalRotation) * (local - LocalPos);
            Vector3 s = LocalScale;
            return new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        // AddComponent<RectTransform> (or a component that requires one) replaces the plain Transform.
        internal static void SwapToRect(Transform old)
        {
            var go = old.gameObject;
            var rt = (RectTransform)Activator.CreateInstance(typeof(RectTransform), true);
            rt.m_GameObject = go;
            rt.m_Parent = old.m_Parent;
            rt.m_Children = old.m_Children;
            rt.m_LocalRotation = old.m_LocalRotation;
            rt.m_LocalScale = old.m_LocalScale;
            rt.m_LocalPosition = new Vector3(0f, 0f, old.m_LocalPosition.z);
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
            foreach (var c in rt.m_Children) c.m_Parent = rt;
            go.m_Components[0] = rt;
            old.m_Destroyed = true;
        }
    }

    public sealed class RectTransform : Transform
    {
        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchoredPosition;
        Vector2 m_SizeDelta = new Vector2(100f, 100f);
        Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        RectTransform() { }

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 d = value - offsetMin;
                m_SizeDelta -= d;
                m_AnchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 d = value - offsetMax;
                m_SizeDelta += d;
                m_AnchoredPosition += Vector2.Scale(d, m_Pivot);
            }
        }

        RectTransform ParentRect => m_Parent as RectTransform;

        // A root RectTransform is a canvas covering the screen, scaled by the canvas's scale factor.
        float RootScale
        {
            get
            {
                foreach (var c in gameObject.m_Components)
                    if (c is ICanvasScale cs && !c.m_Destroyed) return cs.CanvasScale;
                return 1f;
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size;
                var p = ParentRect;
                // With no RectTransform parent, the rect always spans the fixed screen divided by
                // the canvas scale and ignores sizeDelta, even for a world-space canvas or with no
                // canvas, where Unity uses sizeDelta.
                if (p == null) size = new Vector2(Screen.width, Screen.height) / RootScale;
                else size = Vector2.Scale(p.rect.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        Vector2 AnchorReference
        {
            get
            {
                var p = ParentRect;
                if (p == null) return Vector2.Scale(new Vector2(Screen.width, Screen.height), m_Pivot);
                Rect pr = p.rect;
                Vector2 a = new Vector2(m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x,
                                        m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y);
                return pr.position + Vector2.Scale(pr.size, a);
            }
        }

        internal override Vector3 LocalPos
        {
            get
            {
                Vector2 p = AnchorReference + (ParentRect == null ? Vector2.zero : m_AnchoredPosition);
                return new Vector3(p.x, p.y, m_LocalPosition.z);
            }
            set
            {
                // On a root, x and y are dropped and only z is kept, because the getter always
                // places a root at screen size times pivot; Unity lets a world-space canvas be
                // moved freely.
                if (ParentRect != null) m_AnchoredPosition = (Vector2)value - AnchorReference;
                m_LocalPosition.z = value.z;
            }
        }

        internal override Vector3 LocalScale
        {
            get
            {
                // A root reports the canvas scale, which is 1 for world space or with no canvas,
                // and never the scale last set; Unity lets a world-space canvas be scaled freely.
                if (ParentRect != null) return m_LocalScale;
                float s = RootScale;
                return new Vector3(s, s, s);
            }
            set => m_LocalScale = value;
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // Unity logs an error and returns when the array is null or has fewer than four slots,
            // but here such an array throws.
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    /// <summary>Stand-in-only: a component (Canvas) that gives a root RectTransform its scale.</summary>
    internal interface ICanvasScale
    {
        float CanvasScale { get; }
    }
}
