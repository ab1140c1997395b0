// Stand-in for the Unity engine (UnityEngine.UI): Selectable, Button and InputField. A click is made by the host
// program invoking Button.onClick (after checking IsInteractable()). A focused input field types
// Input.inputString into its text each frame: '\b' deletes, '\n' or '\r' ends the edit, Escape cancels it.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }

        /// <summary>interactable, and no CanvasGroup above turns interaction off.</summary>
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (!g.interactable) return false;
                    if (g.ignoreParentGroups) return true;
                }
            return true;
        }

        public virtual void Select()
        {
            var es = EventSystem.current;
            // With no EventSystem, or with this object already selected, the stub calls
            // OnSelectionChanged(true) itself, so an input field still takes focus. Unity's Select
            // does nothing when there is no EventSystem.
            if (es != null && !ReferenceEquals(es.currentSelectedGameObject, gameObject)) es.SetSelectedGameObject(gameObject);
            else OnSelectionChanged(true);
        }

        // Called by EventSystem.SetSelectedGameObject.
        internal virtual void OnSelectionChanged(bool selected) { }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum InputType { Standard = 0, AutoCorrect = 1, Password = 2 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }

        string m_Text = "", m_OriginalText = "";
        int m_Caret, m_FocusFrame;
        bool m_AllowInput, m_WasCanceled;
        Text m_TextComponent;
        Graphic m_Placeholder;
        ContentType m_ContentType;

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        public int characterLimit { get; set; }
        public InputType inputType { get; set; }
        public char asteriskChar { get; set; } = '*';
        public LineType lineType { get; set; }
        public bool readOnly { get; set; }
        public OnValidateInput onValidateInput { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public bool isFocused => m_AllowInput;

        public ContentType contentType
        {
            get => m_ContentType;
            set
            {
                m_ContentType = value;
                // In this stub only inputType follows the content type, while Unity also forces
                // lineType to SingleLine for every type except Standard, Autocorrected and Custom.
                if (value == ContentType.Password || value == ContentType.Pin) inputType = InputType.Password;
                else if (value != ContentType.Custom) inputType = InputType.Standard;
                UpdateLabel();
            }
        }

        public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }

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

        // The text component shows the text (masked for passwords); the placeholder shows while it is empty.
        void UpdateLabel()
        {
            if (m_TextComponent != null)
                m_TextComponent.text = inputType == InputType.Password ? new string(asteriskChar, m_Text.Length) : m_Text;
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

        /// <summary>Ends the edit (restoring the text if it was cancelled) and sends onEndEdit.</summary>
        public void DeactivateInputField()
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            if (m_WasCanceled) SetText(m_OriginalText, true);
            onEndEdit.Invoke(m_Text);
        }

        /// <summary>
        /// The stub ignores shift and keeps no selection, while in Unity's InputField shift extends
        /// the selection to the end.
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
                else if (c == '\n' || c == '\r')
                {
                    if (lineType == LineType.MultiLineNewline) Insert('\n');
                    else { DeactivateInputField(); return; }
                }
                else if (!char.IsControl(c)) Insert(c);
            }
        }

        void Insert(char c)
        {
            if (readOnly || (characterLimit > 0 && m_Text.Length >= characterLimit)) return;
            c = onValidateInput != null ? onValidateInput(m_Text, m_Caret, c) : TypedChar.Validate(m_ContentType, m_Text, m_Caret, c);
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

    /// <summary>Stand-in-only: the character rules of the input fields' content types.</summary>
    internal static class TypedChar
    {
        /// <summary>The character to insert at pos, or '\0' to refuse it.</summary>
        internal static char Validate(InputField.ContentType type, string text, int pos, char c)
        {
            bool digit = c >= '0' && c <= '9';
            bool leadingMinus = c == '-' && pos == 0 && !text.StartsWith("-");
            switch (type)
            {
                case InputField.ContentType.IntegerNumber:
                    return digit || leadingMinus ? c : '\0';
                case InputField.ContentType.DecimalNumber:
                    return digit || leadingMinus || (c == '.' && !text.Contains('.')) ? c : '\0';
                case InputField.ContentType.Pin:
                    return digit ? c : '\0';
                case InputField.ContentType.Alphanumeric:
                    return char.IsLetterOrDigit(c) ? c : '\0';
                // Name and EmailAddress accept any character here, whereas Unity capitalises each
                // word for Name and limits EmailAddress to the characters an address may contain.
                default:
                    return c;
            }
        }
    }
}
