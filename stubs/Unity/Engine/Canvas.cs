// Stand-in for the Unity engine (UnityEngine): Canvas, CanvasGroup, fonts and text enums, RectTransformUtility.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour, ICanvasScale
    {
        float m_ScaleFactor = 1f;

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }

        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        /// <summary>On a root canvas with an enabled CanvasScaler, the scale the scaler gives for the fixed screen.</summary>
        public float scaleFactor
        {
            get
            {
                var scaler = GetComponent<UI.CanvasScaler>();
                if (isRootCanvas && scaler != null && scaler.enabled) return scaler.ScaleFor(Screen.width, Screen.height);
                return m_ScaleFactor;
            }
            set => m_ScaleFactor = value;
        }

        /// <summary>
        /// A ScreenSpaceCamera root gets the same scale as an overlay canvas here, while in Unity
        /// its scale follows the camera's distance and view.
        /// </summary>
        float ICanvasScale.CanvasScale => isRootCanvas && renderMode != RenderMode.WorldSpace ? scaleFactor : 1f;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public static class RectTransformUtility
    {
        /// <summary>A null camera means an overlay canvas, whose world space is screen pixels.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Vector3 world;
            if (cam == null) world = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            else
            {
                // Where the ray through the screen point meets the rectangle's plane.
                Vector3 a = cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, cam.nearClipPlane));
                Vector3 b = cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, cam.farClipPlane));
                Vector3 n = rect.rotation * Vector3.forward, dir = b - a;
                float den = Vector3.Dot(n, dir);
                if (Math.Abs(den) < 1e-9f) return false;
                float t = Vector3.Dot(n, rect.position - a) / den;
                world = a + dir * t;
            }
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }
    }
}
