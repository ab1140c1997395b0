// Stand-in for TextMeshPro (TMPro): text components and font assets as data, and TMP_InputField, which types like
// UnityEngine.UI.InputField and sends onSubmit when Enter ends a single-line edit.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public class TMP_Settings : ScriptableObject
    {
        static TMP_FontAsset s_Default;

        /// <summary>The font TextMeshPro ships with, made on first use; other stand-ins may set another.</summary>
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (s_Default == null)
                {
                    s_Default = CreateInstance<TMP_FontAsset>();
                    s_Default.name = "LiberationSans SDF";
                }
                return s_Default;
            }
            internal set => s_Default = value;
        }
    }

    public abstract class TMP_Text : Graphic
    {
        string m_Text = "";

        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }

        string m_Text = "", m_OriginalText = "";
        int m_Caret, m_FocusFrame;
        bool m_AllowInput, m_WasCanceled;
        float m_PointSize = 14f;
        TMP_Text m_TextComponent;
        Graphic m_Placeholder;
        TMP_FontAsset m_FontAsset;

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public bool readOnly { get; set; }
        public bool richText { get; set; } = true;
        /// <summary>
        /// This has no effect in the stub, where focusing puts the caret at the end and selects
        /// nothing, whereas TextMeshPro selects all the text on focus when this is true.
        /// </summary>
        public bool onFocusSelectAll { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public RectTransform textViewport { get; set; }
        public OnValidateInput onValidateInput { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public bool isFocused => m_AllowInput;

        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }

        /// <summary>Setting it sets the font of the text and placeholder components.</summary>
        public TMP_FontAsset fontAsset
        {
            get => m_FontAsset;
            set
            {
                m_FontAsset = value;
                if (m_TextComponent != null) m_TextComponent.font = value;
                if (m_Placeholder is TMP_Text p) p.font = value;
            }
        }

        public float pointSize
        {
            get => m_TextComponent != null ? m_TextComponent.fontSize : m_PointSize;
            set
            {
                m_PointSize = value;
                if (m_TextComponent != null) m_TextComponent.fontSize = value;
                if (m_Placeholder is TMP_Text p) p.fontSize = value;
            }
        }

        void SetText(string value, bool notify)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == m_Text) return;
            m_Text = value;
            m_Caret = value.Length;
            UpdateLabel();
            if (notify) onValueChanged.Invoke(m_Text);
        }

        void UpdateLabel()
        {
            if (m_TextComponent != null) m_TextComponent.text = m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = m_Text.Length == 0;
        }

        /// <summary>Focuses the field (and selects it in the event system); typing reaches it from the next frame.</summary>
        public void ActivateInputField()
        {
            if (m_AllowInput || !isActiveAndEnabled || !IsInteractable()) return;
            m_AllowInput = true;
            m_WasCanceled = false;
            m_OriginalText = m_Text;
            m_Caret = m_Text.Length;
            m_FocusFrame = Time.frameCount;
            var es = EventSystem.current;
            if (es != null && !ReferenceEquals(es.currentSelectedGameObject, gameObject)) es.SetSelectedGameObject(gameObject);
        }

        /// <summary>Ends the edit (restoring the text after Escape) and sends onEndEdit.</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            if (m_WasCanceled && restoreOriginalTextOnEscape) SetText(m_OriginalText, true);
            onEndEdit.Invoke(m_Text);
            var es = EventSystem.current;
            if (clearSelection && es != null && ReferenceEquals(es.currentSelectedGameObject, gameObject)) es.SetSelectedGameObject(null);
        }

        /// <summary>
        /// The stub ignores shift and keeps no selection, while in TextMeshPro shift extends the
        /// selection to the end.
        /// </summary>
        public void MoveTextEnd(bool shift) => m_Caret = m_Text.Length;

        internal override void OnSelectionChanged(bool selected)
        {
            if (selected) ActivateInputField();
            else DeactivateInputField();
        }

        void OnEnable() => UpdateLabel();
        void OnDisable() => DeactivateInputField();

        void Update()
        {
            if (!m_AllowInput || Time.frameCount <= m_FocusFrame) return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                m_WasCanceled = true;
                DeactivateInputField();
                return;
            }
            foreach (char c in Input.inputString)
            {
                if (!m_AllowInput) return;
                if (c == '\b')
                {
                    if (!readOnly && m_Caret > 0) Replace(m_Text.Remove(m_Caret - 1, 1), m_Caret - 1);
                }
                else if ((c == '\n' || c == '\r') && lineType != LineType.MultiLineNewline)
                {
                    onSubmit.Invoke(m_Text);
                    DeactivateInputField();
                    return;
                }
                else if (!char.IsControl(c) || c == '\n' || c == '\r') Insert(c == '\r' ? '\n' : c);
            }
        }

        void Insert(char c)
        {
            if (readOnly || (characterLimit > 0 && m_Text.Length >= characterLimit)) return;
            if (onValidateInput != null) c = onValidateInput(m_Text, m_Caret, c);
            if (c != '\0') Replace(m_Text.Insert(m_Caret, c.ToString()), m_Caret + 1);
        }

        void Replace(string value, int caret)
        {
            m_Text = value;
            m_Caret = caret;
            UpdateLabel();
            onValueChanged.Invoke(m_Text);
        }
    }
}
