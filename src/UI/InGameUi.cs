/*
 * Builds and runs the multiplayer overlay HUD on one screen-space canvas that survives scene
 * loads. The HUD covers chat, toasts, net stats, the player list, name tags, voice indicators, a
 * load-wait banner, the killcam HUD, the end-of-match panel and the map-vote panel. Awake stores
 * the single instance and builds every panel once, and most of the static entry points do nothing
 * while that instance is missing. Chat uses a prefab chat box wired up through reflection, and a
 * plain legacy-UI log and input stand in when that assembly fails. Each frame Update shows or
 * hides chat by online state, re-lays it out when its inputs change, and flushes queued lines. It
 * also reads chat, vote and HUD hotkeys and refreshes each panel from NetSession, VoteManager,
 * VoiceChat and Killcam. The frame numbers saved when chat or the vote panel opens or closes are
 * shared by these key paths, so one press never both closes a popup and acts in the game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ValsaVan.Combat;
using ValsaVan.Net;
using ValsaVan.Security;
using ValsaVan.Sync;
using TankAndHealerStudioAssets;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityStandardAssets.Characters.FirstPerson;

namespace ValsaVan.UI
{
    /// <summary>In-game HUD: the multiplayer chat (Ultimate Chat Box prefab, with a built-in
    /// fallback), scoreboard, net-stats, end-of-match panel, map vote, voice HUD, name tags
    /// and toasts.</summary>
    public sealed class InGameUi : MonoBehaviour
    {
        /// <summary>
        /// The live overlay, set in Awake. Static helpers read it and do nothing while it is null.
        /// </summary>
        public static InGameUi I;

        /// <summary>
        /// Frame numbers of the last chat open and the last chat or vote-panel close. Starting at
        /// -10 lets every "frames since" guard pass from the first frame.
        /// </summary>
        int _openedFrame = -10, _closedFrame = -10;
        /// <summary>
        /// Identifies the last layout ApplyChatLayout applied. Setting it to empty forces the next
        /// call to re-place the chat even when nothing it measures has changed.
        /// </summary>
        string _layoutKey = "";
        /// <summary>
        /// Set only by OpenChat and cleared only by CloseChat. The Typing, BlockGameInput and
        /// ChatWantsCursor properties and every send path read it.
        /// </summary>
        bool _typing;

        /// <summary>True while the player is typing into the chat box - game code uses this
        /// to stop movement and firing bindings while a message is being composed.</summary>
        public static bool Typing => I != null && I._typing;

        /// <summary>True while chat or the vote panel holds the keyboard, and for the same press
        /// that closed them, so Enter cannot both finish the message and act in the game; and for
        /// the host's ESC that stops a vote result's load countdown.</summary>
        public static bool BlockGameInput =>
            I != null && (EscStopsLoad || ChatRules.ShouldBlockGameInput(I._typing || I._votePanelOpen, Time.frameCount, I._closedFrame));
        // The host's ESC while a vote result counts down to its load stops the countdown.
        static bool EscStopsLoad => NetSession.I != null && NetSession.I.IsHost && VoteManager.CountingDown && Input.GetKeyDown(KeyCode.Escape);

        /// <summary>True when the mouse cursor should be free for the chat box or the vote panel.</summary>
        public static bool ChatWantsCursor =>
            I != null && (I._typing && Cfg.ChatShowCursor.Value || I._votePanelOpen);

        /// <summary>The menu's chat area; while it is active the chat box is laid out inside it.</summary>
        public static RectTransform MenuChatArea;

        /// <summary>
        /// Chosen when chat opens and passed to NetSession.SendChat, so the whole message goes to
        /// the channel picked by the key that opened it.
        /// </summary>
        bool _teamOnly;
        bool _ucbOk;                       // the prefab chat box assembled successfully
        /// <summary>
        /// Mouse-look pause state captured when typing starts, so closing chat restores it rather
        /// than always unpausing.
        /// </summary>
        bool _prevMousePaused;
        /// <summary>
        /// The key that opened chat; its character is removed if it shows up in the field during
        /// the first frames.
        /// </summary>
        KeyCode _openKey = KeyCode.Return;
        /// <summary>
        /// Whether player input is currently taken away by chat. SuppressPlayerInput compares
        /// against it so it only acts on a real change.
        /// </summary>
        bool _inputSuppressed;
        /// <summary>
        /// Unscaled time until which the chat stays visible after a message arrives, even while
        /// nobody is typing.
        /// </summary>
        float _popupUntil;
        /// <summary>
        /// Unscaled time until which PreviewChat keeps the chat shown and active even when offline.
        /// </summary>
        float _previewUntil;
        readonly List<string> _chatQueue = new List<string>();     // ucb messages waiting for its first activation
        /// <summary>
        /// Frame on which the chat box was last activated. UcbReady counts two frames from here
        /// before lines are registered directly.
        /// </summary>
        int _ucbActiveFrame = -1000;
        readonly List<string> _fbLines = new List<string>();       // fallback chat log (only if the prefab could not be built)

        /// <summary>
        /// Root canvas transform that every HUD panel is parented under.
        /// </summary>
        RectTransform _root;
        /// <summary>
        /// Its scale factor converts screen pixels to canvas units in ApplyChatLayout.
        /// </summary>
        Canvas _canvas;
        /// <summary>
        /// Kept so Update can re-apply the overlay scale setting live.
        /// </summary>
        CanvasScaler _scaler;

        /// <summary>
        /// Null whenever the prefab chat box could not be assembled. Paired with _ucbOk, it picks
        /// between the prefab and the fallback path everywhere.
        /// </summary>
        UltimateChatBox _ucb;
        /// <summary>
        /// Its text is swapped between the all-players and team hints each time chat opens.
        /// </summary>
        TextMeshProUGUI _ucbPlaceholder;
        /// <summary>
        /// The box's input field; send paths read its text directly.
        /// </summary>
        TMP_InputField _ucbInput;
        /// <summary>
        /// The send-button image, handed to the chat box as its extra image.
        /// </summary>
        Image _ucbSend;
        /// <summary>
        /// Mask on the input text area whose padding GuardInputMask corrects.
        /// </summary>
        RectMask2D _ucbAreaMask;

        /// <summary>The chat box needs two frames after activation before it accepts messages.</summary>
        bool UcbReady => _ucb != null && _ucb.gameObject.activeInHierarchy && Time.frameCount - _ucbActiveFrame >= 2;

        /// <summary>
        /// Runs once when the component starts, registering the instance and creating the whole
        /// canvas before any Update.
        /// </summary>
        void Awake()
        {
            // Stored before Build so the static entry points work as soon as the overlay exists.
            I = this;
            Build();
        }

        /// <summary>
        /// Queues a message to be shown for the given seconds; UpdateToast shows queued toasts one
        /// after another.
        /// </summary>
        public static void Toast(string msg, float seconds)
        {
            // Empty messages and calls made before the overlay exists are ignored.
            if (I == null || string.IsNullOrEmpty(msg)) return;
            // Caps the backlog: with 5 waiting, the oldest is dropped before the new one is added,
            // so at most 5 wait.
            if (I._toasts.Count > 4) I._toasts.Dequeue();
            I._toasts.Enqueue(new KeyValuePair<string, float>(msg, seconds));
        }

        /// <summary>
        /// A null sender and team -1 mark the line as a system line for AddChat's formatting.
        /// </summary>
        public static void SystemChat(string text)
        {
            if (I != null) I.AddChat(null, -1, text, false);
        }

        /// <summary>
        /// Entry point for a received player message; teamOnly adds the team marker to the line.
        /// </summary>
        public static void Chat(string sender, int team, string text, bool teamOnly)
        {
            if (I != null) I.AddChat(sender, team, text, teamOnly);
        }

        /// <summary>
        /// Resets per-match HUD state: the net-stats panel follows its start setting, a leftover
        /// end panel is hidden and legacy fonts are re-applied.
        /// </summary>
        public static void OnMatchStarted()
        {
            if (I == null) return;
            I._showStats = Cfg.ShowNetStatsOnStart.Value;
            I.HideEnd();
            I.RefreshFonts();
        }

        /// <summary>
        /// Hides the end panel and closes chat without sending whatever was being typed.
        /// </summary>
        public static void OnMatchEnded()
        {
            if (I == null) return;
            I.HideEnd();
            I.CloseChat();
        }

        /// <summary>
        /// Killcam is told the match ended even when no overlay exists, since only the panel call
        /// depends on the instance.
        /// </summary>
        public static void OnMatchWon(int team)
        {
            if (I != null) I.ShowEnd(team);
            Killcam.OnMatchEnded();
        }

        /// <summary>Show the chat box for a while, e.g. while its settings are being changed.</summary>
        public static void PreviewChat(float seconds)
        {
            // Calls made before the overlay exists are ignored.
            if (I == null) return;
            // Extends the window from now; Update keeps the chat active and visible until it
            // passes, even offline.
            I._previewUntil = Time.unscaledTime + seconds;
            // Clearing the key forces a re-layout on the next frame, so changed size or position
            // settings show at once.
            I._layoutKey = "";
        }

        /// <summary>
        /// Creates the overlay canvas and every HUD panel once, all hidden or transparent until
        /// Update decides to show them. Chat is built last and only when enabled.
        /// </summary>
        void Build()
        {
            var go = new GameObject("ValsaVan Overlay Canvas");
            // Kept across scene loads so the HUD and its chat history outlive map changes.
            DontDestroyOnLoad(go);
            // Layer 5 is Unity's built-in UI layer.
            go.layer = 5;
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above screen-space canvases with a lower
            // order.
            canvas.sortingOrder = 1200;
            _canvas = canvas;
            var scaler = go.AddComponent<CanvasScaler>();
            _scaler = scaler;
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // A larger OverlayScale means a smaller reference and so bigger UI. For example, scale
            // 2 gives a 960x540 reference that draws everything at twice the size. The value is
            // clamped to 0.5-2.
            scaler.referenceResolution = new Vector2(1920f, 1080f) / Mathf.Clamp(Cfg.OverlayScale.Value, 0.5f, 2f);
            // Weighs width and height equally when the screen aspect differs from 16:9.
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            _root = (RectTransform)go.transform;

            var toast = UiKit.Rect(_root, "Toast", 0.25f, 0.80f, 0.75f, 0.87f);
            // The toast fades through this group's alpha; it never blocks clicks.
            _toastGroup = toast.gameObject.AddComponent<CanvasGroup>();
            _toastGroup.alpha = 0f;
            _toastGroup.blocksRaycasts = false;
            _toastGroup.interactable = false;
            UiKit.Bg(toast, UiKit.DarkC, false);
            // A single label fills the toast strip and receives each queued message's text.
            _toast = UiKit.Label(toast, "", 24, TextAnchor.MiddleCenter, Color.white, FontStyle.Bold, 0f, 0f, 1f, 1f);

            var stats = UiKit.Rect(_root, "NetStats", 0.006f, 0.55f, 0.24f, 0.985f);
            _netStats = UiKit.Label(stats, "", 16, TextAnchor.UpperLeft, Color.white, FontStyle.Normal, 0f, 0f, 1f, 1f);
            _netStats.gameObject.AddComponent<Outline>();
            // The wrapper stays hidden until UpdateStats shows it.
            stats.gameObject.SetActive(false);

            _playerList = UiKit.Rect(_root, "PlayerList", 0.72f, 0.40f, 0.995f, 0.95f);
            UiKit.Bg(_playerList, UiKit.DarkC, false);
            _playerListText = UiKit.Label(_playerList, "", 18, TextAnchor.UpperLeft, Color.white, FontStyle.Normal, 0f, 0f, 1f, 1f);
            // These offsets pad the text 12 units from the sides and 8 from the top and bottom of
            // the panel.
            _playerListText.rectTransform.offsetMin = new Vector2(12f, 8f);
            _playerListText.rectTransform.offsetMax = new Vector2(-12f, -8f);
            // LayoutPlayerList later moves and resizes this panel when the server gets large.
            _playerList.gameObject.SetActive(false);

            _endPanel = UiKit.Rect(_root, "EndPanel", 0.30f, 0.06f, 0.70f, 0.24f);
            UiKit.Bg(_endPanel, UiKit.DarkC, true);
            // The upper part of the end panel holds the winner line, the middle the countdown
            // line, and the bottom row the buttons.
            _endText = UiKit.Label(_endPanel, "", 22, TextAnchor.UpperCenter, Color.white, FontStyle.Bold, 0.02f, 0.55f, 0.98f, 0.97f);
            _endCountdown = UiKit.Label(_endPanel, "", 17, TextAnchor.MiddleCenter, UiKit.Gold, FontStyle.Bold, 0.02f, 0.40f, 0.98f, 0.56f);
            // While a map vote runs, this host button ends the vote instead of loading the next
            // map directly.
            _endNext = UiKit.Btn(_endPanel, "NEXT MAP", () =>
            {
                if (VoteManager.Active) { VoteManager.HostEndNow(); return; }
                NetSession.I.HostNextMap();
            }, 0.03f, 0.07f, 0.35f, 0.38f, 20);
            // Only the host sees this button and the next-map button; ShowEnd sets that.
            _endLobby = UiKit.Btn(_endPanel, "RETURN TO LOBBY", () => NetSession.I.HostReturnToLobby(), 0.36f, 0.07f, 0.68f, 0.38f, 20);
            // Builds the vote panel and also the voice, load-wait and killcam HUD pieces, which
            // Update uses every frame.
            BuildVotePanel();
            // Visible to every player, so clients can always leave from the end panel.
            UiKit.Btn(_endPanel, "LEAVE", () => NetSession.I.Leave(true), 0.69f, 0.07f, 0.97f, 0.38f, 20);
            _endPanel.gameObject.SetActive(false);

            // Full-screen container that the pooled name-tag labels are placed in.
            _tagRoot = UiKit.Fill(_root, "NameTags");

            // With chat off nothing is built here. If chat is enabled later, Update builds it
            // then.
            if (Cfg.EnableChat.Value)
            {
                // The prefab is tried first; the fallback is built only when it fails.
                _ucbOk = TryBuildUcb();
                if (!_ucbOk) BuildFallbackChat();
            }
        }

        void RefreshFonts()
        {
            // Only legacy Text labels are retargeted; the TextMeshPro chat box keeps its font
            // asset.
            foreach (var t in _root.GetComponentsInChildren<Text>(true)) t.font = UiKit.F;
        }

        /// <summary>Keeps the input text area's mask padding valid for the current font size,
        /// so the typed line is never clipped away.</summary>
        void GuardInputMask()
        {
            // Does nothing while the prefab chat box has not been assembled.
            if (_ucbAreaMask == null) return;
            // Uses 1.2 times the field's point size as one line. For example, 18 pt gives 21.6
            // units, and 20 is used when no size is known.
            float lineHeight = _ucbInput != null && _ucbInput.pointSize > 0f ? _ucbInput.pointSize * 1.2f : 20f;
            Vector4 before = _ucbAreaMask.padding;
            Vector4 safe = ChatRules.SafeMaskPadding(before, lineHeight);
            // Writing and logging only on a change keeps this quiet when it runs every frame.
            if (safe != before)
            {
                _ucbAreaMask.padding = safe;
                ValsaVanPlugin.V("[ValsaVan] chat input mask padding " + before + " -> " + safe);
            }
        }

        /// <summary>
        /// A line the chat box cannot lay out is logged and dropped, so one bad message does not
        /// interrupt a queue flush.
        /// </summary>
        void RegisterUcb(string line) { try { _ucb.RegisterChat(line); } catch (Exception e) { ValsaVanPlugin.Log.LogWarning("ValsaVan chat: a message could not be laid out (" + e.Message + ")."); } }
        int _refocusFrame;                 // type-while-open: keep the box ready across the Enter press

        /// <summary>Sets a private field of the chat box by name. Throwing on a missing one lets
        /// the caller keep the built-in fallback chat instead of presenting a broken prefab.</summary>
        static void SetField(object o, string name, object value)
        {
            // HarmonyLib's AccessTools looks the field up by name, including private fields.
            var fi = AccessTools.Field(o.GetType(), name);
            // The throw reaches TryBuildUcb's catch, which then switches to the fallback chat.
            if (fi == null) throw new MissingFieldException("UltimateChatBox", name);
            fi.SetValue(o, value);
        }

        /// <summary>Build the prefab chat box: its message body, its input field and its send
        /// button inside one container, which <see cref="ApplyChatLayout"/> positions.</summary>
        bool TryBuildUcb()
        {
            // Declared outside the try so the catch can destroy a half-built object.
            GameObject go = null;
            try
            {
                // Uses TextMeshPro's default font when set, otherwise any loaded font asset.
                // Without either the prefab cannot render and the fallback is used.
                var font = TMPro.TMP_Settings.defaultFontAsset;
                if (font == null) font = System.Linq.Enumerable.FirstOrDefault(Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>());
                if (font == null)
                {
                    ValsaVanPlugin.Log.LogWarning("ValsaVan chat: no TextMeshPro font asset available, using fallback chat.");
                    return false;
                }

                // Assembles the same hierarchy the chat box expects: a root holding the message
                // view, the input field and its send image.
                go = new GameObject("ValsaVan UltimateChatBox", typeof(RectTransform));
                // Kept inactive while it is put together. Unity defers Awake on components added
                // to an inactive object until activation, so the reflected fields below are in
                // place first.
                go.SetActive(false);
                go.layer = 5;
                var rt = (RectTransform)go.transform;
                rt.SetParent(_root, false);
                var bg = go.AddComponent<Image>();
                // Semi-transparent black behind the whole chat box; it ignores clicks.
                bg.color = new Color(0f, 0f, 0f, 0.55f);
                bg.raycastTarget = false;

                // -- message body box ("Visible Chat Bounding Box" > "Chat Content Box" > "Text Object")
                var visible = Child(rt, "Visible Chat Bounding Box", new Vector2(.5f, .5f), new Vector2(.5f, .5f));
                // Clips message lines to the visible box so older lines scrolled above it are
                // hidden.
                visible.gameObject.AddComponent<RectMask2D>();
                visible.gameObject.AddComponent<CanvasGroup>();
                // Anchored and pivoted at the top, so content grows downward from the box's upper
                // edge.
                var content = Child(visible, "Chat Content Box", new Vector2(.5f, 1f), new Vector2(.5f, 1f));
                var textObj = Child(content, "Text Object", new Vector2(.5f, 1f), new Vector2(.5f, 1f));
                var txt = textObj.gameObject.AddComponent<TextMeshProUGUI>();
                txt.font = font; txt.fontSize = 18; txt.color = Color.white; txt.text = "";
                txt.raycastTarget = false;
                txt.richText = true;                              // colours and <b> in chat lines
                txt.enableWordWrapping = true;
                // Text is allowed to overflow its rect; the bounding box's mask does the clipping.
                txt.overflowMode = TextOverflowModes.Overflow;
                txt.alignment = TextAlignmentOptions.TopLeft;
                txt.margin = Vector4.zero;

                // -- input field box ("Input Field" > "Text Area" > "Text")
                var inputBox = Child(rt, "Input Field", new Vector2(.5f, 0f), new Vector2(.5f, 1f));
                // The input container stays inactive while its text area, placeholder and input
                // component are configured, and is switched on once they all exist.
                inputBox.gameObject.SetActive(false);
                var inputBg = inputBox.gameObject.AddComponent<Image>();
                inputBg.color = new Color(0f, 0f, 0f, 0.75f);

                var textArea = Child(inputBox, "Text Area", new Vector2(.5f, .5f), new Vector2(.5f, .5f));
                // Kept so GuardInputMask can correct this mask's padding later.
                _ucbAreaMask = textArea.gameObject.AddComponent<RectMask2D>();
                var ia = UiKit.Fill(textArea, "Text");
                var iaTxt = ia.gameObject.AddComponent<TextMeshProUGUI>();
                iaTxt.font = font; iaTxt.fontSize = 18f; iaTxt.color = Color.white;
                iaTxt.enableWordWrapping = false; iaTxt.alignment = TextAlignmentOptions.MidlineLeft;
                iaTxt.richText = false; iaTxt.raycastTarget = false;
                var ph = UiKit.Fill(textArea, "Placeholder");
                _ucbPlaceholder = ph.gameObject.AddComponent<TextMeshProUGUI>();
                _ucbPlaceholder.font = font; _ucbPlaceholder.fontStyle = FontStyles.Italic;
                _ucbPlaceholder.color = new Color(1f, 1f, 1f, 0.5f); _ucbPlaceholder.fontSize = 18f;
                _ucbPlaceholder.alignment = TextAlignmentOptions.MidlineLeft;
                _ucbPlaceholder.enableWordWrapping = false;
                _ucbPlaceholder.overflowMode = TextOverflowModes.Overflow;
                _ucbPlaceholder.raycastTarget = false;
                // Starts with the all-players hint; OpenChat replaces it on each open.
                _ucbPlaceholder.text = SendHint(false);

                var ucbInput = inputBox.gameObject.AddComponent<TMP_InputField>();
                ucbInput.textViewport = textArea;                        // the message scrolls horizontally in here
                ucbInput.textComponent = iaTxt;
                ucbInput.placeholder = _ucbPlaceholder;
                ucbInput.fontAsset = font;
                // Caps typed length at the configured maximum message length.
                ucbInput.characterLimit = Cfg.MaxMessageLength.Value;
                ucbInput.targetGraphic = inputBg;
                ucbInput.richText = false;
                // Single-line mode makes Enter submit instead of inserting a line break.
                ucbInput.lineType = TMP_InputField.LineType.SingleLine;
                // no select-all on focus, and no line breaks or tabs in a message
                ucbInput.onFocusSelectAll = false;
                // Returning '\0' makes the field drop the typed character, so newlines and tabs
                // never enter a message while every other character passes.
                ucbInput.onValidateInput = (string text, int pos, char ch) =>
                    ch == '\n' || ch == '\r' || ch == '\t' ? '\0' : ch;
                // The field's own submit handler only schedules a re-focus when Enter is set not
                // to send.
                ucbInput.onSubmit.AddListener(OnTmpSubmit);

                // -- send button at the right of its box ("Extra Image")
                var extra = Child(inputBox, "Extra Image", new Vector2(.5f, .5f), new Vector2(.5f, .5f));
                _ucbSend = extra.gameObject.AddComponent<Image>();
                _ucbSend.sprite = ValsaVanPlugin.ChatSendSprite;
                _ucbSend.preserveAspect = true;
                _ucbSend.raycastTarget = false;

                // Activated only once its children and input component are fully set up.
                inputBox.gameObject.SetActive(true);

                _ucbInput = ucbInput;
                // Added while the root is still inactive, so the fields set by reflection below
                // are in place before the component initialises.
                _ucb = go.AddComponent<UltimateChatBox>();
                // A CanvasGroup is reused when the root already has one, or added when it has
                // none.
                var cg = go.GetComponent<CanvasGroup>();
                if (cg == null) cg = go.AddComponent<CanvasGroup>();
                // Each call throws if the chat box lacks the named field, which aborts assembly
                // into the fallback.
                SetField(_ucb, "baseTransform", rt);
                SetField(_ucb, "visibleChatBoundingBox", visible);
                SetField(_ucb, "chatContentBox", content);
                SetField(_ucb, "textObject", txt);
                SetField(_ucb, "useInputField", true);
                SetField(_ucb, "inputField", ucbInput);
                SetField(_ucb, "inputFieldTransform", inputBox);
                SetField(_ucb, "chatBoxCanvasGroup", cg);
                SetField(_ucb, "useExtraImage", true);
                SetField(_ucb, "extraImage", _ucbSend);
                SetField(_ucb, "horizontalSpacing", ChatRules.HorizontalSpacing);
                SetField(_ucb, "contentPosition", new Vector2(0f, ChatRules.ContentPositionY));      // extra room above the content
                SetField(_ucb, "inputFieldSize", ChatRules.InputFieldSize); // one-line draft box
                SetField(_ucb, "inputFieldPosition", ChatRules.InputFieldPosition);
                SetField(_ucb, "inputFieldTextAreaSize", ChatRules.InputTextAreaSize);
                SetField(_ucb, "inputFieldTextHorizontalPosition", ChatRules.InputTextHorizontal);
                SetField(_ucb, "extraImageWidth", ChatRules.SendButtonWidth);
                SetField(_ucb, "extraImageHeight", ChatRules.SendButtonHeight);
                SetField(_ucb, "extraImageHorizontalPosition", ChatRules.SendButtonHorizontal);
                // Visible history is clamped to 2-20 lines, the same range the fallback log uses.
                SetField(_ucb, "visibleLineCount", Mathf.Clamp(Cfg.ChatVisibleLines.Value, 2, 20));
                SetField(_ucb, "fadeWhenDisabled", true);
                SetField(_ucb, "toggledAlpha", 0f);

                // keep the input strictly keyboard-driven
                UltimateChatBox.ValsaVanAllowClickOpen = false;
                // Update refreshes this static flag every frame so changes to the setting take
                // effect without rebuilding.
                UltimateChatBox.ValsaVanEnterSends = Cfg.ChatEnterSends.Value;

                // Empty key so the first ApplyChatLayout cannot be skipped as unchanged.
                _layoutKey = "";
                ApplyChatLayout();                                // position before its first activation pass
                // Each of these handlers turns a chat box event into this class's send or close
                // logic.
                _ucb.OnInputFieldSubmitted += OnUcbSubmit;                 // fires with the raw field text at the instant of submit
                _ucb.OnInputFieldDisabled += OnUcbInputDisabled;
                _ucb.OnExtraImageInteract += OnSendButton;                 // the send button

                // Activating the root runs the chat box's own setup with the fields set above.
                go.SetActive(true);
                // These text settings are applied again now that the box is active, so they stay
                // in force after its setup has run.
                iaTxt.enableWordWrapping = false;
                iaTxt.raycastTarget = false;
                txt.raycastTarget = false;
                _ucbPlaceholder.enableWordWrapping = false;
                _ucbPlaceholder.overflowMode = TextOverflowModes.Overflow;
                _ucbPlaceholder.raycastTarget = false;

                // Starts hidden. The activation frame is recorded because UcbReady waits two
                // frames from it before registering lines.
                _ucb.Disable(true);                                       // hidden until a chat key opens the field
                _ucbActiveFrame = Time.frameCount;
                // Forces one more placement pass now that the box is active.
                _layoutKey = "";
                ValsaVanPlugin.V("[ValsaVan] Ultimate Chat Box ready (prefab layout, send button, hidden until a chat key is pressed).");
                return true;
            }
            catch (Exception e)
            {
                ValsaVanPlugin.Log.LogWarning("ValsaVan: Ultimate Chat Box could not be assembled (" + e.Message + ") - using the built-in fallback chat.");
                // Any partly built object is removed and the references cleared, so no path treats
                // a broken box as usable.
                if (go != null) Destroy(go);
                _ucb = null; _ucbInput = null; _ucbSend = null;
                return false;
            }
        }

        /// <summary>
        /// Both anchors sit on one point, so sizeDelta is the absolute size in canvas units until
        /// the chat box sizes the rect itself.
        /// </summary>
        static RectTransform Child(RectTransform parent, string name, Vector2 anchor, Vector2 pivot)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = 5;
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = anchor; rt.anchorMax = anchor; rt.pivot = pivot;
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(100f, 20f);   // visible size before the first layout; UCB's own sizes overwrite it
            return rt;
        }

        /// <summary>
        /// Builds the placeholder hint from the channel and keys. For example, with Enter sending
        /// it reads "Say to everyone...   &lt;send key&gt;/Enter = send   Esc = cancel".
        /// </summary>
        static string SendHint(bool team) =>
            (team ? "Say to your team..." : "Say to everyone...") + "   " +
            Cfg.ChatSendKey.Value + (Cfg.ChatEnterSends.Value ? "/Enter" : "") + " = send   Esc = cancel";

        /// <summary>Fallback chat, used only if the prefab chat box could not be assembled:
        /// a transparent log bottom left with the input below it.</summary>
        void BuildFallbackChat()
        {
            // Default rect runs from 0.6% to 38% of the width and 10% to 44% of the height.
            // ApplyChatLayout later moves it to the configured box.
            _fbRoot = UiKit.Rect(_root, "ValsaVan Chat (fallback)", 0.006f, 0.10f, 0.38f, 0.44f);
            _fbGroup = _fbRoot.gameObject.AddComponent<CanvasGroup>();
            // Never catches clicks, and starts fully transparent until a message or typing makes
            // it visible.
            _fbGroup.blocksRaycasts = false;
            _fbGroup.alpha = 0f;
            var log = UiKit.Rect(_fbRoot, "Log", 0f, 0.13f, 1f, 1f);
            // Same 10-40 font clamp as the prefab path, so the setting behaves alike in both.
            _fbLog = UiKit.Label(log, "", Mathf.Clamp(Cfg.ChatFontSize.Value, 10, 40), TextAnchor.LowerLeft,
                new Color(1f, 1f, 1f, 1f), FontStyle.Normal, 0f, 0f, 1f, 1f);
            // Lines that do not fit are cut rather than spilling outside the log.
            _fbLog.verticalOverflow = VerticalWrapMode.Truncate;
            _fbLog.gameObject.AddComponent<Outline>();
            _fbInput = UiKit.Input(_fbRoot, "Say to everyone...", "", Cfg.MaxMessageLength.Value, 0f, 0f, 1f, 0.12f, false,
                Mathf.Clamp(Cfg.ChatFontSize.Value, 10, 40));
            // The input stays hidden until OpenChat activates it.
            _fbInput.gameObject.SetActive(false);
        }

        /// <summary>
        /// Formats one chat line and routes it to the prefab box, its pending queue, or the
        /// fallback log. It also extends the popup time, and any exception is only logged.
        /// </summary>
        void AddChat(string sender, int team, string text, bool teamOnly)
        {
            try
            {
                // ChatRules decides how far to extend the popup from now and the current value;
                // the sender flag tells it whether this is a player line or a system line.
                _popupUntil = ChatRules.PopupUntil(Time.unscaledTime, _popupUntil, sender != null,
                    Cfg.ChatMessagePopupSeconds.Value);
                if (_ucbOk && _ucb != null)
                {
                    string line = sender == null
                        ? ChatRules.FormatSystemLine(text)
                        : ChatRules.FormatPlayerLine(sender, UiKit.TeamHex(team), text, teamOnly);
                    // Lines that arrive before the box has been active for two frames are queued
                    // and flushed by Update.
                    if (UcbReady) RegisterUcb(line);
                    else { _chatQueue.Add(line); if (_chatQueue.Count > 200) _chatQueue.RemoveAt(0); }
                    return;
                }
                // With neither chat built, the message is discarded.
                if (_fbLog == null) return;                               // fallback chat
                // Player text and names are escaped; system text gets the same treatment. The
                // colours come from fixed tags around it.
                string msg = FbEscape(text);
                string fbLine = sender == null
                    ? "<color=#FFCC40>* " + msg + "</color>"
                    : "<color=" + UiKit.TeamHex(team) + ">" + (teamOnly ? "[TEAM] " : "") + FbEscape(sender) + ":</color> " + msg;
                _fbLines.Add(fbLine);
                while (_fbLines.Count > Mathf.Clamp(Cfg.ChatVisibleLines.Value, 2, 20)) _fbLines.RemoveAt(0);
                _fbLog.text = string.Join("\n", _fbLines.ToArray());
                _fbLastMsg = Time.unscaledTime;
            }
            catch (Exception e) { ValsaVanPlugin.V("chat: " + e.Message); }
        }

        /// <summary>Keeps player text from being read as rich-text tags in the fallback log.</summary>
        static string FbEscape(string s) =>
            string.IsNullOrEmpty(s) ? "" : s.Replace('<', '‹').Replace('>', '›');

        // --------------------------------------------------- typing

        void OnTmpSubmit(string _)
        {
            // When Enter does not send, re-focus the field on the next frame so typing can go on.
            if (_typing && !Cfg.ChatEnterSends.Value) _refocusFrame = Time.frameCount + 1;
        }

        /// <summary>
        /// Catches both legacy and TextMeshPro fields, so a chat key typed into any focused text
        /// box does not open chat.
        /// </summary>
        static bool TextFieldFocused()
        {
            var es = UnityEngine.EventSystems.EventSystem.current;
            var sel = es != null ? es.currentSelectedGameObject : null;
            return sel != null && (sel.GetComponent<InputField>() != null || sel.GetComponent<TMP_InputField>() != null);
        }

        /// <summary>
        /// Enters typing mode: records the frame and opening key, makes sure an EventSystem exists,
        /// takes input away from the player and focuses the active chat's input.
        /// </summary>
        void OpenChat(bool teamOnly)
        {
            // Opening again while already typing does nothing, which keeps the saved mouse state
            // and opening frame intact.
            if (_typing) return;
            _typing = true;
            _teamOnly = teamOnly;
            _openedFrame = Time.frameCount;
            // Remembers which binding opened chat so a leaked character of it can be removed from
            // the field.
            _openKey = teamOnly ? Cfg.TeamChatKey.Value : Cfg.ChatKey.Value;
            // Without an EventSystem the input field could not receive focus or keys.
            EnsureEventSystem();
            SuppressPlayerInput(true);
            string hint = SendHint(teamOnly);
            if (_ucbOk && _ucb != null)
            {
                if (_ucbPlaceholder != null) _ucbPlaceholder.text = hint;
                UltimateChatBox.ValsaVanSuppressEnterFrame = Time.frameCount;   // starting by Enter must not submit empty
                // Opens the chat box's field with empty text.
                _ucb.EnableInputField("");
            }
            else if (_fbInput != null)
            {
                ((Text)_fbInput.placeholder).text = hint;
                // The fallback input is shown, cleared and focused.
                _fbInput.gameObject.SetActive(true);
                _fbInput.text = "";
                _fbInput.ActivateInputField();
            }
        }

        /// <summary>
        /// Leaves typing mode without sending, restores player input and clears any input field
        /// selection. Sending paths call it after they send.
        /// </summary>
        void CloseChat()
        {
            // Does nothing when not typing, so it is safe to call from several close paths in one
            // frame.
            if (!_typing) return;
            _typing = false;
            // Read by BlockGameInput, CanOpen and hotkeysFree so the closing key press does not
            // act again this frame.
            _closedFrame = Time.frameCount;
            if (_ucbOk && _ucb != null)
            {
                try { _ucb.DisableInputField(); }     // does NOT send
                catch (Exception e) { ValsaVanPlugin.V("ucb: " + e.Message); }
            }
            else if (_fbInput != null)
            {
                _fbInput.DeactivateInputField();
                _fbInput.gameObject.SetActive(false);
            }
            // Clear any input field still selected in the EventSystem so it cannot keep reactivating.
            var es = UnityEngine.EventSystems.EventSystem.current;
            // Only input fields are deselected; other selected UI is left as it is.
            if (es != null && es.currentSelectedGameObject != null &&
                (es.currentSelectedGameObject.GetComponent<TMP_InputField>() != null ||
                 es.currentSelectedGameObject.GetComponent<InputField>() != null))
                es.SetSelectedGameObject(null);

            // Player input comes back last, after the field is closed and deselected.
            SuppressPlayerInput(false);
        }

        /// <summary>UltimateChatBox fires this with the raw field text at the instant of submit.
        /// Chat from the prefab's own submit is sent here and only here.</summary>
        void OnUcbSubmit(string text)
        {
            // Ignored once chat has already closed, so a late submit event cannot send twice.
            if (!_typing) return;
            // Prefers the field's live text and falls back to the event's text when the field is
            // empty.
            string raw = (_ucbInput != null && !string.IsNullOrEmpty(_ucbInput.text)) ? _ucbInput.text : text;
            // Whitespace-only messages are not sent, but chat still closes.
            if (!string.IsNullOrWhiteSpace(raw)) NetSession.I.SendChat(raw, _teamOnly);
            CloseChat();
        }

        /// <summary>The send button. A frame guard ignores the press that opened chat.</summary>
        void OnSendButton()
        {
            // A press counted in the same frame chat opened is ignored.
            if (!_typing || Time.frameCount - _openedFrame <= 0) return;
            SubmitNow();
        }

        /// <summary>Send whatever is in the box now (button, or a configured send key).</summary>
        void SubmitNow()
        {
            // Shared by the send button and the configurable send key.
            if (!_typing) return;
            // Reads from whichever chat is built; with neither it is empty and nothing is sent.
            string raw = _ucbOk && _ucbInput != null ? _ucbInput.text
                       : _fbInput != null ? _fbInput.text : "";
            if (!string.IsNullOrWhiteSpace(raw)) NetSession.I.SendChat(raw, _teamOnly);
            // The prefab field is cleared before closing so the next open starts empty.
            if (_ucbOk && _ucbInput != null) _ucbInput.text = "";
            CloseChat();      // closes after sending — no double-send
        }

        void OnUcbInputDisabled()
        {
            // Closes chat when the chat box shuts its input field on its own.
            if (_typing) CloseChat();
        }

        // ---------------------------------------------------- helpers

        void SuppressPlayerInput(bool suppress)
        {
            if (suppress == _inputSuppressed) return; // keep repeated Update calls idempotent
            _inputSuppressed = suppress;
            // On suppress the current mouse-look pause is saved and set. On release it is
            // restored, but stays paused while the game's own menu is open.
            if (suppress)
            {
                // pause mouse-look while typing, remembering its previous state
                _prevMousePaused = MouseLook.paused;
                MouseLook.paused = true;
            }
            else
            {
                // keep it paused if it was before, or if the game's own menu is open
                MouseLook.paused = _prevMousePaused || GameMenuOpen();
            }

            // Mouse-look is handled above either way; the controller toggle is skipped when there
            // is no live player with a controller.
            var am = ActorManager.instance;
            var player = am != null ? am.player : null;
            if (player == null || player.dead || player.controller == null) return;

            try
            {
                // A failing controller toggle is only logged.
                if (suppress) player.controller.DisableInput();
                else player.controller.EnableInput();
            }
            catch (Exception e) { ValsaVanPlugin.V("input toggle: " + e.Message); }
        }

        /// <summary>True while the game's own in-game menu is open.</summary>
        static bool GameMenuOpen()
        {
            // Any exception counts as the menu being closed.
            try { return IngameMenuUi.instance != null && IngameMenuUi.IsOpen(); }
            catch { return false; }
        }

        /// <summary>
        /// Runs only while online. While typing it handles Esc, the send key, stray hotkey text,
        /// re-focus and fallback Enter. Otherwise it opens chat from the chat keys.
        /// </summary>
        void HandleChatKeys()
        {
            if (_typing)
            {
                if (Input.GetKeyDown(KeyCode.Escape))        // close without sending
                {
                    CloseChat();
                    return;
                }

                // Needs at least one frame since opening and a send key ChatRules accepts, so the
                // opening press or an unusable binding cannot send.
                if (Time.frameCount - _openedFrame > 0 &&
                    ChatRules.IsValidSendKey(Cfg.ChatSendKey.Value) && Input.GetKeyDown(Cfg.ChatSendKey.Value))
                {
                    SubmitNow();                             // configurable send key
                    return;
                }

                // drop the opening key if it leaked into the field
                if (_ucbOk && _ucbInput != null)
                {
                    // ChatRules judges from the text, the opening key and the frames since opening
                    // whether the field holds only the leaked hotkey character; if so the field is
                    // emptied.
                    if (ChatRules.IsStrayHotkeyText(_ucbInput.text, _openKey, Time.frameCount - _openedFrame))
                        _ucbInput.text = string.Empty;
                    // after a submit, re-focus the cleared field and put the caret at the end
                    if (_refocusFrame > 0 && Time.frameCount >= _refocusFrame)
                    {
                        // The scheduled re-focus runs once, and the caret is then moved to the end
                        // on a frame where the field has focus.
                        _refocusFrame = 0;
                        if (!_ucbInput.isFocused) { _ucbInput.ActivateInputField(); _caretEnd = true; }
                    }
                    // Returns after moving the caret so nothing else acts in that frame.
                    if (_caretEnd && _ucbInput.isFocused) { _ucbInput.MoveTextEnd(false); _caretEnd = false; return; }
                }
                else if (_fbInput != null)
                {
                    // The fallback gets the same stray-key cleanup as the prefab field.
                    if (ChatRules.IsStrayHotkeyText(_fbInput.text, _openKey, Time.frameCount - _openedFrame))
                        _fbInput.text = string.Empty;
                    // In the fallback, Enter sends only when Enter-sends is on and more than one
                    // frame has passed since opening, so an opening Enter is not taken as a send.
                    if (Cfg.ChatEnterSends.Value && Time.frameCount - _openedFrame > 1 &&
                        (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
                        SubmitNow();
                }
                return;
            }

            if (_votePanelOpen) return;                       // the vote panel owns the keyboard — never open chat over it
            // ChatRules weighs the frames since the last close, the typing state and any focused
            // text field before a chat key may open chat.
            if (!ChatRules.CanOpen(Time.frameCount, _closedFrame, _typing, TextFieldFocused())) return;
            // The all-players key is checked first, so if both keys are bound alike the
            // all-players chat wins.
            if (Input.GetKeyDown(Cfg.ChatKey.Value)) { OpenChat(false); return; }
            if (Input.GetKeyDown(Cfg.TeamChatKey.Value)) OpenChat(true);
        }

        /// <summary>
        /// Set when the field is re-focused after a submit; cleared once the caret has been moved
        /// to the end.
        /// </summary>
        bool _caretEnd;

        /// <summary>Position everything from the config, and only rebuild when something changed.</summary>
        void ApplyChatLayout()
        {
            // Canvas size in canvas units, used for both the box placement and the layout key.
            var size = _root.rect.size;

            // Over the menu the chat fills the menu's published chat area.
            float sf = _canvas != null && _canvas.scaleFactor > 0 ? _canvas.scaleFactor : 1f;
            // The target chat rectangle in canvas units with a bottom-left origin, taken from the
            // menu area or from the chat settings.
            Rect box;
            // The menu area is used only while it is active and TryAreaRect finds a usable
            // rectangle for it.
            if (MenuChatArea != null && MenuChatArea.gameObject.activeInHierarchy
                && TryAreaRect(MenuChatArea, sf, out var menuRect))
            {
                // Insets the menu area by 6 units and keeps at least 40x30. For example, an area
                // at (10,20) sized 400x300 becomes (16,26) sized 388x288.
                const float pad = 6f;
                box = new Rect(menuRect.x + pad, menuRect.y + pad,
                    Mathf.Max(40f, menuRect.width - 2f * pad), Mathf.Max(30f, menuRect.height - 2f * pad));
            }
            else
            {
                // The chat size setting is clamped to 2-10 before ChatRules turns it into a box.
                float boxW = Mathf.Clamp(Cfg.ChatSize.Value, 2f, 10f);
                box = ChatRules.BoxRect(Cfg.ChatPositionX.Value, Cfg.ChatPositionY.Value, boxW, size.x, size.y, 0.5f);
                // On the title screen ChatRules.ClearHud moves the box away from the menu.
                if (GameManager.IsIngame(out var ig) && !ig)     // title screen keeps the chat clear of the menu
                    box = ChatRules.ClearHud(box, size.x, size.y, sf, 10f);
            }

            // Only the box, the canvas size and the font size make up the key. Changes to other
            // settings reach the layout only when a caller clears the key.
            string key = box.ToString("F1") + size.ToString("F1") + Cfg.ChatFontSize.Value;
            if (key == _layoutKey) return;
            _layoutKey = key;

            try
            {
                float wRatio, vPosY, boxSize, spacing;
                // ChatRules converts the box into the chat box's position ratio, size and spacing
                // values.
                ChatRules.FitToRect(box, size.x, size.y, out wRatio, out vPosY, out boxSize, out spacing);

                if (_ucbOk && _ucb != null)
                {
                    SetField(_ucb, "chatBoxPosition", new Vector2(wRatio, vPosY));
                    SetField(_ucb, "chatBoxSize", boxSize);
                    SetField(_ucb, "chatBoxSizeRatio", new Vector2(1f, spacing));
                    SetField(_ucb, "verticalSpacing", ChatRules.VerticalSpacingFor(spacing));
                    int fontSize = Mathf.Clamp(Cfg.ChatFontSize.Value, 10, 40);
                    SetField(_ucb, "smartFontSize", ChatRules.SmartFontSize(fontSize, box.height));
                    SetField(_ucb, "inputFieldSmartFontSize", ChatRules.InputSmartFontSize(fontSize, box.height));
                    // Repositions at once only when active; activation paths clear the key so an
                    // inactive box is placed later.
                    if (_ucb.gameObject.activeInHierarchy) _ucb.UpdatePositioning();
                    // Padding is re-checked because the font size written just above may have
                    // changed.
                    GuardInputMask();
                }
                else if (_fbRoot != null)
                {
                    // The fallback root is pinned to the bottom-left corner so the box's position
                    // and size apply in canvas units directly.
                    _fbRoot.anchorMin = Vector2.zero; _fbRoot.anchorMax = Vector2.zero; _fbRoot.pivot = Vector2.zero;
                    _fbRoot.anchoredPosition = box.position;
                    _fbRoot.sizeDelta = box.size;
                }
            }
            catch (Exception e) { ValsaVanPlugin.V("chat layout: " + e.Message); }
        }

        /// <summary>Screen-space rectangle (in root-canvas points, bottom-left origin) of a
        /// published menu area. False when there is nothing usable to anchor to.</summary>
        static bool TryAreaRect(RectTransform areaRt, float sf, out Rect rect)
        {
            // Returns false, leaving rect at default, when the area has no parent canvas.
            rect = default;
            var c = areaRt.GetComponentInParent<Canvas>();
            if (c == null) return false;
            var root = c.rootCanvas;
            // Overlay canvases convert with a null camera; other render modes use the root
            // canvas's camera.
            var cam = root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;

            var corners = new Vector3[4];
            // Corner 0 is bottom-left and corner 2 top-right in Unity's world-corner order.
            areaRt.GetWorldCorners(corners);                              // BL, TL, TR, BR
            Vector2 bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);   // Unity screen space, y up
            Vector2 tr = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
            // Divides pixels by the scale factor to get canvas units. For example, at 1.5 a corner
            // at (300,150) px becomes (200,100).
            rect = new Rect(bl.x / sf, bl.y / sf, (tr.x - bl.x) / sf, (tr.y - bl.y) / sf);
            // Rects 10 units or smaller on either side count as unusable.
            return rect.width > 10f && rect.height > 10f;
        }

        /// <summary>If there is no EventSystem, create a private one so UI input works.
        /// Update removes ours again once another one exists.</summary>
        void EnsureEventSystem()
        {
            // Nothing is created when any EventSystem is current or this overlay already made one.
            if (UnityEngine.EventSystems.EventSystem.current != null || _ownEventSystem != null) return;
            var es = new GameObject("ValsaVan EventSystem", typeof(UnityEngine.EventSystems.EventSystem),
                                    typeof(UnityEngine.EventSystems.StandaloneInputModule));
            // Kept across scene loads like the overlay itself; Update deletes it once another
            // EventSystem appears.
            DontDestroyOnLoad(es);
            _ownEventSystem = es;
        }

        /// <summary>
        /// The EventSystem this overlay created, if any.
        /// </summary>
        GameObject _ownEventSystem;
        /// <summary>
        /// Next unscaled time to check for duplicate EventSystems.
        /// </summary>
        float _esCheck;

        /// <summary>
        /// Per-frame driver. Chat activation, layout and keys run first, then the toast, stats,
        /// player list, name tags, vote, voice, load-wait, killcam and end panel, then the scale,
        /// recovery and EventSystem housekeeping.
        /// </summary>
        void Update()
        {
            var ns = NetSession.I;
            bool online = ns != null && ns.Online;
            bool inGame = ns != null && ns.InGame;
            float now = Time.unscaledTime;

            // Keeps the chat box's static Enter-sends flag in step with the setting every frame.
            TankAndHealerStudioAssets.UltimateChatBox.ValsaVanEnterSends = Cfg.ChatEnterSends.Value;

            // The chat box is active only while online or previewing; typing and visibility
            // are managed by the open/popup state below.
            bool previewing = now < _previewUntil;
            // Chat runs only when enabled and either online or previewing.
            bool wantUcb = Cfg.EnableChat.Value && (online || previewing);
            // Acts only when the active state actually has to change.
            if (_ucbOk && _ucb != null && _ucb.gameObject.activeSelf != wantUcb)
            {
                _ucb.gameObject.SetActive(wantUcb);
                if (wantUcb)
                {
                    // On each reactivation the box is hidden and cleared, the layout is forced and
                    // the two-frame wait restarts.
                    _ucb.Disable(true);                 // build its message area and caret cleanly
                    _layoutKey = "";                    // force a placement pass against the new area
                    _ucbActiveFrame = Time.frameCount;  // ...and give it two frames before any use
                }
            }
            // The fallback root follows the same active rule as the prefab box.
            if (_fbRoot != null && _fbRoot.gameObject.activeSelf != wantUcb) _fbRoot.gameObject.SetActive(wantUcb);

            if (wantUcb)
            {
                // Cheap when nothing changed, since the layout key makes it return early.
                ApplyChatLayout();

                // flush chat that arrived before the box's first activation pass
                if (_chatQueue.Count > 0 && UcbReady)
                {
                    // Each queued line goes through RegisterUcb in arrival order, and the queue is
                    // then emptied.
                    foreach (var q in _chatQueue) RegisterUcb(q);
                    _chatQueue.Clear();
                }
                GuardInputMask();

                // Chat keys are read only while online; a preview that is not online cannot keep
                // chat open.
                if (online) HandleChatKeys();
                else if (_typing) CloseChat();

                // Chat shows while typing, during the popup window after a message, or while
                // previewing. The fallback fades over about a quarter second, at 4 alpha per
                // second.
                bool visible = _typing || now < _popupUntil || previewing;
                if (_ucbOk && _ucb != null)
                {
                    // Enable and Disable are called only on a change, using the box's own enabled
                    // state.
                    if (visible && !_ucb.IsEnabled) _ucb.Enable();
                    else if (!visible && _ucb.IsEnabled) _ucb.Disable(false);
                }
                else if (_fbGroup != null) _fbGroup.alpha = visible ? 1f : Mathf.MoveTowards(_fbGroup.alpha, 0f, Time.unscaledDeltaTime * 4f);
            }
            else if (_typing) CloseChat();

            // Toasts update whether or not chat is active.
            UpdateToast();

            // Hotkeys are free when not typing and more than one frame after a chat or vote close,
            // so the closing press cannot also toggle a panel.
            bool hotkeysFree = !_typing && Time.frameCount - _closedFrame > 1;

            // net-stats
            if (inGame && hotkeysFree && Input.GetKeyDown(Cfg.NetStatsKey.Value)) _showStats = !_showStats;
            // UpdateStats runs even when hidden so the FPS average keeps sampling.
            UpdateStats(inGame && _showStats);

            // player list
            bool showList = inGame && hotkeysFree && Input.GetKey(Cfg.PlayerListKey.Value);
            // The player list shows only while its key is held in game.
            if (_playerList.gameObject.activeSelf != showList) _playerList.gameObject.SetActive(showList);
            if (showList) UpdatePlayerList();

            // Called even when off so leftover tags get hidden.
            UpdateNameTags(inGame && Cfg.ShowNameTags.Value);
            // The host's Esc clears a pending vote load unless a panel or hotkey state already
            // claims the key.
            if (hotkeysFree && !_votePanelOpen && EscStopsLoad) VoteManager.ClearPending();
            UpdateVote(inGame, hotkeysFree);
            // The held player list hides the voice list and, below, the load-wait banner, which
            // share screen space with it.
            UpdateVoiceHud(inGame, showList);
            UpdateLoadWait(inGame, showList);
            UpdateKillcamHud(inGame);

            // end-of-match panel
            if (_endPanel.gameObject.activeSelf)
            {
                // Leaving the match hides a still-open end panel.
                if (!inGame) HideEnd();
                else
                {
                    // The match is over - the player must be able to click the panel's buttons.
                    Cursor.lockState = CursorLockMode.None;
                    // The cursor is freed every frame while the panel is shown, so game code
                    // relocking it does not hide the buttons.
                    Cursor.visible = true;
                    EnsureEventSystem();
                    // The host button reads END VOTE during a vote, NEXT MAP with a non-empty map
                    // cycle, otherwise PLAY AGAIN.
                    var nlab = ValsaVan.Net.VoteManager.Active ? "END VOTE"
                               : (ns.Settings.UseCycle && ns.Settings.Cycle.Count > 0) ? "NEXT MAP" : "PLAY AGAIN";
                    // The label is written only when it differs from the last one set.
                    if (ns.IsHost && nlab != _endNextLabel) { _endNextLabel = nlab; UiKit.SetText(_endNext, nlab); } // set only on change
                    // The countdown line shows the vote time left, the host's next-map countdown,
                    // or just the next map name. Clients outside a vote see nothing.
                    _endCountdown.text = ValsaVan.Net.VoteManager.Active
                        ? "Voting on the next map - " + Mathf.CeilToInt(ValsaVan.Net.VoteManager.SecondsLeft) + " s  (" + Cfg.VoteKey.Value + " opens the vote)"
                        : (ns.IsHost && ns.NextMapAt > 0f)
                        ? "Next: " + ns.PeekNextName() + " in " + Mathf.Max(0, Mathf.CeilToInt(ns.NextMapAt - Time.unscaledTime)) + " s"
                        : (ns.IsHost ? "Next: " + ns.PeekNextName() : "");
                }
            }

            // live-apply the user-configurable overlay scale
            var rv = new Vector2(1920f, 1080f) / Mathf.Clamp(Cfg.OverlayScale.Value, 0.5f, 2f);
            // The scaler is touched only when the computed reference differs, so the setting
            // applies live without rebuilding.
            if (_scaler != null && _scaler.referenceResolution != rv) _scaler.referenceResolution = rv;

            // recovery: chat enabled later — build it now
            if (Cfg.EnableChat.Value && !_ucbOk && _fbRoot == null) { _ucbOk = TryBuildUcb(); if (!_ucbOk) BuildFallbackChat(); }
            // The fallback log font follows the setting, clamped to 10-40.
            if (_fbLog != null && _fbLog.fontSize != Mathf.Clamp(Cfg.ChatFontSize.Value, 10, 40))
                _fbLog.fontSize = Mathf.Clamp(Cfg.ChatFontSize.Value, 10, 40);

            // dedupe EventSystems: drop ours once another one exists
            if (_ownEventSystem != null && Time.unscaledTime > _esCheck)
            {
                // The duplicate check runs at most once a second.
                _esCheck = Time.unscaledTime + 1f;
                // More than one EventSystem means another exists, so the overlay's own copy is
                // destroyed.
                if (UnityEngine.Object.FindObjectsOfType<UnityEngine.EventSystems.EventSystem>().Length > 1)
                {
                    Destroy(_ownEventSystem);
                    _ownEventSystem = null;
                }
            }
        }

        /// <summary>Shows queued toasts one at a time and fades the last one out.</summary>
        void UpdateToast()
        {
            // Shows the next toast only once the current one's time has run out; otherwise the
            // finished toast fades.
            float now = Time.unscaledTime;
            // Enough time has passed and a toast is waiting, so the next one is shown.
            if (now >= _toastUntil && _toasts.Count > 0)
            {
                var next = _toasts.Dequeue();
                _toast.text = next.Key;
                // Each toast stays at least half a second, even with a shorter or negative
                // duration.
                _toastUntil = now + Mathf.Max(0.5f, next.Value);
                _toastGroup.alpha = 1f;
            }
            else if (now >= _toastUntil)
                _toastGroup.alpha = Mathf.MoveTowards(_toastGroup.alpha, 0f, Time.unscaledDeltaTime * 3f);
        }

        /// <summary>Throughput / ping / voice / anti-cheat readout.</summary>
        void UpdateStats(bool show)
        {
            // FPS is frames divided by elapsed time over windows of at least 0.5 s. For example,
            // 31 frames in 0.51 s shows 61.
            _frames++;
            _fpsT += Time.unscaledDeltaTime;
            if (_fpsT >= 0.5f) { _fps = _frames / _fpsT; _frames = 0; _fpsT = 0f; }

            var wrapGo = _netStats.transform.parent.gameObject;
            if (wrapGo.activeSelf != show) wrapGo.SetActive(show);
            // The text is rebuilt at most once a second, so the byte and packet deltas below are
            // per-second rates.
            if (!show || Time.unscaledTime < _statsNext) return;
            _statsNext = Time.unscaledTime + 1f;

            var ns = NetSession.I;
            var rv = ns.Transport;
            long sent = rv.BytesSent, recv = rv.BytesReceived;
            long ps = rv.PacketsSent, pr = rv.PacketsReceived;
            // Counters are differenced against the previous refresh. For example, 51200 more bytes
            // sent gives 50.0 KB/s.
            float outKb = (sent - _lastSent) / 1024f;
            float inKb = (recv - _lastRecv) / 1024f;
            long outPk = ps - _lastPS;
            long inPk = pr - _lastPR;
            // The host averages ping over players with a connection other than -1, the local
            // host's own entry. A client asks the transport for ping to connection 0.
            _lastSent = sent; _lastRecv = recv; _lastPS = ps; _lastPR = pr;

            // On a client the ping to the host; on the host an average over the clients.
            int pingMs = ns.IsHost
                ? (ns.Players.Count > 1
                    ? (int)ns.Players.Where(p => p.Conn != -1).Average(p => p.Ping)
                    : 0)
                : rv.GetPingMs(0, false);

            var sb = new System.Text.StringBuilder();
            sb.Append("<b>ValsaVan ").Append(ValsaVanPlugin.Version).Append("</b>  ").Append(ns.IsHost ? "HOST" : "CLIENT").Append('\n');
            sb.Append("FPS ").Append(_fps.ToString("0")).Append("   ").Append(ns.IsHost ? "avg client ping " : "ping ").Append(pingMs).Append(" ms\n");
            sb.Append("Out ").Append(outKb.ToString("0.0")).Append(" KB/s (").Append(outPk).Append(" pkt/s)\n");
            sb.Append("In  ").Append(inKb.ToString("0.0")).Append(" KB/s (").Append(inPk).Append(" pkt/s)\n");
            sb.Append("Send failures ").Append(rv.SendFailures).Append('\n');
            // Loss is read only on a client; -1 on the host leaves the loss text out.
            int lossPct = ns.IsHost ? -1 : rv.GetLossPercent(0, false);
            sb.Append("Transport ").Append(rv.KindName)
              .Append(lossPct >= 0 ? "   loss " + lossPct + " %" : "")
              .Append(rv.IdentityVerified ? "" : "   (identities self-reported)").Append('\n');
            sb.Append("Actors ").Append(NetActors.Count).Append("   Vehicles ").Append(NetVehicles.Count).Append('\n');
            sb.Append("Players ").Append(ns.Players.Count).Append("   Tick ").Append(Cfg.TickRate.Value).Append(" Hz\n");
            // The snapshot budget line appears only on the host and only when snapshots have
            // recipients.
            if (ns.IsHost && NetActors.StatRecipients > 0)
                sb.Append("Snapshots ").Append((NetActors.StatSentBps / 1024f).ToString("0.0"))
                  .Append(" KB/s to ").Append(NetActors.StatRecipients).Append(" players, budget ")
                  .Append((NetActors.StatBudgetBps / 1024f).ToString("0.0")).Append(" KB/s each\n");

            sb.Append("Voice out ").Append(VoiceChat.OutKBps.ToString("0.0")).Append(" / in ")
              .Append(VoiceChat.InKBps.ToString("0.0"))
              .Append(ns.IsHost ? " / relayed " + VoiceChat.RelayKBps.ToString("0.0") : "")
              .Append(" KB/s, talking ").Append(VoiceChat.ActiveSpeakers).Append(", dropped ").Append(VoiceChat.Dropped).Append('\n');
            sb.Append("Hits ok ").Append(HitValidation.Accepted)
              .Append(" / rejected ").Append(HitValidation.Rejected).Append('\n');
            sb.Append("Anti-cheat ").Append(Cfg.EnableAntiCheat.Value ? "ON" : "OFF")
              .Append(" (local detections ").Append(AntiCheat.LocalDetections).Append(")\n");
            // Wind is shown as the magnitude of the Ballistics wind vector.
            sb.Append("Wind ").Append(Ballistics.Wind().magnitude.ToString("0.0")).Append(" m/s");

            _netStats.text = sb.ToString();
        }

        /// <summary>The killcam HUD (info panel, progress bar and the skip hint), shown only
        /// while a killcam plays.</summary>
        void UpdateKillcamHud(bool inGame)
        {
            // Shown only in game while a killcam plays and its HUD setting is on; the info panel
            // and bar toggle together.
            bool show = inGame && Killcam.Playing && Cfg.KillcamHud.Value;
            if (_kcInfo.gameObject.activeSelf != show) { _kcInfo.gameObject.SetActive(show); _kcBar.gameObject.SetActive(show); }
            if (!show) return;

            var sb = new System.Text.StringBuilder();
            sb.Append("<size=24><color=#FF5240>").Append(Killcam.Final ? "FINAL KILLCAM" : "KILLCAM").Append("</color></size>");
            if (Killcam.SlowMotion) sb.Append("  <color=#9FB8FF>SLOW MOTION</color>");
            // The killer's team is clamped to 0-1 before picking its colour.
            sb.Append("\n<size=17><color=")                                 // killer in its team colour, then the victim
              .Append(UiKit.TeamHex(Mathf.Clamp(Killcam.HudKillerTeam, 0, 1))).Append(">").Append(Killcam.HudKiller).Append("</color>")
              .Append(" <color=#DDDDDD>killed ").Append(Killcam.HudVictim).Append("</color></size>\n");
            // The weapon line is left out when the weapon name is empty.
            if (Killcam.HudWeapon.Length > 0)
                sb.Append("WEAPON  <color=#FFFFFF>").Append(Killcam.HudWeapon).Append("</color>\n");
            sb.Append("DISTANCE  <color=#FFFFFF>").Append(Mathf.RoundToInt(Killcam.HudDistance)).Append(" m</color>\n");
            // a negative value means no health reading — leave the line out
            if (Killcam.HudHealth >= 0f)
                sb.Append("KILLER HEALTH  <color=#FFFFFF>")
                  .Append(Mathf.RoundToInt(Mathf.Clamp01(Killcam.HudHealth) * 100f)).Append(" %</color>\n");
            sb.Append("CAMERA  <color=#FFFFFF>").Append(Killcam.ViewName).Append("</color>");
            if (Killcam.CanSkip) sb.Append("\n<color=#FFCC40>").Append(Cfg.KillcamSkipKey.Value).Append("</color> = skip");
            _kcInfoText.text = sb.ToString();

            // The fill's right anchor follows Killcam.Progress, widening the bar from left to
            // right.
            _kcFill.anchorMax = new Vector2(Killcam.Progress, 1f);
        }

        /// <summary>"Waiting for N players to load" while a match is held for players still
        /// loading, so the wait never reads as a broken pause.</summary>
        void UpdateLoadWait(bool inGame, bool listHeld)
        {
            // Shown in the in-game phase before the match has started, unless the player list is
            // held.
            var ns = NetSession.I;
            // The held player list suppresses the banner while it is shown.
            bool show = inGame && ns.Phase == ValsaVan.Net.Phase.InGame && !ns.MatchGo && !listHeld;
            if (_loadWait.gameObject.activeSelf != show) _loadWait.gameObject.SetActive(show);
            if (!show) return;
            // Lists at most three names and a "+N" count. For example, 5 waiting gives 3 names
            // then " +2"; the host also sees the forced-start countdown.
            var waiting = ns.Players.Where(p => !p.Loaded).Select(p => p.Name).ToList();
            _loadWaitText.text = waiting.Count == 0
                ? "Starting..."
                : "WAITING FOR " + waiting.Count + (waiting.Count == 1 ? " PLAYER" : " PLAYERS") + " TO LOAD: "
                  + string.Join(", ", waiting.Take(3).ToArray()) + (waiting.Count > 3 ? " +" + (waiting.Count - 3) : "")
                  + (ns.IsHost ? "  (starts anyway in " + ns.LoadSecondsLeft + " s)" : "");
        }

        void UpdateVoiceHud(bool inGame, bool listHeld)
        {
            // Both voice widgets need voice chat on, an active match and the player list not held.
            bool activeHudAllowed = inGame && Cfg.VoiceChat.Value && !listHeld;
            bool wantList = activeHudAllowed && Cfg.VoiceSpeakingHud.Value;
            var talking = wantList ? VoiceChat.Talking() : null;
            // The speaker list shows only when someone is talking.
            bool shown = wantList && talking.Count > 0;
            if (_voiceList.gameObject.activeSelf != shown) _voiceList.gameObject.SetActive(shown);
            if (shown)
            {
                var sb = new System.Text.StringBuilder();
                // At most 8 speakers are listed, each tagged DEAD, VEHICLE or RADIO by route, and
                // more speakers become "+N more".
                for (int i = 0; i < talking.Count && i < 8; i++)
                {
                    VoiceRoute route = talking[i].Value;
                    sb.Append(route == VoiceRoute.Dead ? "<color=#AAAAAA>DEAD</color>  " :
                              route == VoiceRoute.Intercom ? "<color=#9FB8FF>VEHICLE</color>  " :
                              route == VoiceRoute.Radio ? "<color=#FFCC40>RADIO</color>  " : "")
                      .Append("<color=").Append(UiKit.TeamHex(talking[i].Key.Team)).Append('>')
                      .Append(talking[i].Key.Name).Append("</color>  <color=#73FF73>((·))</color>\n");
                }
                if (talking.Count > 8) sb.Append("+").Append(talking.Count - 8).Append(" more");
                _voiceListText.text = sb.ToString().TrimEnd('\n');
            }

            // host mute and microphone state are separate; a mute must be visible even
            // while not transmitting.
            var me = inGame ? NetSession.I.Me : null;
            // The mic widget also shows while muted by the host, in open-mic mode or with toggle
            // on, even when not transmitting.
            bool muted = me != null && me.VoiceMuted;
            bool mike = VoiceChat.Mode == VoiceTalkMode.OpenMic;
            bool toggleOn = VoiceChat.ToggledOn;
            bool wantMic = activeHudAllowed && Cfg.VoiceMicHud.Value &&
                           (VoiceChat.Transmitting || muted || mike || toggleOn);
            if (_voiceMic.gameObject.activeSelf != wantMic) _voiceMic.gameObject.SetActive(wantMic);
            if (!wantMic) return;

            // Maps the mic level to 0-10 bars at 6 dB each from -60 dB. For example, -60 dB gives
            // 0, -30 dB gives 5 and 0 dB gives 10.
            int bars = Mathf.Clamp(Mathf.RoundToInt((VoiceChat.MicLevelDb + 60f) / 6f), 0, 10);
            string meter = "<color=#73FF73>" + new string('|', bars) + "</color>" +
                           "<color=#555555>" + new string('|', 10 - bars) + "</color>";
            // The host mute takes precedence over every talking state, then transmitting, then
            // toggle-on, then the open-mic idle line.
            _voiceMicText.text = muted
                ? "<color=#FF6152>VOICE MUTED BY HOST</color>"
                : VoiceChat.Transmitting
                    ? (VoiceChat.TxChannel == VoiceChannel.Radio ? "<color=#FFCC40>TEAM RADIO</color>" : "<color=#73FF73>TALKING</color>") +
                      (toggleOn ? " <color=#AAAAAA>(ON)</color>  " : "  ") + meter
                : toggleOn
                    ? ((VoiceChat.TxChannel == VoiceChannel.Radio ? "<color=#FFCC40>RADIO ON</color>  " : "<color=#73FF73>MIC ON</color>  ") + meter)
                    : "<color=#AAAAAA>OPEN MIC</color>  " + meter;
        }

        #region player list

        /// <summary>
        /// Builds one line per player, grouped by team, into a single text block or into up to six
        /// columns once there are more than 24 players.
        /// </summary>
        void UpdatePlayerList()
        {
            var ns = NetSession.I;
            bool wide = ns.Players.Count > 24;
            // Re-lays out on a wide change, or when wide but the columns do not exist yet.
            if (wide != _plWide || (wide && _plCols.Count == 0)) LayoutPlayerList(wide);

            string header = "<b>PLAYERS</b>  (" + ns.Players.Count + "/" + ns.Settings.MaxPlayers + ")";

            _plLines.Clear();
            // Only teams 0 and 1 are listed; in wide mode each team gets a heading with its count.
            for (int team = 0; team <= 1; team++)
            {
                int n = 0; foreach (var p0 in ns.Players) if (p0.Team == team) n++;
                if (wide) _plLines.Add("<b><color=" + UiKit.TeamHex(team) + ">" + (team == 0 ? "EAGLE" : "RAVEN") + "</color></b>  " + n);
                foreach (var p in ns.Players) if (p.Team == team) _plLines.Add(PlayerLine(p, wide));
            }

            if (!wide)
            {
                _playerListText.text = header + "\n\n" + string.Join("\n", _plLines.ToArray());
                return;
            }

            // 25+ players → up to six columns; beyond that the text shrinks to stay on screen
            _playerListText.text = header;
            // 15 is the column font size before any shrinking. Each row is 1.15 times the font
            // size.
            const int baseSize = 15;
            float columnHeight = _plCols[0].rectTransform.rect.height;
            // Until the columns have a height, 46 rows are assumed. For example, a 600-unit column
            // holds floor(600/17.25) = 34 rows.
            int rows = columnHeight > 1f ? Mathf.Max(1, Mathf.FloorToInt(columnHeight / (baseSize * 1.15f))) : 46;
            int size = baseSize;
            // Shrinks the font only when the lines exceed rows times columns. For example, 130
            // lines in a 300-unit column need 22 per column, giving size 11 and 23 rows.
            if (_plLines.Count > rows * _plCols.Count && columnHeight > 1f)
            {
                // shrink so everything fits the 6 columns instead of one column going off screen
                int perCol = Mathf.CeilToInt(_plLines.Count / (float)_plCols.Count);
                size = Mathf.Clamp(Mathf.FloorToInt(columnHeight / (perCol * 1.15f)), 10, baseSize);
                rows = Mathf.Max(1, Mathf.FloorToInt(columnHeight / (size * 1.15f)));
            }
            // Uses just enough columns for the lines. For example, 66 lines at 34 rows gives 2
            // columns of 33.
            int columns = Mathf.Clamp(Mathf.CeilToInt(_plLines.Count / (float)rows), 1, _plCols.Count);
            int perColumn = Mathf.Max(1, Mathf.CeilToInt(_plLines.Count / (float)columns));

            // Columns beyond the ones needed are hidden.
            for (int c = 0; c < _plCols.Count; c++)
            {
                bool used = c < columns;
                if (_plCols[c].gameObject.activeSelf != used) _plCols[c].gameObject.SetActive(used);
                if (!used) continue;
                _plCols[c].fontSize = size;
                _plCols[c].text = string.Join("\n", _plLines.Skip(c * perColumn).Take(perColumn).ToArray());
            }
        }

        static string PlayerLine(RvPlayer p, bool compact)
        {
            // In wide mode names over 22 characters are cut to 21 plus "~".
            string name = compact && p.Name.Length > 22 ? p.Name.Substring(0, 21) + "~" : p.Name;
            var sb = new System.Text.StringBuilder();
            sb.Append("<color=").Append(UiKit.TeamHex(p.Team)).Append('>').Append(name).Append("</color>");
            // Connection -1 marks the host, which shows a HOST tag instead of a ping.
            if (p.Conn == -1) sb.Append("  <color=#FFCC40>HOST</color>");
            else sb.Append("  ").Append(p.Ping).Append(" ms");
            if (!p.Loaded) sb.Append("  <color=#FFB84D>loading</color>");
            if (VoiceChat.IsSpeaking(p.Conn)) sb.Append("  <color=#73FF73>((·))</color>");
            // A host mute takes precedence over the local per-player mute.
            if (p.VoiceMuted) sb.Append("  <color=#FF6152>MUTED</color>");                   // host mute — everyone sees it
            else if (VoiceChat.IsMuted(p)) sb.Append("  <color=#AAAAAA>muted by you</color>"); // my own per-player mute
            return sb.ToString();
        }

        /// <summary>Repurpose the big panel into a 6-column scoreboard once 25+ are online.</summary>
        void LayoutPlayerList(bool wide)
        {
            // Wide mode widens the panel across most of the screen and gives the header a thin top
            // strip. Narrow mode restores the side panel.
            _plWide = wide;
            _playerList.anchorMin = wide ? new Vector2(0.03f, 0.06f) : new Vector2(0.72f, 0.40f);
            _playerList.anchorMax = wide ? new Vector2(0.97f, 0.95f) : new Vector2(0.995f, 0.95f);
            var r = _playerListText.rectTransform;
            r.anchorMin = wide ? new Vector2(0.01f, 0.95f) : Vector2.zero;
            r.anchorMax = wide ? new Vector2(0.99f, 1f) : Vector2.one;
            // The six columns are created once and then only shown or hidden.
            if (wide && _plCols.Count == 0)
                for (int c = 0; c < 6; c++)
                    _plCols.Add(UiKit.Label(_playerList, "", 15, TextAnchor.UpperLeft, Color.white, FontStyle.Normal,
                        c / 6f + 0.004f, 0.01f, (c + 1) / 6f - 0.004f, 0.94f));
            foreach (var t in _plCols) t.gameObject.SetActive(wide);
        }

        #endregion

        #region name tags

        /// <summary>A pooled floating name-tag label, created on first use.</summary>
        Text Tag(int i)
        {
            // The pool grows until index i exists; labels are reused afterwards.
            while (_tags.Count <= i)
            {
                var rt = UiKit.Rect(_tagRoot, "Tag", 0.5f, 0.5f, 0.5f, 0.5f);
                rt.sizeDelta = new Vector2(320f, 30f);
                var label = rt.gameObject.AddComponent<Text>();
                label.font = UiKit.F;
                label.fontSize = 18;
                label.alignment = TextAnchor.MiddleCenter;
                label.fontStyle = FontStyle.Bold;
                label.raycastTarget = false;
                rt.gameObject.AddComponent<Outline>();
                _tags.Add(label);
            }
            var tag = _tags[i];
            // A reused label that was hidden is reactivated before being returned.
            if (!tag.gameObject.activeSelf) tag.gameObject.SetActive(true);
            return tag;
        }

        /// <summary>
        /// Places one tag over each visible remote player and hides the rest.
        /// </summary>
        void UpdateNameTags(bool on)
        {
            int used = 0;
            if (on)
            {
                // Falls back to Camera.main when the game reports no main camera.
                var cam = GameManager.GetMainCamera();
                if (cam == null) cam = Camera.main;
                if (cam != null)
                {
                    float maxD = Cfg.NameTagMaxDistance.Value;
                    foreach (var a in NetActors.All)
                    {
                        // Only live remote player puppets that are not retired get tags.
                        if (!a.IsPlayer || !a.Puppet || a.Retired || a.Actor == null || a.Actor.dead) continue;
                        // Aims 2.15 world units above the actor's position.
                        Vector3 sp = cam.WorldToScreenPoint(a.Actor.Position() + Vector3.up * 2.15f);
                        // z is the depth in front of the camera, so this skips players behind it
                        // and those beyond the maximum distance.
                        if (sp.z <= 0f || sp.z > maxD) continue;
                        var tag = Tag(used++);
                        tag.text = Cfg.VoiceNameTagMarks.Value && VoiceChat.IsSpeaking(a.OwnerConn)
                            ? "((·)) " + a.Name
                            : a.Name;
                        tag.color = UiKit.TeamColor(a.Actor.team);
                        // Overlay canvas, so the screen point converts with a null camera.
                        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_tagRoot, sp, null, out var lp))
                            tag.rectTransform.anchoredPosition = lp;
                    }
                }
            }
            // Hides pooled tags beyond those used this frame.
            for (int i = used; i < _tags.Count; i++)
                if (_tags[i].gameObject.activeSelf) _tags[i].gameObject.SetActive(false);
        }

        #endregion

        #region end of match

        /// <summary>
        /// Fills and shows the end panel. Only the host gets the lobby and next-map buttons.
        /// </summary>
        void ShowEnd(int team)
        {
            var ns = NetSession.I;
            // Team 1 is RAVEN, team 0 EAGLE, and any other value NOBODY.
            _endText.text = (team == 1 ? "<color=#FF6152>RAVEN</color>" : team == 0 ? "<color=#5C94FF>EAGLE</color>" : "NOBODY") +
                " WINS!\n" + (ns.IsHost
                    ? "Return everyone to the lobby for another round."
                    : "Waiting for the host to return to the lobby...");
            UiKit.SetActive(_endLobby, ns.IsHost);
            UiKit.SetActive(_endNext, ns.IsHost);
            // Stores the label it sets so Update rewrites it only on a change.
            UiKit.SetText(_endNext, _endNextLabel = (ns.Settings.UseCycle && ns.Settings.Cycle.Count > 0) ? "NEXT MAP" : "PLAY AGAIN");
            _endPanel.gameObject.SetActive(true);
        }

        void HideEnd()
        {
            // Null-checked so it is safe to call before Build has created the panel.
            if (_endPanel != null) _endPanel.gameObject.SetActive(false);
        }

        #endregion
        #region vote

        /// <summary>
        /// Vote panel and banner widgets, created in BuildVotePanel.
        /// </summary>
        RectTransform _votePanel, _voteBanner;
        Text _vHeader, _vHint, _vResult, _vBannerText, _vHeadA, _vHeadB;
        ScrollList _vListA, _vListB, _vListWide;
        Button _vRtv, _vEnd, _vCancel;
        /// <summary>
        /// True while the vote panel holds the keyboard; chat will not open over it.
        /// </summary>
        bool _votePanelOpen;
        /// <summary>
        /// Frame the panel opened, so the opening key press cannot close it the same frame.
        /// </summary>
        int _votePanelFrame;
        /// <summary>
        /// Content key of the ballot lists last built; a change triggers a rebuild.
        /// </summary>
        string _vKey = "";

        /// <summary>
        /// Builds the vote panel and banner, then the voice, load-wait and killcam HUD widgets, and
        /// subscribes to vote events.
        /// </summary>
        void BuildVotePanel()
        {
            _votePanel = UiKit.Rect(_root, "VotePanel", 0.2f, 0.28f, 0.8f, 0.9f);
            UiKit.Bg(_votePanel, new Color(0.02f, 0.02f, 0.02f, 0.93f), true);
            _vHeader = UiKit.Label(_votePanel, "", 22, TextAnchor.MiddleLeft, UiKit.Gold, FontStyle.Bold, 0.02f, 0.92f, 0.98f, 0.99f);
            _vHint = UiKit.Label(_votePanel, "", 15, TextAnchor.MiddleLeft, UiKit.Dim, FontStyle.Normal, 0.02f, 0.87f, 0.98f, 0.92f);

            _vHeadA = UiKit.Label(_votePanel, "", 17, TextAnchor.MiddleLeft, Color.white, FontStyle.Bold, 0.02f, 0.825f, 0.49f, 0.87f);
            _vHeadB = UiKit.Label(_votePanel, "", 17, TextAnchor.MiddleLeft, Color.white, FontStyle.Bold, 0.51f, 0.825f, 0.98f, 0.87f);
            // Two half-width lists are used for two ballots and one wide list for a single ballot;
            // RefreshVotePanel switches between them.
            _vListA = ScrollList.Create(_votePanel, 0.02f, 0.165f, 0.49f, 0.82f);
            _vListB = ScrollList.Create(_votePanel, 0.51f, 0.165f, 0.98f, 0.82f);
            _vListWide = ScrollList.Create(_votePanel, 0.02f, 0.165f, 0.98f, 0.82f);

            _vResult = UiKit.Label(_votePanel, "", 18, TextAnchor.MiddleLeft, UiKit.Good, FontStyle.Bold, 0.02f, 0.095f, 0.98f, 0.16f);

            _vRtv = UiKit.Btn(_votePanel, "ROCK THE VOTE", VoteManager.Rtv, 0.02f, 0.015f, 0.40f, 0.085f, 16);
            _vEnd = UiKit.Btn(_votePanel, "END NOW", VoteManager.HostEndNow, 0.41f, 0.015f, 0.55f, 0.085f, 16);
            _vCancel = UiKit.Btn(_votePanel, "CANCEL VOTE", VoteManager.HostCancel, 0.56f, 0.015f, 0.72f, 0.085f, 16);
            UiKit.Btn(_votePanel, "CLOSE", CloseVotePanel, 0.82f, 0.015f, 0.98f, 0.085f, 16);
            _votePanel.gameObject.SetActive(false);

            _voteBanner = UiKit.Rect(_root, "VoteBanner", 0.74f, 0.900f, 0.995f, 0.955f);
            UiKit.Bg(_voteBanner, UiKit.DarkC, false);
            _vBannerText = UiKit.Label(_voteBanner, "", 16, TextAnchor.MiddleCenter, UiKit.Gold, FontStyle.Bold, 0f, 0f, 1f, 1f);
            _voteBanner.gameObject.SetActive(false);

            _voiceList = UiKit.Rect(_root, "VoiceList", 0.80f, 0.40f, 0.995f, 0.62f);
            _voiceListText = UiKit.Label(_voiceList, "", 16, TextAnchor.LowerRight, Color.white, FontStyle.Bold, 0f, 0f, 1f, 1f);
            _voiceListText.gameObject.AddComponent<Outline>();
            _voiceMic = UiKit.Rect(_root, "VoiceMic", 0.845f, 0.075f, 0.995f, 0.110f);
            UiKit.Bg(_voiceMic, UiKit.DarkC, false);
            _voiceMicText = UiKit.Label(_voiceMic, "", 15, TextAnchor.MiddleCenter, Color.white, FontStyle.Bold, 0f, 0f, 1f, 1f);
            _voiceList.gameObject.SetActive(false);
            _voiceMic.gameObject.SetActive(false);

            _loadWait = UiKit.Rect(_root, "LoadWait", 0.32f, 0.86f, 0.68f, 0.90f);
            UiKit.Bg(_loadWait, UiKit.DarkC, false);
            _loadWaitText = UiKit.Label(_loadWait, "", 17, TextAnchor.MiddleCenter, UiKit.Gold, FontStyle.Bold, 0f, 0f, 1f, 1f);
            _loadWait.gameObject.SetActive(false);

            // killcam HUD — info panel top right, progress bar lower centre
            _kcInfo = UiKit.Rect(_root, "KillcamInfo", 0.805f, 0.67f, 0.995f, 0.895f);
            UiKit.Bg(_kcInfo, UiKit.DarkC, false);
            _kcInfoText = UiKit.Label(_kcInfo, "", 15, TextAnchor.MiddleLeft, UiKit.Dim, FontStyle.Bold, 0.04f, 0f, 0.98f, 1f);
            _kcBar = UiKit.Rect(_root, "KillcamBar", 0.32f, 0.25f, 0.72f, 0.28f);
            UiKit.Bg(_kcBar, UiKit.DarkC, false);
            _kcFill = UiKit.Rect(_kcBar, "Fill", 0f, 0f, 0f, 1f);
            UiKit.Bg(_kcFill, new Color(1f, 0.32f, 0.25f, 0.9f), false);
            _kcInfo.gameObject.SetActive(false);
            _kcBar.gameObject.SetActive(false);

            // A vote change redraws the panel only while it is open.
            VoteManager.Changed += () => { if (_votePanelOpen) RefreshVotePanel(false); };
            VoteManager.Opened += kind =>
            {
                // The panel opens by itself only for an end-of-match vote while the end panel is
                // shown and auto-open is on.
                if (kind == VoteKind.EndOfMatch && Cfg.VoteAutoOpen.Value &&
                    NetSession.I.InGame && _endPanel != null && _endPanel.gameObject.activeSelf) OpenVotePanel();
            };
        }

        void OpenVotePanel()
        {
            // Does nothing without a panel or when it is already open.
            if (_votePanel == null || _votePanelOpen) return;
            // Chat is closed first so the two popups never both take the keyboard.
            if (_typing) CloseChat();               // one popup at a time owns the input
            _votePanelOpen = true;
            _votePanelFrame = Time.frameCount;
            _votePanel.gameObject.SetActive(true);
            // Drawn above the other HUD panels.
            _votePanel.SetAsLastSibling();
            EnsureEventSystem();
            // The first refresh always rebuilds the lists.
            RefreshVotePanel(true);
        }

        void CloseVotePanel()
        {
            if (!_votePanelOpen) return;
            _votePanelOpen = false;
            _votePanel.gameObject.SetActive(false);
            _closedFrame = Time.frameCount; // the closing key must not reopen anything on this same Update pass
        }

        /// <summary>
        /// Handles the vote panel's open and close keys, keeps the cursor free while it is open,
        /// and updates the corner banner.
        /// </summary>
        void UpdateVote(bool inGame, bool hotkeysFree)
        {
            if (_votePanel == null) return;
            var ns = NetSession.I;
            var v = VoteManager.View;
            bool online = inGame && ns.Online;

            if (_votePanelOpen)
            {
                // Leaving the match or going offline closes the panel.
                if (!online) { CloseVotePanel(); return; }
                // From the frame after opening, the vote key or Esc closes the panel.
                if (Time.frameCount - _votePanelFrame > 0 &&
                    (Input.GetKeyDown(Cfg.VoteKey.Value) || Input.GetKeyDown(KeyCode.Escape))) { CloseVotePanel(); return; }

                // free the mouse while the panel is open
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                // Refreshed every frame while open; the list rebuild is skipped when the content
                // key is unchanged.
                RefreshVotePanel(false);
            }
            else if (online && hotkeysFree && Input.GetKeyDown(Cfg.VoteKey.Value)) OpenVotePanel();

            // The banner shows during a vote or a rock-the-vote with at least one vote, but not
            // over the open panel or the held player list.
            bool showBanner = online && Cfg.VoteBanner.Value && !_votePanelOpen
                && !_playerList.gameObject.activeSelf   // hidden while the player list is held
                && (v.Active || (v.RtvOn && v.RtvVotes > 0));
            if (_voteBanner.gameObject.activeSelf != showBanner) _voteBanner.gameObject.SetActive(showBanner);
            if (showBanner)
                _vBannerText.text = v.Active
                    ? (v.Stage == VoteStage.Runoff ? "RUNOFF VOTE " : v.Stage == VoteStage.HostPick ? "TIE - HOST PICKS " : "MAP VOTE ") + Mathf.CeilToInt(VoteManager.SecondsLeft) + " s  -  press " + Cfg.VoteKey.Value
                    : "ROCK THE VOTE " + v.RtvVotes + "/" + v.RtvNeeded + "  -  press " + Cfg.VoteKey.Value;
        }

        /// <summary>
        /// Updates the header, hint, result and button states every call; rebuilds the ballot lists
        /// only when forced or when their content changed.
        /// </summary>
        void RefreshVotePanel(bool rebuild)
        {
            var ns = NetSession.I;
            var v = VoteManager.View;
            VoteRules r = ns.Settings.Vote;

            _vHeader.text = VoteUi.Header(v, r, VoteManager.SecondsLeft);
            _vHint.text = (v.Active ? (v.Stage == VoteStage.HostPick
                    ? (ns.IsHost ? "Click the winner among the tied options." : "The host is picking among the tied options.")
                    : "Click an option to vote" + (v.ChangeVote ? " (click it again to take it back)" : "") + ".")
                    : (r.On && r.Rtv ? "Rock the vote asks for a map change; enough players start a vote." : "No vote is running."))
                + "   " + Cfg.VoteKey.Value + " or Esc closes.";

            // The key joins the vote id, stage, each candidate's votes, missing count and flags,
            // each ballot's winner and the local picks, so any of these changing rebuilds the
            // lists.
            string key = v.Id + "|" + v.Stage + "|" + string.Join(",", v.Ballots.Select(b =>
                             string.Join(";", b.Cands.Select(c => c.Votes + ":" + c.Missing + ":" + (byte)c.Flags).ToArray()) + "/" + b.Winner).ToArray()) +
                         "|" + string.Join(",", v.Mine.Select(x => x.ToString()).ToArray());
            if (rebuild || key != _vKey)
            {
                _vKey = key;
                // Two or more ballots use the side-by-side lists; only the first two are shown.
                bool two = v.Ballots.Count >= 2;
                UiKit.SetActive(_vListA.Root, two);
                UiKit.SetActive(_vListB.Root, two);
                UiKit.SetActive(_vListWide.Root, !two);
                _vHeadA.text = v.Ballots.Count > 0 ? v.Ballots[0].Heading : "";
                _vHeadB.text = two ? v.Ballots[1].Heading : "";

                // Reads VoteManager.View at click time, not the snapshot from building. In
                // host-pick stage only the host's click counts; otherwise clicking one's own pick
                // again with vote changing allowed casts -1.
                Action<int, int> pick = (b, i) =>
                {
                    var cur = VoteManager.View;
                    if (cur.Stage == VoteStage.HostPick) { if (NetSession.I.IsHost) VoteManager.HostPickWinner(b, i); }
                    else VoteManager.Cast(b, cur.Mine.Count > b && cur.Mine[b] == i && cur.ChangeVote ? -1 : i); // click your pick again to take it back
                };
                if (two)
                {
                    VoteUi.FillBallot(_vListA, v, 0, 58, 18, pick);
                    VoteUi.FillBallot(_vListB, v, 1, 58, 18, pick);
                    _vListWide.Clear();
                }
                else
                {
                    VoteUi.FillBallot(_vListWide, v, 0, 58, 18, pick);
                    _vListA.Clear();
                    _vListB.Clear();
                }
            }

            // A null result shows as an empty line.
            _vResult.text = v.Result ?? "";

            UiKit.SetActive(_vRtv, v.RtvOn);
            if (v.RtvOn)
            {
                // The rock-the-vote button can be clicked only before the player has asked and
                // once its wait time has passed.
                float wait = VoteManager.RtvOpensIn;
                _vRtv.interactable = !v.MyRtv && wait <= 0f;
                UiKit.SetText(_vRtv, v.MyRtv ? "YOU ASKED FOR A NEW MAP (" + v.RtvVotes + "/" + v.RtvNeeded + ")"
                                           : wait > 0f ? "ROCK THE VOTE OPENS IN " + Mathf.CeilToInt(wait) + " s"
                                           : "ROCK THE VOTE (" + v.RtvVotes + "/" + v.RtvNeeded + ")");
            }
            // The host's END NOW shows in the open and runoff stages; CANCEL shows for any active
            // vote.
            UiKit.SetActive(_vEnd, ns.IsHost && (v.Stage == VoteStage.Open || v.Stage == VoteStage.Runoff));
            UiKit.SetActive(_vCancel, ns.IsHost && v.Active);
        }

        #endregion

        /// <summary>
        /// Last label set on the end panel's host button, compared before rewriting it.
        /// </summary>
        string _endNextLabel = "";

        #region UI state

        /// <summary>
        /// Fallback chat widgets, built only when the prefab chat box fails.
        /// </summary>
        RectTransform _fbRoot; Text _fbLog; InputField _fbInput; CanvasGroup _fbGroup;
        float _fbLastMsg;

        /// <summary>
        /// Toast label, its fading group, and the unscaled time the current toast ends.
        /// </summary>
        Text _toast; CanvasGroup _toastGroup; float _toastUntil;
        readonly Queue<KeyValuePair<string, float>> _toasts = new Queue<KeyValuePair<string, float>>();

        /// <summary>
        /// Player list panel, its header or single-block label, the wide-mode columns, the reused
        /// line buffer and whether wide mode is active.
        /// </summary>
        RectTransform _playerList; Text _playerListText; readonly List<Text> _plCols = new List<Text>(); readonly List<string> _plLines = new List<string>(); bool _plWide;

        /// <summary>
        /// Net-stats label and the state that toggles it; the values below are the FPS and refresh
        /// timers.
        /// </summary>
        Text _netStats; bool _showStats;
        float _statsNext, _fps, _fpsT; int _frames;
        /// <summary>
        /// Transport counters from the previous refresh, differenced into per-second rates.
        /// </summary>
        long _lastSent, _lastRecv, _lastPS, _lastPR;

        RectTransform _endPanel; Text _endText; Text _endCountdown; Button _endLobby; Button _endNext;

        /// <summary>
        /// Container for the pooled name tags.
        /// </summary>
        RectTransform _tagRoot;
        readonly List<Text> _tags = new List<Text>();

        /// <summary>
        /// Voice speaker list and mic indicator panels with their labels.
        /// </summary>
        RectTransform _voiceList; RectTransform _voiceMic;
        Text _voiceListText, _voiceMicText;
        RectTransform _loadWait; Text _loadWaitText;

        // killcam HUD — shown only during an active killcam
        RectTransform _kcInfo, _kcBar, _kcFill;
        /// <summary>
        /// Killcam info text; the info panel, bar and fill transforms sit just above.
        /// </summary>
        Text _kcInfoText;

        #endregion
    }
}
