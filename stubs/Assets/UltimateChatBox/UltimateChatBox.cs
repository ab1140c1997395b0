// Stand-in for Ultimate Chat Box (TankAndHealerStudioAssets.UltimateChatBox), in the modified form the
// plug-in expects (the three ValsaVan* statics). A chat box that keeps the registered lines in its text
// object, lays itself out inside its parent from its size/position fields, fades through its canvas
// group, and owns an input field that the player types in and submits with Enter.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TankAndHealerStudioAssets
{
    public class UltimateChatBox : MonoBehaviour
    {
        // False: clicking the box does not open the input field.
        public static bool ValsaVanAllowClickOpen = true;
        // False: Enter does not submit; the owner sends by other means.
        public static bool ValsaVanEnterSends = true;
        // An Enter press in this frame (the one that opened the field) is ignored.
        public static int ValsaVanSuppressEnterFrame = -1;

        // Parts, set up by whoever builds the box.
        private RectTransform baseTransform = null;
        private RectTransform visibleChatBoundingBox = null;
        private RectTransform chatContentBox = null;
        private TextMeshProUGUI textObject = null;
        private bool useInputField = true;
        private TMP_InputField inputField = null;
        private RectTransform inputFieldTransform = null;
        private CanvasGroup chatBoxCanvasGroup = null;
        private bool useExtraImage = false;
        private Image extraImage = null;

        // Layout. Percentages are of the box (or, for the input's parts, of the input field).
        private Vector2 chatBoxPosition = new Vector2(0f, 0f);      // % of the parent's free space
        private float chatBoxSize = 5f;                             // 10 = the parent's shorter side
        private Vector2 chatBoxSizeRatio = new Vector2(1f, 0.5f);   // width, height factors
        private float verticalSpacing = 5.5f;                       // room kept below the messages
        private float horizontalSpacing = 3f;                       // text inset on each side
        private Vector2 contentPosition = new Vector2(0f, 34f);     // message window offset
        private Vector2 inputFieldSize = new Vector2(97f, 12.5f);
        private Vector2 inputFieldPosition = new Vector2(0f, 18f);  // top edge height, % of the box
        private Vector2 inputFieldTextAreaSize = new Vector2(88f, 80f);
        private float inputFieldTextHorizontalPosition = 0f;        // -50 left .. 50 right
        private float extraImageWidth = 6.5f;
        private float extraImageHeight = 100f;
        private float extraImageHorizontalPosition = 49.5f;         // -50 left .. 50 right
        private float smartFontSize = 0.07f;                        // message font, × box height
        private float inputFieldSmartFontSize = 0.6f;               // input font, × text area height
        private int visibleLineCount = 8;

        // Visibility.
        private bool fadeWhenDisabled = false;
        private float toggledAlpha = 0f;                            // alpha while disabled

        private readonly List<string> m_Lines = new List<string>();
        private bool m_InputEnabled;
        private bool m_Hooked;
        private int m_SubmitFrame = -1;

        public bool IsEnabled { get; private set; } = true;

        public event Action<string> OnInputFieldSubmitted;
        public event Action OnInputFieldDisabled;
        public event Action OnExtraImageInteract;

        void OnEnable()
        {
            if (!m_Hooked && inputField != null)
            {
                // Enter typed into the field submits too (the field then ends its edit).
                inputField.onSubmit.AddListener(_ => { if (ValsaVanEnterSends) Submit(); });
                m_Hooked = true;
            }
            if (!m_InputEnabled && inputFieldTransform != null) inputFieldTransform.gameObject.SetActive(false);
            UpdatePositioning();
        }

        void Update()
        {
            if (m_InputEnabled)
            {
                if (Input.GetKeyDown(KeyCode.Escape)) DisableInputField();
                else if (ValsaVanEnterSends && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
                    Submit();
            }
            // A left click on the extra image interacts with it; on the shown box it opens the input field.
            if (Input.GetMouseButtonDown(0))
            {
                Vector2 pointer = Input.mousePosition;
                if (m_InputEnabled && useExtraImage && extraImage != null && Hit(extraImage.rectTransform, pointer))
                    OnExtraImageInteract?.Invoke();
                else if (!m_InputEnabled && ValsaVanAllowClickOpen && IsEnabled && Hit(baseTransform, pointer))
                    EnableInputField("");
            }
            if (!IsEnabled && chatBoxCanvasGroup != null && chatBoxCanvasGroup.alpha != toggledAlpha)
                chatBoxCanvasGroup.alpha = Mathf.MoveTowards(chatBoxCanvasGroup.alpha, toggledAlpha, Time.unscaledDeltaTime * 2f);
        }

        public void RegisterChat(string message)
        {
            m_Lines.Add(message ?? "");
            ShowLines();
        }

        public void Enable()
        {
            IsEnabled = true;
            if (chatBoxCanvasGroup != null) chatBoxCanvasGroup.alpha = 1f;
        }

        // Also closes the input field. Without instant (and with fadeWhenDisabled) the box fades out.
        public void Disable(bool instant)
        {
            IsEnabled = false;
            DisableInputField();
            if (chatBoxCanvasGroup != null && (instant || !fadeWhenDisabled)) chatBoxCanvasGroup.alpha = toggledAlpha;
        }

        // Shows the box and the input field with this text and focuses it.
        public void EnableInputField(string inputFieldText)
        {
            if (!useInputField || inputField == null) return;
            Enable();
            m_InputEnabled = true;
            if (inputFieldTransform != null) inputFieldTransform.gameObject.SetActive(true);
            inputField.text = inputFieldText ?? "";
            inputField.ActivateInputField();
        }

        // Hides the input field without submitting.
        public void DisableInputField()
        {
            if (!m_InputEnabled) return;
            m_InputEnabled = false;
            if (inputField != null) inputField.DeactivateInputField();
            if (inputFieldTransform != null) inputFieldTransform.gameObject.SetActive(false);
            OnInputFieldDisabled?.Invoke();
        }

        // Places the box in its parent and its parts in the box from the layout fields.
        public void UpdatePositioning()
        {
            if (baseTransform == null) return;
            var parent = baseTransform.parent as RectTransform;
            Vector2 area = parent != null ? parent.rect.size : new Vector2(Screen.width, Screen.height);
            float unit = chatBoxSize / 10f * Mathf.Min(area.x, area.y);
            float w = unit * chatBoxSizeRatio.x, h = unit * chatBoxSizeRatio.y;
            baseTransform.anchorMin = baseTransform.anchorMax = baseTransform.pivot = Vector2.zero;
            baseTransform.anchoredPosition = new Vector2(chatBoxPosition.x / 100f * (area.x - w), chatBoxPosition.y / 100f * (area.y - h));
            baseTransform.sizeDelta = new Vector2(w, h);

            // Message window: the box less the spacing kept below it, raised by contentPosition.y % of that.
            float windowH = h - Mathf.Max(w, h) * (verticalSpacing / 50f);
            if (windowH <= 0f) windowH = h;
            if (visibleChatBoundingBox != null)
            {
                visibleChatBoundingBox.anchorMin = visibleChatBoundingBox.anchorMax = visibleChatBoundingBox.pivot = new Vector2(0.5f, 0.5f);
                visibleChatBoundingBox.anchoredPosition = new Vector2(contentPosition.x / 100f * w, contentPosition.y / 100f * (h - windowH));
                visibleChatBoundingBox.sizeDelta = new Vector2(w, windowH);
            }
            if (textObject != null) textObject.fontSize = smartFontSize * h;

            if (inputFieldTransform != null)
            {
                float iw = w * inputFieldSize.x / 100f, ih = h * inputFieldSize.y / 100f;
                // Pivot at its top edge, which sits at inputFieldPosition.y % up the box.
                inputFieldTransform.anchorMin = inputFieldTransform.anchorMax = new Vector2(0.5f, 0f);
                inputFieldTransform.pivot = new Vector2(0.5f, 1f);
                inputFieldTransform.anchoredPosition = new Vector2(inputFieldPosition.x / 100f * w, (h - ih) * inputFieldPosition.y / 100f);
                inputFieldTransform.sizeDelta = new Vector2(iw, ih);

                float tw = iw * inputFieldTextAreaSize.x / 100f, th = ih * inputFieldTextAreaSize.y / 100f;
                if (inputField != null && inputField.textViewport != null)
                {
                    inputField.textViewport.anchoredPosition = new Vector2((iw - tw) * inputFieldTextHorizontalPosition / 100f, 0f);
                    inputField.textViewport.sizeDelta = new Vector2(tw, th);
                }
                if (inputField != null) inputField.pointSize = inputFieldSmartFontSize * th;

                if (extraImage != null)
                {
                    extraImage.gameObject.SetActive(useExtraImage);
                    float ew = iw * extraImageWidth / 100f, eh = ih * extraImageHeight / 100f;
                    extraImage.rectTransform.anchoredPosition = new Vector2((iw - ew) * extraImageHorizontalPosition / 100f, 0f);
                    extraImage.rectTransform.sizeDelta = new Vector2(ew, eh);
                }
            }
            ShowLines();
        }

        // The newest visibleLineCount lines, oldest first, bottom-aligned in the message window.
        private void ShowLines()
        {
            int keep = Mathf.Max(1, visibleLineCount);
            if (m_Lines.Count > keep) m_Lines.RemoveRange(0, m_Lines.Count - keep);
            if (textObject == null) return;
            textObject.text = string.Join("\n", m_Lines);
            if (chatContentBox == null || visibleChatBoundingBox == null) return;
            // Content and text hang from the top of their parent; the content is raised so its bottom
            // meets the window's bottom and older lines scroll up out of the window.
            float width = visibleChatBoundingBox.sizeDelta.x;
            float height = m_Lines.Count * textObject.fontSize * 1.2f;
            RectTransform text = textObject.rectTransform;
            chatContentBox.anchorMin = chatContentBox.anchorMax = chatContentBox.pivot = new Vector2(0.5f, 1f);
            chatContentBox.sizeDelta = new Vector2(width, height);
            chatContentBox.anchoredPosition = new Vector2(0f, height - visibleChatBoundingBox.sizeDelta.y);
            text.anchorMin = text.anchorMax = text.pivot = new Vector2(0.5f, 1f);
            text.sizeDelta = new Vector2(width * (1f - 2f * horizontalSpacing / 100f), height);
            text.anchoredPosition = Vector2.zero;
        }

        private static bool Hit(RectTransform rt, Vector2 screenPoint) =>
            rt != null && rt.gameObject.activeInHierarchy
            && RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screenPoint, null, out Vector2 local)
            && rt.rect.Contains(local);

        // Hands the field's text to the owner, then clears and closes the field if the owner has not.
        private void Submit()
        {
            if (!m_InputEnabled || Time.frameCount == ValsaVanSuppressEnterFrame || Time.frameCount == m_SubmitFrame) return;
            m_SubmitFrame = Time.frameCount;
            OnInputFieldSubmitted?.Invoke(inputField.text);
            if (!m_InputEnabled) return;
            inputField.text = "";
            DisableInputField();
        }
    }
}
