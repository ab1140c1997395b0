using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ValsaVan.UI
{
    /// <summary>
    /// Builds every widget of the ONLINE page and the in-game overlay on the engine's UI.
    /// Positions are anchors inside the parent, (x0, y0) bottom-left to (x1, y1) top-right, with
    /// zero offsets, so a layout scales with whatever holds it.
    /// </summary>
    public static class UiKit
    {
        public static readonly Color PanelC = new Color(0.03f, 0.03f, 0.04f, 0.93f);
        public static readonly Color DarkC = new Color(0f, 0f, 0f, 0.72f);
        public static readonly Color RowC = new Color(1f, 1f, 1f, 0.07f);
        // The selected row uses the same colour as the active tab.
        public static readonly Color SelC = new Color(0.35f, 0.28f, 0.05f, 0.95f);
        public static readonly Color BtnC = new Color(0.17f, 0.17f, 0.19f, 0.95f);
        // Dim, Gold and Good match the #AAAAAA, #FFCC40 and #73FF73 used in rich-text tags.
        public static readonly Color Dim = new Color(0.667f, 0.667f, 0.667f, 1f);
        public static readonly Color Gold = new Color(1f, 0.8f, 0.251f, 1f);
        public static readonly Color Good = new Color(0.451f, 1f, 0.451f, 1f);
        public static readonly Color Eagle = new Color(0.361f, 0.58f, 1f, 1f);     // #5C94FF
        public static readonly Color Raven = new Color(1f, 0.38f, 0.322f, 1f);     // #FF6152
        static readonly Color InputC = new Color(0f, 0f, 0f, 0.55f);

        static Font _gameFont, _builtinFont;
        // Texts made before the first Capture carry the built-in font. Capture moves them to the
        // game's.
        static readonly List<Text> _early = new List<Text>();
        static bool _captured;

        /// <summary>
        /// The game's UI font once Capture has run. The overlay is built at plug-in start, before
        /// the main menu exists, so until then Unity's built-in font stands in.
        /// </summary>
        public static Font F
        {
            get
            {
                if (_gameFont != null) return _gameFont;
                if (_builtinFont == null)
                {
                    try { _builtinFont = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
                    catch (Exception e) { ValsaVanPlugin.V("built-in font: " + e.Message); }
                }
                return _builtinFont;
            }
        }

        /// <summary>Takes the font the main menu uses most as F.</summary>
        public static void Capture(MainMenu m)
        {
            if (m == null) return;
            _captured = true;
            // The menu's canvas holds the pages; the menu object itself may sit elsewhere.
            Transform top = m.play != null ? m.play.transform.root : m.transform;
            Dictionary<Font, int> uses = new Dictionary<Font, int>();
            foreach (Text t in top.GetComponentsInChildren<Text>(true))
            {
                if (t.font == null || t.font == _builtinFont) continue;
                uses.TryGetValue(t.font, out int n);
                uses[t.font] = n + 1;
            }
            Font best = null;
            int bestN = 0;
            foreach (KeyValuePair<Font, int> kv in uses)
                if (kv.Value > bestN) { best = kv.Key; bestN = kv.Value; }
            if (best != null)
            {
                _gameFont = best;
                foreach (Text t in _early)
                    if (t != null && t.font == _builtinFont) t.font = best;
            }
            _early.Clear();
        }

        // ---------------- layout ----------------
        public static RectTransform Rect(Transform parent, string name, float x0, float y0, float x1, float y1)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // Layer 5 is Unity's built-in UI layer.
            go.layer = 5;
            RectTransform r = (RectTransform)go.transform;
            r.SetParent(parent, false);
            r.anchorMin = new Vector2(x0, y0);
            r.anchorMax = new Vector2(x1, y1);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.offsetMin = Vector2.zero;
            r.offsetMax = Vector2.zero;
            return r;
        }

        public static RectTransform Fill(Transform parent, string name) => Rect(parent, name, 0f, 0f, 1f, 1f);

        /// <summary>
        /// Colours the target. raycast makes it catch clicks: clickable rows, and modals that
        /// must block what lies under them.
        /// </summary>
        public static Image Bg(Transform target, Color c, bool raycast)
        {
            Image img = target.GetComponent<Image>();
            if (img == null) img = target.gameObject.AddComponent<Image>();
            img.color = c;
            img.raycastTarget = raycast;
            return img;
        }

        // ---------------- widgets ----------------
        public static Text Label(Transform parent, string text, int size, TextAnchor anchor, Color color, FontStyle style,
                                 float x0, float y0, float x1, float y1)
        {
            RectTransform r = Rect(parent, "Label", x0, y0, x1, y1);
            Text t = MakeText(r, size, anchor, color, style);
            t.text = text ?? "";
            return t;
        }

        public static Button Btn(Transform parent, string label, Action onClick, float x0, float y0, float x1, float y1, int fontSize)
        {
            RectTransform r = Rect(parent, "Button " + label, x0, y0, x1, y1);
            Image bg = Bg(r, BtnC, true);
            Button b = r.gameObject.AddComponent<Button>();
            b.targetGraphic = bg;
            Label(r, label, fontSize, TextAnchor.MiddleCenter, Color.white, FontStyle.Bold, 0f, 0f, 1f, 1f);
            if (onClick != null) b.onClick.AddListener(() => onClick());
            return b;
        }

        public static InputField Input(Transform parent, string placeholder, string value, int charLimit,
                                       float x0, float y0, float x1, float y1, bool password, int fontSize)
        {
            RectTransform r = Rect(parent, "Input " + placeholder, x0, y0, x1, y1);
            Image bg = Bg(r, InputC, true);
            // Both texts are inset, so typing never touches the box's edge.
            Text hint = MakeText(Inset(Fill(r, "Placeholder")), fontSize, TextAnchor.MiddleLeft, Dim, FontStyle.Italic);
            hint.text = placeholder ?? "";
            Text typed = MakeText(Inset(Fill(r, "Text")), fontSize, TextAnchor.MiddleLeft, Color.white, FontStyle.Normal);
            // Typed text is never read as rich-text tags.
            typed.supportRichText = false;

            InputField f = r.gameObject.AddComponent<InputField>();
            f.targetGraphic = bg;
            f.textComponent = typed;
            f.placeholder = hint;
            f.characterLimit = charLimit;
            if (password) f.contentType = InputField.ContentType.Password;
            f.text = value ?? "";
            return f;
        }

        /// <summary>
        /// A labelled value with &lt; and &gt; buttons. The arrows call step(-1) and step(+1),
        /// or step(-10) and step(+10) while Shift is held. Returns the value text, which the
        /// caller fills.
        /// </summary>
        public static Text Cycler(Transform parent, string label, Action<int> step, float x0, float y0, float x1, float y1, int fontSize)
        {
            RectTransform row = Rect(parent, label, x0, y0, x1, y1);
            // The label takes the same 36 % as a key row's label, so value columns line up.
            Label(row, label, fontSize, TextAnchor.MiddleLeft, Color.white, FontStyle.Bold, 0f, 0f, 0.36f, 1f);
            Btn(row, "<", () => step(-ShiftStep()), 0.37f, 0.08f, 0.44f, 0.92f, fontSize);
            RectTransform box = Rect(row, "Value", 0.45f, 0.08f, 0.91f, 0.92f);
            Bg(box, InputC, false);
            Text value = Label(box, "", fontSize, TextAnchor.MiddleCenter, Gold, FontStyle.Bold, 0f, 0f, 1f, 1f);
            Btn(row, ">", () => step(ShiftStep()), 0.92f, 0.08f, 0.99f, 0.92f, fontSize);
            return value;
        }

        // UiKit.Input hides the engine's Input class inside this class, hence the full name.
        static int ShiftStep() => UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift) ? 10 : 1;

        // ---------------- state ----------------
        /// <summary>Shows or hides the component's object. A null or destroyed component is ignored.</summary>
        public static void SetActive(Component c, bool on)
        {
            if (c == null) return;
            if (c.gameObject.activeSelf != on) c.gameObject.SetActive(on);
        }

        /// <summary>Sets a button's label.</summary>
        public static void SetText(Button b, string text)
        {
            if (b == null) return;
            Text t = b.GetComponentInChildren<Text>(true);
            if (t != null) t.text = text ?? "";
        }

        // ---------------- teams ----------------
        /// <summary>A "#RRGGBB" for rich-text colour tags: EAGLE blue, RAVEN red, grey for anyone else.</summary>
        public static string TeamHex(int team) => team == 0 ? "#5C94FF" : team == 1 ? "#FF6152" : "#AAAAAA";

        public static Color TeamColor(int team) => team == 0 ? Eagle : team == 1 ? Raven : Dim;

        // ---------------- helpers ----------------
        static Text MakeText(RectTransform r, int size, TextAnchor anchor, Color color, FontStyle style)
        {
            Text t = r.gameObject.AddComponent<Text>();
            t.font = F;
            if (!_captured) _early.Add(t);
            t.fontSize = size;
            t.alignment = anchor;
            t.color = color;
            t.fontStyle = style;
            t.supportRichText = true;
            // Text that is taller than its box spills over rather than vanishing. Callers that want
            // lines cut off set Truncate themselves.
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // Labels never take clicks; a row's click reaches the row beneath.
            t.raycastTarget = false;
            return t;
        }

        static RectTransform Inset(RectTransform r)
        {
            r.offsetMin = new Vector2(10f, 2f);
            r.offsetMax = new Vector2(-10f, -2f);
            return r;
        }
    }
}
