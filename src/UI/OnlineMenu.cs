/*
 * Builds and runs the ONLINE page inside the game's main menu: a tile on the play panel, a slot in
 * MainMenu.pages, and five views (server browser, host settings, lobby, preferences, vote) that
 * share one modal dialog. Install builds the widgets for one MainMenu, registers the page, hooks
 * Refresh to NetSession.Changed and starts UiLoop, which repaints the visible view at a configured
 * rate. ShowView is the one switch between views and bends requests to the session state. Host
 * edits go to a MatchSettings copy that HostAction sends; preferences write config entries and
 * save at once. Player lists rebuild only when a signature string of their inputs changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Ravenfield.Configuration;
using Ravenfield.Mutator.Configuration;
using ValsaVan.Net;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using MEC;

namespace ValsaVan.UI
{
    /// <summary>
    /// The ONLINE page: a page instance added to MainMenu.pages and reached through
    /// OpenPageIndex, plus a tile on the play screen panel.
    /// The server browser lists clickable rows: double-click or JOIN to connect.
    /// </summary>
    public static class OnlineMenu
    {
        /// <summary>
        /// Slot of this page in the menu's pages array and the index passed to OpenPageIndex.
        /// Install grows the array so this index exists, and IsOnPage compares the menu's current
        /// page against it.
        /// </summary>
        public const int PageIndex = 20;
        /// <summary>
        /// Harmony field references to MainMenu's private 'page' and 'pages' fields. Each returns
        /// the field by reference, so PagesRef(m) = bigger in Install writes the private array
        /// itself rather than a local copy.
        /// </summary>
        static readonly AccessTools.FieldRef<MainMenu, int> PageRef = AccessTools.FieldRefAccess<MainMenu, int>("page");
        static readonly AccessTools.FieldRef<MainMenu, GameObject[]> PagesRef = AccessTools.FieldRefAccess<MainMenu, GameObject[]>("pages");

        /// <summary>
        /// The MainMenu that Install last built for. Open and OpenWhenReady do nothing while it is
        /// null, and IsOnPage matches only this instance, so an older MainMenu is not reported as
        /// showing the page.
        /// </summary>
        static MainMenu _menu;
        static GameObject _page;
        /// <summary>
        /// The five view panels all fill the same area of the frame; ShowView activates one and
        /// hides the rest. _modal is a full-page overlay built after them so it can cover them.
        /// </summary>
        static RectTransform _browserView, _hostView, _lobbyView, _prefsView, _voteView, _modal;
        enum View { Browser, Host, Lobby, Prefs, Vote }
        /// <summary>
        /// Current view. UiLoop, Refresh and HandleBack branch on it; it is written only by
        /// ShowView (after its corrections) and by HandleBackFromLobby.
        /// </summary>
        static View _view = View.Browser;
        static Button _tabBrowse, _tabHost, _tabPrefs, _tabLobby, _tabVote;
        enum HostTab { General, Rules, ModeOptions, Cycle, Voting }
        static HostTab _hostTab = HostTab.General;

        // ---------- shared ----------
        static ScrollList _list;                     // server browser rows
        /// <summary>
        /// Steam lobbies from the last QueryLobbies result, or an empty list after a failed query.
        /// LAN servers are not stored here; AllRows appends them on every call.
        /// </summary>
        static List<LobbyRow> _rows = new List<LobbyRow>();
        /// <summary>
        /// Id of the highlighted browser row. JoinSelected looks it up again in AllRows, so a lobby
        /// that vanished between the click and JOIN gives 'Select a lobby first.'
        /// </summary>
        static ulong _selected;
        /// <summary>
        /// Time and row Id of the previous row click; OnRowClicked treats a second click on the
        /// same Id within 0.4 s as a double-click.
        /// </summary>
        static float _lastClick;
        static ulong _lastClickId;
        static InputField _search;
        static Text _status;
        static Button _tInProgress, _tFull, _tLocked;
        /// <summary>
        /// Browser filter toggles, all on by default. RebuildList writes their button labels and
        /// skips the rows they exclude.
        /// </summary>
        static bool _showInProgress = true, _showFull = true, _showLocked = true;
        static bool _refreshing;
        /// <summary>
        /// Unscaled time after which UiLoop may start an automatic browser refresh. RefreshBrowser
        /// moves it forward after each completed query, at least 1 s ahead.
        /// </summary>
        static float _nextAuto;
        /// <summary>
        /// Eight column edges as fractions of row width, giving seven columns: column i runs from
        /// Cols[i] to Cols[i + 1], so MAP (i = 2) spans 0.40 to 0.58. The header and every row read
        /// this array, which keeps them aligned; adding a column needs both a new edge and a new
        /// text in each place.
        /// </summary>
        static readonly float[] Cols = { 0f, 0.27f, 0.40f, 0.58f, 0.70f, 0.78f, 0.86f, 1f };

        // ---------- host ----------
        static List<MapEntryData> _maps;
        static List<GameModeInfo> _modes;
        static RectTransform _hGeneral, _hRules, _hMode, _hCycle, _hVote;
        static Button _bGeneral, _bRules, _bMode, _bCycle, _bVoting, _createBtn;
        /// <summary>
        /// Working copy the HOST GAME tabs edit. LoadHostDefaults clones it from the session when
        /// already hosting, otherwise builds it once from config and keeps it across visits;
        /// HostAction sends a clone, so later edits do not reach the session until the button is
        /// pressed again.
        /// </summary>
        static MatchSettings _edit;
        static Text _hostSummary;
        static InputField _hostName, _hostPw;
        static Text _vMap, _vMode, _vVis, _vMax, _vB0, _vB1, _vResp, _vLen, _vNight, _modeInfo;
        static Image _mapPreview;
        static Text _vJip, _vBal, _vSwitch, _vReady, _vSkill, _vAllW, _vPing, _vUseCycle, _vAutoNext;
        static Text _vVoice, _vVRange, _vVRadio, _vVDead, _vVEnemies, _vVLobby, _vAutoStart;
        /// <summary>
        /// Config strings for the dead-players voice rule, in the same order as DeadNames.
        /// MatchSettings.VoiceDead is the shared index 0 to 2; LoadHostDefaults maps a config
        /// string back to it with IndexOf, and an unknown string gives index 0.
        /// </summary>
        static readonly string[] DeadCfg = { "Nearby", "DeadOnly", "Silent" };
        static readonly string[] DeadNames = { "HEARD NEARBY", "ONLY THE DEAD HEAR", "SILENT" };

        // ---------- lobby ----------
        static Text _lobbyTitle, _lobbyInfo, _lobbyRules, _lobbyHint, _lobbyChatHint;
        static RectTransform _lobbyChatArea;
        static ScrollList _team0, _team1;
        static Image _lobbyMap;
        static Button _switchBtn, _readyBtn, _startBtn, _editBtn, _inviteBtn, _leaveBtn, _missingBtn;
        static Text _readyInfo;
        /// <summary>
        /// Time of the last automatic un-ready in Refresh. Starting at -10 lets the first check
        /// pass its 2 s gap at once.
        /// </summary>
        static float _unreadyAt = -10f;
        /// <summary>
        /// Last signature FillTeam built each team list from, index 0 for EAGLE and 1 for RAVEN.
        /// Null forces the next FillTeam to rebuild.
        /// </summary>
        static readonly string[] _teamSig = new string[2];
        /// <summary>
        /// Per team, connection id to that player's ping label, so FillTeam can change the ping
        /// text without rebuilding the rows.
        /// </summary>
        static readonly Dictionary<int, Text>[] _pingLabels = { new Dictionary<int, Text>(), new Dictionary<int, Text>() };
        /// <summary>
        /// Per team, connection id to the name label and its base text (name plus tags). The
        /// talking mark is appended to the stored base text on each update, so marks do not pile
        /// up.
        /// </summary>
        static readonly Dictionary<int, KeyValuePair<Text, string>>[] _nameLabels =
            { new Dictionary<int, KeyValuePair<Text, string>>(), new Dictionary<int, KeyValuePair<Text, string>>() };

        // ---------- modal ----------
        static Text _modalText;
        static InputField _modalInput;
        static Button _modalOk, _modalCancel;
        /// <summary>
        /// Callback for the modal OK button, given the input field text. Confirm wraps an Action
        /// that ignores the text; ShowBusy, ShowMessage and CloseModal set it to null.
        /// </summary>
        static Action<string> _modalAction;
        /// <summary>
        /// Lobby id from an invite that arrived while the menu could not take it; 0 means none.
        /// OpenWhenReady consumes it after an Install.
        /// </summary>
        static ulong _pendingInvite;
        /// <summary>
        /// True while the modal shows a progress message without buttons. HandleBack will not close
        /// it; Refresh closes it once the session has joined (players present) or is offline with
        /// no operation running.
        /// </summary>
        static bool _busyModal;
        /// <summary>
        /// Set when a join or host starts. The next Refresh that finds the session online clears it
        /// and moves to the lobby view; ShowMessage clears it too, so a message shown in between
        /// cancels that jump.
        /// </summary>
        static bool _goLobbyWhenOnline;

        /// <summary>
        /// Handle of the running UiLoop. Install kills the previous loop before starting a new one,
        /// because the old loop would otherwise keep running against the newly built _page.
        /// </summary>
        static CoroutineHandle _loop;

        // ---------- preferences ----------
        static ConfigEntry<KeyCode> _rebindEntry;
        static CoroutineHandle _rebindLoop;
        static KeyCode[] _allKeys;
        /// <summary>
        /// Closures that each write one preference's current value into its widget. BuildPrefs
        /// clears and refills the list, and RefreshPrefs runs every entry.
        /// </summary>
        static readonly List<Action> _prefRefreshers = new List<Action>();
        static InputField _prefName;
        static Text _prefsStatus;
        /// <summary>
        /// Optional per-key rule used by RebindLoop instead of the conflict checks against game
        /// bindings and other hotkeys; it returns a reason text to refuse a key, or null to accept
        /// it.
        /// </summary>
        static readonly Dictionary<ConfigEntry<KeyCode>, Func<KeyCode, string>> _keyValidators = new Dictionary<ConfigEntry<KeyCode>, Func<KeyCode, string>>();
        static ScrollList _pvList;
        static Text _pvInfo;
        /// <summary>
        /// Signature of the player-voices list inputs. RefreshPlayerVoices rebuilds rows only when
        /// it changes; setting it to null forces the next rebuild.
        /// </summary>
        static string _pvSig;
        static readonly Dictionary<int, KeyValuePair<Text, string>> _pvNames = new Dictionary<int, KeyValuePair<Text, string>>();
        static readonly Dictionary<int, Text> _pvVals = new Dictionary<int, Text>();

        /// <summary>
        /// True only when m is the menu Install built for, the page exists, and the menu's private
        /// page index equals PageIndex.
        /// </summary>
        public static bool IsOnPage(MainMenu m) => m != null && m == _menu && _page != null && PageRef(m) == PageIndex;

        /// <summary>
        /// Entry point for one MainMenu instance. Widgets are built before the pages array is
        /// replaced, since the new slot holds _page; the whole body is wrapped so a failure is
        /// logged and the method returns instead of throwing.
        /// </summary>
        public static void Install(MainMenu m)
        {
            try
            {
                _menu = m;
                UiKit.Capture(m);
                // Drop the cached lists so EnsureLists reads maps and modes again for this menu.
                _maps = null; _modes = null;
                BuildTile(m);
                BuildPage(m);

                // Register in the game's own page system: replace MainMenu.pages with a larger
                // array that holds our GameObject at PageIndex.
                GameObject[] old = PagesRef(m);
                // The array grows only when it is too short for PageIndex. Example: a 9-slot array
                // becomes 21 slots, 0 to 8 copied, 9 to 19 null, and 20 holding this page.
                if (old != null && old.Length <= PageIndex)
                {
                    GameObject[] bigger = new GameObject[PageIndex + 1];
                    Array.Copy(old, bigger, old.Length);
                    bigger[PageIndex] = _page;
                    PagesRef(m) = bigger;
                }

                // Remove before add, so a second Install leaves Refresh subscribed exactly once.
                NetSession.I.Changed -= Refresh;
                NetSession.I.Changed += Refresh;
                if (_loop.IsValid) Timing.KillCoroutines(_loop);
                _loop = ValsaVanPlugin.Run(UiLoop());
                // Hotkey resolution runs in its own coroutine; it waits for the game's input setup
                // and does not depend on the page being shown.
                ValsaVanPlugin.Run(ResolveKeysWhenReady());
                // Reopen the page when the session is still in a lobby, or an invite is waiting,
                // once mod content has finished loading.
                if (NetSession.I.Phase == Phase.Lobby || _pendingInvite != 0)
                    ValsaVanPlugin.Run(OpenWhenReady());
            }
            catch (Exception e) { ValsaVanPlugin.Log.LogError("ValsaVan menu install failed: " + e); }
        }

        static void BuildTile(MainMenu m)
        {
            // The tile is a clone of the Campaign button inside the play panel's fitter; if that
            // path is missing no tile is added, but Install still builds the page.
            Transform panel = m.play.transform.Find("Panel/Panel Fitter");
            if (panel == null) { ValsaVanPlugin.Log.LogError("ValsaVan: 'Play Panel/Panel/Panel Fitter' not found - ONLINE tile not added."); return; }
            Transform instant = panel.Find("Instant Action Button");
            Transform camp = panel.Find("Campaign Button");
            // Both existing buttons are needed for the three-cell layout; an existing 'Online
            // Button' means the tile was already added, so a repeat Install adds no duplicate.
            if (instant == null || camp == null || panel.Find("Online Button") != null) return;

            AspectRatioFitter fitter = panel.GetComponent<AspectRatioFitter>();
            if (fitter != null) fitter.aspectRatio = 4.5f; // keep tile height when the row gets a third cell
            // Instantiate with worldPositionStays false keeps the clone's local layout under the
            // same panel; the three Layout calls then split the row into equal thirds.
            GameObject go = UnityEngine.Object.Instantiate(camp.gameObject, panel, false);
            go.name = "Online Button";
            Layout(instant, 0); Layout(camp, 1); Layout(go.transform, 2);

            Text t = go.GetComponentInChildren<Text>(true);
            if (t != null) t.text = "ONLINE";
            Sprite sprite = ValsaVanPlugin.OnlineSprite;
            // Both images are swapped to the plugin's sprite when it is loaded; otherwise the
            // clone keeps the Campaign art.
            foreach (string child in new[] { "Shadow Background Image", "Instant Action Image" })
            {
                Transform c = go.transform.Find(child);
                Image img = c != null ? c.GetComponent<Image>() : null;
                if (img != null && sprite != null) img.sprite = sprite;
            }
            Button b = go.GetComponent<Button>();
            // A new event object drops every listener copied from the Campaign button, so the tile
            // only opens this page.
            if (b != null) { b.onClick = new Button.ButtonClickedEvent(); b.onClick.AddListener(Open); }
        }

        /// <summary>
        /// Places cell i of three: anchors run from i/3 to (i + 1)/3, so i = 1 spans 0.333 to
        /// 0.667; sizeDelta.x of -10 narrows the cell by 10 pixels, leaving 5 px on each side.
        /// </summary>
        static void Layout(Transform t, int i)
        {
            RectTransform r = (RectTransform)t;
            r.anchorMin = new Vector2(i / 3f, 0); r.anchorMax = new Vector2((i + 1) / 3f, 1);
            r.pivot = new Vector2(0.5f, 0.5f); r.anchoredPosition = Vector2.zero; r.sizeDelta = new Vector2(-10, 0);
        }

        /// <summary>
        /// Polls every 0.2 s for at most 15 s, then resolves hotkeys whether or not input reports
        /// initialised. Every hotkey it moved is listed in one toast lasting 8 s.
        /// </summary>
        static IEnumerator<float> ResolveKeysWhenReady()
        {
            // Poll instead of relying on an initialisation event: it may already have fired
            // by the time this plugin loads.
            float until = Time.unscaledTime + 15;
            while (!SteelInput.IsInitialized() && Time.unscaledTime < until)
                yield return Timing.WaitForSeconds(0.2f);

            var moved = GameKeyMap.ResolveValsaVanHotkeys();
            if (moved.Count > 0)
                InGameUi.Toast("ValsaVan moved hotkeys to avoid Ravenfield's controls: " + string.Join("; ", moved), 8f);
            // Repaint the key buttons if the preferences view is open, since bindings may have
            // changed.
            if (_view == View.Prefs) RefreshPrefs();
        }

        static IEnumerator<float> OpenWhenReady()   // waits until mod content has finished loading
        {
            while (ModManager.instance == null || !ModManager.instance.contentHasFinishedLoading)
                yield return Timing.WaitForSeconds(0.1f);
            // One extra frame after loading finishes before the page opens.
            yield return Timing.WaitForOneFrame;
            if (_menu == null) yield break;      // the game reloaded meanwhile
            Open();
            // The pending id is cleared before joining, so the same invite is not joined a second
            // time.
            if (_pendingInvite != 0) { ulong id = _pendingInvite; _pendingInvite = 0; JoinFromInvite(id); }
        }

        // ---------------- open / close ----------------
        public static void Open()
        {
            // Does nothing until Install has built the page. An online session goes straight to
            // the lobby view; otherwise the browser opens and starts a fresh search.
            if (_menu == null || _page == null) return;
            _menu.OpenPageIndex(PageIndex);
            EnsureLists();
            ShowView(NetSession.I.Online ? View.Lobby : View.Browser);
            if (!NetSession.I.Online) RefreshBrowser();
        }

        /// <summary>
        /// Back handling undoes one layer per call, in this order: an open modal, a running rebind,
        /// a secondary view (closing the nomination picker first in VOTE), leaving the lobby after
        /// confirmation, and finally the menu's page 2.
        /// </summary>
        public static void HandleBack()
        {
            // A busy modal swallows back without closing, so a join or host in progress cannot be
            // dismissed this way.
            if (_modal != null && _modal.gameObject.activeSelf) { if (!_busyModal) CloseModal(); return; }
            NetSession s = NetSession.I;
            if (_rebindEntry != null) { CancelRebind(); return; }
            if (_view == View.Prefs || _view == View.Host || _view == View.Vote)
            { if (_view == View.Vote && _nomPanel != null && _nomPanel.gameObject.activeSelf) { UiKit.SetActive(_nomPanel, false); return; } ShowView(s.Online ? View.Lobby : View.Browser); return; }
            if (s.Online && _view == View.Lobby)
            {
                // The wording depends on role; confirming leaves the session, then shows the
                // browser and searches again.
                Confirm(s.IsHost ? "Close this lobby? Everyone will be disconnected." : "Leave this lobby?", () =>
                {
                    s.Leave(false);
                    ShowView(View.Browser);
                    RefreshBrowser();
                });
                return;
            }
            // Nothing else to undo here: hand control back to the menu's page index 2.
            _menu.OpenPageIndex(2);
        }

        // ---------------- layout ----------------
        static void BuildPage(MainMenu m)
        {
            // The page is placed under the same parent as the play panel, filling it.
            RectTransform root = UiKit.Fill(m.play.transform.parent, "ValsaVan Online Panel");
            _page = root.gameObject;

            RectTransform frame = UiKit.Rect(root, "Frame", 0.05f, 0.08f, 0.95f, 0.86f);
            UiKit.Bg(frame, UiKit.PanelC, false);
            UiKit.Label(root, "ONLINE", 46, TextAnchor.LowerLeft, Color.white, FontStyle.Bold, 0.05f, 0.865f, 0.6f, 0.95f);
            UiKit.Label(root, "ValsaVan " + ValsaVanPlugin.Version + "  -  by " + ValsaVanPlugin.Author, 16, TextAnchor.LowerRight, UiKit.Dim, FontStyle.Normal, 0.5f, 0.865f, 0.95f, 0.9f);

            // Tabs share two slots: SERVER BROWSER and LOBBY sit in the same place, as do HOST
            // GAME and VOTE. ShowView shows the offline pair or the online pair, while PREFERENCES
            // stays visible.
            _tabBrowse = UiKit.Btn(frame, "SERVER BROWSER", () => { ShowView(View.Browser); RefreshBrowser(); }, 0.01f, 0.915f, 0.20f, 0.985f, 20);
            _tabHost = UiKit.Btn(frame, "HOST GAME", () => ShowView(View.Host), 0.205f, 0.915f, 0.36f, 0.985f, 20);
            _tabLobby = UiKit.Btn(frame, "LOBBY", () => ShowView(View.Lobby), 0.01f, 0.915f, 0.20f, 0.985f, 20);
            _tabVote = UiKit.Btn(frame, "VOTE", () => ShowView(View.Vote), 0.205f, 0.915f, 0.36f, 0.985f, 20);
            _tabPrefs = UiKit.Btn(frame, "PREFERENCES", () => ShowView(View.Prefs), 0.365f, 0.915f, 0.52f, 0.985f, 20);

            _browserView = UiKit.Rect(frame, "Browser", 0.01f, 0.02f, 0.99f, 0.90f);
            _hostView = UiKit.Rect(frame, "Host", 0.01f, 0.02f, 0.99f, 0.90f);
            _lobbyView = UiKit.Rect(frame, "Lobby", 0.01f, 0.02f, 0.99f, 0.90f);
            _prefsView = UiKit.Rect(frame, "Preferences", 0.01f, 0.02f, 0.99f, 0.90f);
            _voteView = UiKit.Rect(frame, "Vote", 0.01f, 0.02f, 0.99f, 0.90f);

            BuildBrowser();
            BuildHost();
            BuildLobby();
            BuildPrefs();
            BuildVote();
            BuildModal(root);
            WorkshopUi.Build(root);
            // Hidden until OpenPageIndex activates it.
            _page.SetActive(false);
        }

        // ----- server browser -----
        static void BuildBrowser()
        {
            Transform p = _browserView;
            // Typing refilters the rows already found, without a new query.
            _search = UiKit.Input(p, "Search lobbies, hosts, maps...", "", 48, 0f, 0.92f, 0.34f, 1f, false, 20);
            _search.onValueChanged.AddListener(_ => RebuildList());
            // Toggle labels start empty; RebuildList writes SHOW or HIDE into them each time it
            // runs.
            _tInProgress = UiKit.Btn(p, "", () => { _showInProgress = !_showInProgress; RebuildList(); }, 0.35f, 0.92f, 0.53f, 1f, 17);
            _tFull = UiKit.Btn(p, "", () => { _showFull = !_showFull; RebuildList(); }, 0.535f, 0.92f, 0.67f, 1f, 17);
            _tLocked = UiKit.Btn(p, "", () => { _showLocked = !_showLocked; RebuildList(); }, 0.675f, 0.92f, 0.82f, 1f, 17);
            UiKit.Btn(p, "REFRESH", RefreshBrowser, 0.83f, 0.92f, 1f, 1f, 20);

            RectTransform head = UiKit.Rect(p, "Header", 0, 0.86f, 1, 0.91f);
            string[] hdr = { "LOBBY", "HOST", "MAP", "MODE", "PLAYERS", "BOTS", "STATUS" };
            for (int i = 0; i < hdr.Length; i++)
                UiKit.Label(head, hdr[i], 16, TextAnchor.MiddleLeft, UiKit.Gold, FontStyle.Bold, Cols[i] + 0.005f, 0, Cols[i + 1], 1);
            _list = ScrollList.Create(p, 0f, 0.100f, 1f, 0.855f);
            _status = UiKit.Label(p, "", 17, TextAnchor.MiddleLeft, UiKit.Dim, FontStyle.Normal, 0f, 0f, 0.62f, 0.085f);
            UiKit.Btn(p, "DIRECT CONNECT", DirectConnect, 0.63f, 0f, 0.79f, 0.085f, 17);
            UiKit.Btn(p, "JOIN", JoinSelected, 0.8f, 0f, 1f, 0.085f, 22);
        }

        /// <summary>
        /// Steam rows followed by every discovered LAN server that has sent its info. LAN Ids keep
        /// the low 63 bits of the server id and set the top bit, so ServerId 5 becomes
        /// 0x8000000000000005. The query is lazy, so each enumeration reads LanDiscovery.Servers
        /// afresh.
        /// </summary>
        static IEnumerable<LobbyRow> AllRows() => _rows.Concat(LanDiscovery.Servers.Where(f => f.Info != null)
            .Select(f => new LobbyRow { Lan = true, Id = 0x8000000000000000UL | (f.Info.ServerId & 0x7FFFFFFFFFFFFFFFUL), Address = f.Address,
                                        PingMs = f.PingMs,
                                        Name = f.Info.Name, Host = f.Info.Host, Map = f.Info.Map, Mode = f.Info.Mode, Bots = f.Info.Bots,
                                        State = f.Info.State, Players = f.Info.Players, Max = f.Info.Max, Version = f.Info.Protocol,
                                        CycleMaps = f.Info.CycleMaps,
                                        Password = f.Info.Password, Jip = f.Info.Jip }));

        static float _nextLanProbe;
        /// <summary>
        /// Runs on each UiLoop tick while the browser is shown: reads replies every tick, sends a
        /// probe every 3 s, and rebuilds the list only when discovery flagged a change, clearing
        /// the flag first.
        /// </summary>
        static void LanTick()
        {
            LanDiscovery.Poll();
            if (Time.unscaledTime >= _nextLanProbe) { _nextLanProbe = Time.unscaledTime + 3f; LanDiscovery.Probe(); }
            if (LanDiscovery.Changed) { LanDiscovery.Changed = false; RebuildList(); }
        }

        /// <summary>
        /// For a LAN session this shows the addresses others should use; for a Steam session it
        /// opens Steam's invite flow.
        /// </summary>
        static void InviteOrLanAddress()
        {
            if (NetSession.I.Lan)
                ShowMessage("LAN GAME\nPlayers on your network see it in the SERVER BROWSER.\nOthers DIRECT CONNECT to:\n" + LanTransport.AddressText() +
                            (NetSession.I.IsHost ? "" : "\n(the host's own addresses are shown on the host's screen)"));
            else NetSession.I.InviteFriends();
        }

        /// <summary>
        /// Two chained prompts: address, then password. An empty answer reuses the most recent
        /// address; the address is parsed with the configured default port before the password is
        /// asked, so a bad address stops there with a message.
        /// </summary>
        static void DirectConnect()
        {
            string last = LanCore.SplitRecent(Cfg.LanRecent.Value).FirstOrDefault() ?? "";
            Prompt("DIRECT CONNECT - the host's IP address or name, optionally :port (default " + Cfg.LanPort.Value + ")." +
                   (last.Length > 0 ? "\nLast used: " + last : ""), addr =>
            {
                if (string.IsNullOrWhiteSpace(addr)) addr = last;
                string host; int port;
                if (!LanCore.TryParseAddress(addr, Cfg.LanPort.Value, out host, out port)) { ShowMessage("\"" + addr + "\" is not an address."); return; }
                // This nested Prompt works because the OK handler closes the modal before calling
                // its callback.
                Prompt("Password for " + addr.Trim() + " (leave empty if the game has none).", pw => DoJoinLan(addr.Trim(), pw));
            });
        }

        /// <summary>
        /// Shows the busy modal and arms the lobby jump; Refresh closes the modal and switches view
        /// when the session reports the outcome.
        /// </summary>
        static void DoJoinLan(string address, string pw)
        {
            ShowBusy("Joining LAN game...\nConnecting to " + address + " over your network (UDP).");
            _goLobbyWhenOnline = true;
            NetSession.I.JoinLan(address, pw);
        }

        // ----- lobby -----
        static void BuildLobby()
        {
            Transform p = _lobbyView;
            _lobbyTitle = UiKit.Label(p, "", 30, TextAnchor.MiddleLeft, Color.white, FontStyle.Bold, 0f, 0.91f, 0.70f, 1f);
            _lobbyInfo = UiKit.Label(p, "", 17, TextAnchor.MiddleLeft, UiKit.Dim, FontStyle.Normal, 0f, 0.86f, 0.70f, 0.91f);
            _lobbyRules = UiKit.Label(p, "", 15, TextAnchor.MiddleLeft, UiKit.Dim, FontStyle.Normal, 0f, 0.815f, 0.70f, 0.86f);

            UiKit.Label(p, "EAGLE", 24, TextAnchor.MiddleLeft, UiKit.Eagle, FontStyle.Bold, 0f, 0.76f, 0.345f, 0.815f);
            UiKit.Label(p, "RAVEN", 24, TextAnchor.MiddleLeft, UiKit.Raven, FontStyle.Bold, 0.355f, 0.76f, 0.70f, 0.815f);
            _team0 = ScrollList.Create(p, 0f, 0.46f, 0.345f, 0.76f);
            _team1 = ScrollList.Create(p, 0.355f, 0.46f, 0.700f, 0.76f);
            _teamSig[0] = _teamSig[1] = null;   // the new lists are empty, so the next refresh must fill them
            _pingLabels[0].Clear(); _pingLabels[1].Clear();

            UiKit.Label(p, "LOBBY CHAT", 16, TextAnchor.MiddleLeft, UiKit.Dim, FontStyle.Bold, 0, 0.415f, 0.20f, 0.455f);
            _lobbyChatHint = UiKit.Label(p, "", 15, TextAnchor.MiddleRight, UiKit.Dim, FontStyle.Normal, 0.20f, 0.415f, 0.70f, 0.455f);
            // The shared in-game chat is shown inside this box while the lobby view is open.
            _lobbyChatArea = UiKit.Rect(p, "Lobby Chat Area", 0f, 0.10f, 0.70f, 0.41f);
            // raycastTarget off: the dark backdrop catches no pointer clicks.
            Image chatBack = _lobbyChatArea.gameObject.AddComponent<Image>();
            chatBack.color = new Color(0f, 0f, 0f, 0.35f); chatBack.raycastTarget = false;
            _lobbyHint = UiKit.Label(p, "", 15, TextAnchor.MiddleLeft, UiKit.Dim, FontStyle.Normal, 0f, 0f, 0.70f, 0.09f);

            // map preview
            RectTransform prevBox = UiKit.Rect(p, "Map", 0.72f, 0.68f, 1f, 1f);
            UiKit.Bg(prevBox, UiKit.DarkC, false);
            RectTransform prevImg = UiKit.Fill(prevBox, "Image");
            prevImg.offsetMin = new Vector2(6, 6); prevImg.offsetMax = new Vector2(-6, -6);
            _lobbyMap = prevImg.gameObject.AddComponent<Image>();
            _lobbyMap.preserveAspect = true; _lobbyMap.raycastTarget = false;

            // Requests the other team (0 becomes 1, anything else becomes 0); Refresh decides
            // whether the button is enabled.
            _switchBtn = UiKit.Btn(p, "SWITCH TEAM", () => { var s = NetSession.I; s.RequestTeam((byte)(s.MyTeam == 0 ? 1 : 0)); }, 0.72f, 0.59f, 1f, 0.66f, 20);
            // Toggles the local player's ready flag; does nothing before the local player appears
            // in the session.
            _readyBtn = UiKit.Btn(p, "READY", () => { var s = NetSession.I; RvPlayer me = s.Me; if (me != null) s.RequestReady(!me.Ready); }, 0.72f, 0.51f, 1f, 0.58f, 20);
            _startBtn = UiKit.Btn(p, "START MATCH", () => NetSession.I.HostStartMatch(), 0.72f, 0.43f, 1f, 0.50f, 22);
            _editBtn = UiKit.Btn(p, "EDIT SETTINGS", () => ShowView(View.Host), 0.72f, 0.35f, 1f, 0.42f, 20);
            _missingBtn = UiKit.Btn(p, "MISSING CONTENT", WorkshopUi.ShowLobby, 0.72f, 0.27f, 1f, 0.34f, 17);
            _inviteBtn = UiKit.Btn(p, "INVITE FRIENDS", InviteOrLanAddress, 0.72f, 0.19f, 1f, 0.26f, 20);
            _readyInfo = UiKit.Label(p, "", 15, TextAnchor.MiddleCenter, UiKit.Dim, FontStyle.Normal, 0.72f, 0.095f, 1f, 0.185f);
            // LEAVE LOBBY goes through HandleBack so it gets the same confirmation as the back
            // key.
            _leaveBtn = UiKit.Btn(p, "LEAVE LOBBY", HandleBackFromLobby, 0.72f, 0.02f, 1f, 0.09f, 20);
        }

        /// <summary>
        /// Sets the lobby view first so HandleBack reaches its leave branch, unless a modal or
        /// rebind is open.
        /// </summary>
        static void HandleBackFromLobby() { _view = View.Lobby; HandleBack(); }

        static void BuildModal(Transform page)
        {
            _modal = UiKit.Fill(page, "Modal");
            UiKit.Bg(_modal, new Color(0, 0, 0, 0.6f), true);
            RectTransform box = UiKit.Rect(_modal, "Box", 0.28f, 0.34f, 0.72f, 0.66f);
            UiKit.Bg(box, new Color(0.05f, 0.05f, 0.05f, 0.96f), true);
            _modalText = UiKit.Label(box, "", 21, TextAnchor.MiddleCenter, Color.white, FontStyle.Bold, 0.05f, 0.45f, 0.95f, 0.95f);
            _modalInput = UiKit.Input(box, "Password", "", 32, 0.10f, 0.30f, 0.9f, 0.46f, true, 20);
            // The action and text are read before CloseModal clears them, and the callback runs
            // after the modal closes, so a callback may open the next modal; DirectConnect chains
            // two prompts this way.
            _modalOk = UiKit.Btn(box, "OK", () => { var a = _modalAction; string t = _modalInput.text; CloseModal(); a?.Invoke(t); }, 0.10f, 0.06f, 0.45f, 0.24f, 20);
            _modalCancel = UiKit.Btn(box, "CANCEL", CloseModal, 0.55f, 0.06f, 0.9f, 0.24f, 20);
            _modal.gameObject.SetActive(false);
        }

        /// <summary>
        /// The single way to change views. Requests that do not fit the session are redirected:
        /// browser while online becomes lobby, host settings for a non-host client become lobby,
        /// and lobby or vote while offline become browser. It then sets panel and tab visibility
        /// and repaints the chosen view.
        /// </summary>
        static void ShowView(View v)
        {
            // InGameUi draws the shared chat inside _lobbyChatArea while this is set; any other
            // requested view removes it.
            InGameUi.MenuChatArea = v == View.Lobby ? _lobbyChatArea : null;
            NetSession s = NetSession.I;
            if (v == View.Browser && s.Online) v = View.Lobby;   // in a lobby this tab changes page without leaving the lobby
            if (v == View.Host && s.Online && !s.IsHost) v = View.Lobby;
            if ((v == View.Lobby || v == View.Vote) && !s.Online) v = View.Browser;
            _view = v;
            UiKit.SetActive(_browserView, v == View.Browser);
            UiKit.SetActive(_hostView, v == View.Host);
            UiKit.SetActive(_lobbyView, v == View.Lobby);
            UiKit.SetActive(_prefsView, v == View.Prefs);
            UiKit.SetActive(_voteView, v == View.Vote);
            // Offline shows the SERVER BROWSER and HOST GAME tabs, online shows LOBBY and VOTE;
            // PREFERENCES is not touched.
            UiKit.SetActive(_tabVote, s.Online);
            if (v == View.Vote) RefreshVote(true);
            UiKit.SetActive(_tabBrowse, !s.Online);
            UiKit.SetActive(_tabHost, !s.Online);
            UiKit.SetActive(_tabLobby, s.Online);
            // The host view reloads lists and settings on every visit, so a running host sees the
            // session's current settings.
            if (v == View.Host) { EnsureLists(); LoadHostDefaults(); }
            if (v == View.Prefs) RefreshPrefs();
            // Refresh paints only the lobby; for other views it returns after its view checks.
            Refresh();
        }

        /// <summary>
        /// Lists are cached; an empty map list counts as not loaded and is read again on the next
        /// call. On an exception both lists become empty rather than null, so callers can test
        /// Count.
        /// </summary>
        static void EnsureLists()
        {
            if (_maps != null && _maps.Count > 0) return;
            try
            {
                _maps = ModManager.AllAvailableMaps().Where(x => x != null && !x.isNoGameplayScene).ToList();
                _modes = GameManager.AvailableGameModes().Where(x => x != null).ToList();
            }
            catch (Exception e) { ValsaVanPlugin.Log.LogError("ValsaVan map/mode lists: " + e.Message); _maps = new List<MapEntryData>(); _modes = new List<GameModeInfo>(); }
        }

        static void SetStatus(string t) { if (_status != null) _status.text = t; }   // RefreshBrowser writes this after a Steam query, by which time the user may have left the page

        /// <summary>
        /// async void so buttons and UiLoop can call it directly; errors are caught and logged
        /// inside. After the await the page may be gone, which the checks below handle.
        /// </summary>
        static async void RefreshBrowser()
        {
            // _refreshing keeps a second query from starting while one is awaited. It is checked
            // before the try, so a refused call does not clear it in finally.
            if (_refreshing || _page == null) return;
            string failed = null;
            try
            {
                // A LAN probe goes out first, so LAN games can show even when Steam is not
                // running.
                LanDiscovery.Probe(); _nextLanProbe = Time.unscaledTime + 3;   // LAN games appear with the SERVER BROWSER, no extra step
                // Without Steam the list is rebuilt from LAN rows only and the method returns;
                // _refreshing is not set on this path.
                if (!NetSession.SteamReady) { SetStatus("Steam is not running - start Steam and log in to play online."); RebuildList(); return; }
                _refreshing = true; SetStatus("Searching Steam for ValsaVan lobbies...");
                try { _rows = await NetSession.I.QueryLobbies(); }
                catch (Exception ex) { ValsaVanPlugin.Log.LogError("Lobby query: " + ex); _rows = new List<LobbyRow>(); failed = "Lobby search failed: " + ex.Message; }
                // Next automatic refresh: the configured seconds, at least 1. With 30 it is 30 s
                // after this query finished, not after it started.
                _nextAuto = Time.unscaledTime + Mathf.Max(1, Cfg.BrowserAutoRefreshSeconds.Value);
                if (_page == null) return;          // the game returned to the main menu while Steam answered
                RebuildList();
                if (failed != null) SetStatus(failed);   // after the list's own status line, so the failure shows
            }
            catch (Exception e) { ValsaVanPlugin.Log.LogError("ValsaVan browser refresh: " + e); }
            finally { _refreshing = false; }
        }

        /// <summary>
        /// Status text for a row, checked in priority order: protocol mismatch, full, waiting in
        /// lobby, running without join-in-progress, running and joinable. So a full lobby on
        /// another version shows VERSION.
        /// </summary>
        static string RowStatus(LobbyRow row)
        {
            if (row.Version != ValsaVanPlugin.ProtocolVersion) return "<color=#FF6152>VERSION</color>";
            if (row.Players >= row.Max) return "<color=#FFB84D>FULL</color>";
            if (row.State == "lobby") return "<color=#73FF73>IN LOBBY</color>";
            if (!row.Jip) return "<color=#FFB84D>IN PROGRESS</color>";
            return "<color=#73FF73>IN PROGRESS - JOIN</color>";
        }
        /// <summary>
        /// Clears and rebuilds every row from AllRows. Order: joinable rows first, LAN before
        /// Steam, then more players first; filters and search run on that order, and the status
        /// line counts rows shown against rows found.
        /// </summary>
        static void RebuildList()
        {
            if (_list == null) return;
            UiKit.SetText(_tInProgress, "IN PROGRESS: " + (_showInProgress ? "SHOW" : "HIDE"));
            UiKit.SetText(_tFull, "FULL: " + (_showFull ? "SHOW" : "HIDE"));
            UiKit.SetText(_tLocked, "LOCKED: " + (_showLocked ? "SHOW" : "HIDE"));
            _list.Clear();
            string q = _search != null ? _search.text.Trim().ToLowerInvariant() : "";
            int shown = 0;
            List<LobbyRow> all = AllRows().ToList();   // evaluate once: the LAN list can change between the filter and the foreach
            foreach (LobbyRow row in all.OrderByDescending(x => x.Joinable).ThenBy(x => x.Lan ? 0 : 1).ThenByDescending(x => x.Players))
            {
                // In progress means any state other than "lobby", so this filter hides every
                // running match.
                if (!_showInProgress && row.State != "lobby") continue;
                if (!_showFull && row.Players >= row.Max) continue;
                if (!_showLocked && row.Password) continue;
                // Search is a case-insensitive substring test on name, host, map and mode joined
                // by spaces, so a query can also span the end of one field and the start of the
                // next.
                if (q.Length > 0 && !(row.Name + " " + row.Host + " " + row.Map + " " + row.Mode).ToLowerInvariant().Contains(q)) continue;

                shown++;
                LobbyRow captured = row;
                RectTransform r = _list.AddRow(34);
                // The selected row gets the selection colour; a single click rebuilds the list to
                // move the highlight.
                Image bg = UiKit.Bg(r, row.Id == _selected ? UiKit.SelC : UiKit.RowC, true);
                Button rowButton = r.gameObject.AddComponent<Button>();
                rowButton.targetGraphic = bg;
                rowButton.onClick.AddListener(() => OnRowClicked(captured));

                string[] texts =
                {
                    (row.Lan ? "<color=#6FD3FF>[LAN]</color> " : "") + (row.Password ? "[LOCKED] " : "") + row.Name,
                    row.Host,
                    row.Map + (row.CycleMaps > 1 ? "  <color=#FFCC40>(+" + (row.CycleMaps - 1) + " in cycle)</color>" : ""),
                    row.Mode.ToUpperInvariant(),
                    row.Players + "/" + row.Max,
                    row.Bots,
                    RowStatus(row) + (row.Lan && row.PingMs >= 0 ? "  <color=#AAAAAA>" + row.PingMs + " ms</color>" : "")
                };
                for (int i = 0; i < texts.Length; i++)
                {
                    UiKit.Label(r, texts[i], 16, TextAnchor.MiddleLeft, Color.white, i == 0 ? FontStyle.Bold : FontStyle.Normal,
                                Cols[i] + 0.005f, 0, Cols[i + 1], 1);
                }
            }

            int lan = all.Count(x => x.Lan);
            // "shown" counts rows that passed the filters. all counts everything found, split
            // into Steam and LAN.
            SetStatus(all.Count == 0
                ? "No ValsaVan games found - on Steam or your network. Host one with HOST GAME, or DIRECT CONNECT to an address."
                : shown + " of " + all.Count + " games shown (" + (all.Count - lan) + " Steam, " + lan + " LAN).");
        }

        /// <summary>
        /// Only clicks on the same row Id count towards a double-click. A single click rebuilds the
        /// list to show the highlight; a double click joins instead.
        /// </summary>
        static void OnRowClicked(LobbyRow row)
        {
            // Double-click joins
            bool dbl = _lastClickId == row.Id && Time.unscaledTime - _lastClick < 0.4f;
            _lastClickId = row.Id; _lastClick = Time.unscaledTime;
            _selected = row.Id;
            if (dbl) JoinSelected(); else RebuildList();
        }

        /// <summary>
        /// Checks in order: a selection still listed, the same protocol, a joinable state, and a
        /// free slot. LAN rows join by address without Steam; Steam rows pass through
        /// WorkshopUi.PreJoin, which may hold the join until the player answers, and then the
        /// password prompt.
        /// </summary>
        static void JoinSelected()
        {
            LobbyRow row = AllRows().FirstOrDefault(x => x.Id == _selected);
            if (row == null) { ShowMessage("Select a lobby first."); return; }
            if (row.Version != ValsaVanPlugin.ProtocolVersion) { ShowMessage("That lobby runs a different ValsaVan version."); return; }
            if (row.State != "lobby" && !row.Jip) { ShowMessage("That match is in progress and the host does not allow joining in progress.\nIt becomes joinable when the host returns to the lobby."); return; }
            if (row.Players >= row.Max) { ShowMessage("That lobby is full."); return; }
            if (row.Lan)                                              // LAN games never touch Steam
            {
                if (row.Password) Prompt("This LAN game is password protected.", pw => DoJoinLan(row.Address, pw));
                else DoJoinLan(row.Address, "");
                return;
            }
            // Packed as an Action so PreJoin can run it later; it asks for a password only for
            // locked lobbies.
            Action go = () =>
            {
                if (row.Password) Prompt("This lobby is password protected.", pw => DoJoin(row.Id, pw));
                else DoJoin(row.Id, "");
            };
            if (WorkshopUi.PreJoin(row, go)) return;   // missing/untrusted Workshop content: ask first; otherwise go on
            go();
        }

        /// <summary>
        /// Shows the busy modal, arms the lobby jump, then asks the session to join; the outcome
        /// arrives through NetSession.Changed and Refresh.
        /// </summary>
        static void DoJoin(ulong id, string pw)
        {
            ShowBusy("Joining lobby...\nConnecting to the host through Steam P2P.");
            _goLobbyWhenOnline = true;
            NetSession.I.Join(id, pw);
        }

        /// <summary>Joins a lobby from a Steam invite.</summary>
        public static void JoinFromInvite(ulong lobbyId)
        {
            // An invite while already online is ignored.
            if (NetSession.I.Online) return;
            if (_menu == null || _page == null || !GameManager.IsInMainMenu())
            {
                _pendingInvite = lobbyId;
                if (!GameManager.IsInMainMenu()) GameManager.ReturnToMenu();   // OpenWhenReady picks it up when the menu is back
                return;
            }
            _menu.OpenPageIndex(PageIndex);
            EnsureLists();
            // The password flag is read from the Steam lobby's "rvpw" data; "1" asks for a
            // password, any other value joins with an empty one.
            string pw = SteamMatchmaking.GetLobbyData(new CSteamID(lobbyId), "rvpw");
            if (pw == "1") Prompt("This lobby is password protected.", p => DoJoin(lobbyId, p));
            else DoJoin(lobbyId, "");
        }

        // ---------------- refresh / sync ----------------
        public static void Refresh()
        {
            NetSession s = NetSession.I;

            if (_busyModal && (s.Online ? s.Players.Count > 0 : !s.Busy)) CloseModal();
            if (_page == null || !_page.activeInHierarchy) return;

            if (_goLobbyWhenOnline && s.Online) { _goLobbyWhenOnline = false; ShowView(View.Lobby); return; }
            if ((_view == View.Lobby || _view == View.Vote) && !s.Online) { ShowView(View.Browser); return; }
            if (_view == View.Browser && s.Online) { ShowView(View.Lobby); return; }
            if (_view != View.Lobby) return;

            MatchSettings m = s.Settings;
            _lobbyTitle.text = string.IsNullOrEmpty(m.LobbyName) ? "Connecting..." : m.LobbyName;
            // Map and mode to show: the running launch outside the lobby phase; for a client in
            // the lobby, the cycle entry at CycleIndex when the cycle is on and not empty, else
            // MapName and ModeName; for the host, ComputeLaunch. CycleIndex is clamped, so index 5
            // with 3 entries shows the third entry.
            LaunchInfo li = s.Phase != Phase.Lobby ? s.Current
                          : !s.IsHost ? new LaunchInfo { Map = m.UseCycle && m.Cycle.Count > 0 ? m.Cycle[Mathf.Clamp(m.CycleIndex, 0, m.Cycle.Count - 1)].Map : m.MapName,
                                                          Mode = m.UseCycle && m.Cycle.Count > 0 ? m.Cycle[Mathf.Clamp(m.CycleIndex, 0, m.Cycle.Count - 1)].Mode : m.ModeName }
                          : s.ComputeLaunch();
            _lobbyInfo.text = s.Players.Count == 0
                ? "Waiting for the host..."
                : li.Map + "   |   " + (li.Mode ?? "").ToUpperInvariant() +
                  "   |   BOTS " + m.Bots0 + " vs " + m.Bots1 +
                  "   |   PLAYERS " + s.Players.Count + "/" + m.MaxPlayers +
                  (s.Phase == Phase.InGame ? "   |   <color=#FFB84D>MATCH IN PROGRESS</color>" : "");
            // Indexed by BotSkill clamped to 0..3, so an out-of-range value shows VANILLA or
            // VETERAN instead of throwing.
            string[] skillNames = { "VANILLA", "BEGINNER", "NORMAL", "VETERAN" };
            // The cycle position is shown 1-based from the clamped index: CycleIndex 0 of 3
            // entries reads MAP CYCLE 1/3. Voting shows MAP+MODE for combined ballots, MAP & MODE
            // for two ballots, otherwise the enum name.
            _lobbyRules.text = "JOIN IN PROGRESS " + (m.AllowJip ? "ON" : "OFF") +
                               "  |  AUTO BALANCE " + (m.AutoBalance ? "ON" : "OFF") +
                               "  |  BOTS " + skillNames[Mathf.Clamp(m.BotSkill, 0, 3)] +
                               (m.AllWeapons ? "  |  ALL WEAPONS" : "") +
                               (m.MaxPing > 0 ? "  |  MAX PING " + m.MaxPing : "") +
                               (m.UseCycle && m.Cycle.Count > 0 ? "  |  MAP CYCLE " + (Mathf.Clamp(m.CycleIndex, 0, m.Cycle.Count - 1) + 1) + "/" + m.Cycle.Count + (m.AutoNext > 0 ? " (auto " + m.AutoNext + "s)" : "") : "") +
                               (m.Vote.On ? "  |  VOTING " + (m.Vote.IsCombined ? "MAP+MODE" : m.Vote.What == VoteWhat.MapAndMode ? "MAP & MODE" : m.Vote.What.ToString().ToUpperInvariant()) + (m.Vote.AtEnd ? " at match end" : "") + (m.Vote.Rtv ? ", RTV " + m.Vote.RtvPercent + "%" : "") : "");

            MapEntryData map = NetSession.FindMap(li.Map);
            // Loading the preview image may throw; any failure leaves no sprite, and the Image is
            // disabled whenever there is no sprite.
            try { _lobbyMap.sprite = map != null ? map.GetOrLoadImage() : null; } catch { _lobbyMap.sprite = null; }
            _lobbyMap.enabled = _lobbyMap.sprite != null;

            FillTeam(_team0, 0);
            FillTeam(_team1, 1);

            RvPlayer me = s.Me;
            UiKit.SetActive(_startBtn, s.IsHost);
            UiKit.SetActive(_editBtn, s.IsHost);
            UiKit.SetActive(_readyBtn, !s.IsHost);
            // The missing Workshop content count drives the MISSING CONTENT button; AutoCheck runs
            // on every refresh.
            int missing = WorkshopUi.MissingCount();
            UiKit.SetActive(_missingBtn, missing > 0);
            UiKit.SetText(_missingBtn, "MISSING CONTENT (" + missing + ")");
            WorkshopUi.AutoCheck();
            // Team switching needs a local player and the lobby phase; the host may switch even
            // when TeamSwitch is off.
            _switchBtn.interactable = me != null && (s.IsHost || m.TeamSwitch) && s.Phase == Phase.Lobby;

            // Only clients check the lobby map. A ready client without the map is un-readied, at
            // most once per 2 s, so repeated refreshes do not resend the request before the ready
            // flag comes back false.
            bool lobbyMapMissing = !s.IsHost && WorkshopUi.LobbyMapMissing(out _);
            if (me != null && me.Ready && lobbyMapMissing && s.Phase == Phase.Lobby && Time.unscaledTime - _unreadyAt > 2f)
            { _unreadyAt = Time.unscaledTime; s.RequestReady(false); }   // missing the map -> un-ready automatically
            // In the lobby phase a ready player can un-ready even without the map; readying needs
            // it.
            _readyBtn.interactable = me != null && s.Phase == Phase.Lobby && (me.Ready || !lobbyMapMissing);
            UiKit.SetText(_readyBtn, me != null && me.Ready ? "NOT READY" : lobbyMapMissing ? "GET THE MAP FIRST" : "READY");
            UiKit.SetText(_leaveBtn, s.IsHost ? "CLOSE LOBBY" : "LEAVE LOBBY");

            // READY progress
            List<string> unreadyNames = new List<string>();
            // Counts ready players and the total, and collects the names not yet ready for the
            // summary.
            int ready = ReadyCore.Count(s.Players, -1, out int total, unreadyNames);
            bool allReady = ready == total;
            if (s.IsHost)
            {
                // START is enabled when everyone counted is ready or READY is not required; its
                // text says WAITING FOR READY only when that requirement blocks it.
                _startBtn.interactable = s.Phase == Phase.Lobby && (allReady || !m.RequireReady);
                UiKit.SetText(_startBtn, s.Phase == Phase.Lobby && m.RequireReady && !allReady ? "WAITING FOR READY" : "START MATCH");
            }
            // The ready summary is blank outside the lobby phase.
            _readyInfo.text = s.Phase != Phase.Lobby ? "" : ReadyCore.Summary(ready, total, unreadyNames, 3) +
                              (s.IsHost && m.AutoStartReady && total > 0 ? "\nstarts when all are READY" : "");
            // Shows the configured chat keys, so the hint follows any rebinding.
            if (_lobbyChatHint != null)
                _lobbyChatHint.text = Cfg.ChatKey.Value + " = chat to everyone     " + Cfg.TeamChatKey.Value + " = team chat     send: " +
                                      Cfg.ChatSendKey.Value + (Cfg.ChatEnterSends.Value ? " / Enter" : "") + " or the arrow button";
            _lobbyHint.text = s.Phase == Phase.Loading ? "Loading the match..." : "Friends can also join through the Steam overlay.";
        }

        /// <summary>
        /// Builds one team column. The signature holds the host flag, phase and, per player on this
        /// team, connection, name, ready, loaded and both mute states. Same signature: only ping
        /// and talking marks are rewritten in place. Otherwise rows, buttons and label maps are
        /// rebuilt. Example: a player toggling ready changes the signature; a ping change does not.
        /// </summary>
        static void FillTeam(ScrollList list, int team)
        {
            NetSession s = NetSession.I;
            StringBuilder sb = new StringBuilder().Append(s.IsHost).Append('|').Append(s.Phase).Append('|');
            foreach (RvPlayer p in s.Players)
                if (p.Team == team) sb.Append(p.Conn).Append(',').Append(p.Name).Append(',').Append(p.Ready).Append(',').Append(p.Loaded).Append(',')
                    .Append(p.VoiceMuted).Append(',').Append(VoiceChat.IsMuted(p)).Append(';');   // mute buttons + loaded label depend on these, not just name/ready
            string sig = sb.ToString();
            if (sig == _teamSig[team])
            {
                foreach (RvPlayer p in s.Players)
                {
                    if (p.Team != team) continue;
                    // Connection -1 is the host, whose ping label is created empty and not
                    // updated.
                    if (p.Conn != -1 && _pingLabels[team].TryGetValue(p.Conn, out Text t) && t != null) t.text = p.Ping + " ms";
                    if (_nameLabels[team].TryGetValue(p.Conn, out KeyValuePair<Text, string> nrow) && nrow.Key != null)
                        nrow.Key.text = nrow.Value + (VoiceChat.IsSpeaking(p.Conn) ? "  <color=#73FF73>((·))</color>" : "");   // talking indicator
                }
                return;
            }
            _teamSig[team] = sig;
            _pingLabels[team].Clear();
            _nameLabels[team].Clear();
            list.Clear();
            foreach (RvPlayer p in s.Players.Where(x => x.Team == team))
            {
                RectTransform row = list.AddRow(34);
                UiKit.Bg(row, UiKit.RowC, false);
                // The host row shows [HOST] instead of READY; loading is added during a match for
                // players not yet loaded.
                string tag = p.Conn == -1 ? "  <color=#FFCC40>[HOST]</color>" : p.Ready ? "  <color=#73FF73>READY</color>" : "";
                if (s.Phase == Phase.InGame && !p.Loaded) tag += "  <color=#FFB84D>loading</color>";
                // Host silencing (MUTED) takes precedence over a local mute, so only one of the
                // two tags shows.
                if (p.VoiceMuted) tag += "  <color=#FF6152>MUTED</color>";
                else if (VoiceChat.IsMuted(p)) tag += "  <color=#AAAAAA>(muted)</color>";   // muted by this player themselves
                Text nameText = UiKit.Label(row, p.Name + tag, 18, TextAnchor.MiddleLeft, UiKit.TeamColor(team), FontStyle.Bold, 0.03f, 0, 0.50f, 1);
                _nameLabels[team][p.Conn] = new KeyValuePair<Text, string>(nameText, p.Name + tag);
                _pingLabels[team][p.Conn] = UiKit.Label(row, p.Conn == -1 ? "" : p.Ping + " ms", 16, TextAnchor.MiddleRight, UiKit.Dim, FontStyle.Normal, 0.5f, 0, 0.6f, 1);
                RvPlayer who = p;
                // No mute button on the local player's own row.
                if (p.Conn != s.LocalConn)
                    UiKit.Btn(row, VoiceChat.IsMuted(p) ? "UNMUTE" : "MUTE", () => { VoiceChat.SetMuted(who, !VoiceChat.IsMuted(who)); Refresh(); }, 0.61f, 0.08f, 0.72f, 0.92f, 13);
                // Host-only controls for every row except the host's own (connection -1).
                if (s.IsHost && p.Conn != -1)
                {
                    // Values captured for the button closures of this row.
                    int conn = p.Conn;
                    string name = p.Name;
                    UiKit.Btn(row, p.VoiceMuted ? "UNSILENCE" : "SILENCE", () => { VoiceChat.SetSilenced(who, !who.VoiceMuted); Refresh(); }, 0.73f, 0.08f, 0.84f, 0.92f, 13);
                    UiKit.Btn(row, "KICK", () => Confirm("Kick " + name + "?", () => NetSession.I.Kick(conn, "Kicked by the host.", false)), 0.85f, 0.08f, 0.99f, 0.92f, 14);
                }
            }
        }

        // ---------------- loop ----------------
        static IEnumerator<float> UiLoop()
        {
            while (_page != null)
            {
                if (_page.activeInHierarchy)
                {
                    if (_view == View.Lobby) Refresh();
                    else if (_view == View.Vote) RefreshVote(false);
                    else if (_view == View.Prefs) RefreshPrefs();
                    else if (_view == View.Browser && Cfg.BrowserAutoRefreshSeconds.Value > 0
                             && Time.unscaledTime > _nextAuto && !_refreshing) RefreshBrowser();
                    if (_view == View.Browser) LanTick();
                    // The invite button turns into LAN ADDRESS during a LAN session.
                    if (_inviteBtn != null) UiKit.SetText(_inviteBtn, NetSession.I != null && NetSession.I.Lan ? "LAN ADDRESS" : "INVITE FRIENDS");
                }
                yield return Timing.WaitForSeconds(1f / Mathf.Clamp(Cfg.UiRefreshHz.Value, 1f, 30f));
            }
        }

        // ---------------- modal ----------------
        static void ShowBusy(string msg)
        {
            if (_modal == null) return;
            _modalText.text = msg;
            _modalAction = null;
            _busyModal = true;
            UiKit.SetActive(_modalInput, false);
            UiKit.SetActive(_modalCancel, false);
            UiKit.SetActive(_modalOk, false);
            _modal.gameObject.SetActive(true);
            // Moves the modal to the end of the page's children so it draws over every view.
            _modal.SetAsLastSibling();
        }

        /// <summary>
        /// Does nothing unless the page is visible. Clears _goLobbyWhenOnline, so showing a message
        /// cancels a pending lobby jump.
        /// </summary>
        public static void ShowMessage(string msg)
        {
            if (_modal == null || _page == null || !_page.activeInHierarchy) return;
            _modalText.text = msg;
            _modalAction = null;
            _busyModal = false;
            _goLobbyWhenOnline = false;
            UiKit.SetActive(_modalOk, true);
            UiKit.SetActive(_modalInput, false);
            UiKit.SetActive(_modalCancel, false);
            _modal.gameObject.SetActive(true);
            _modal.SetAsLastSibling();
        }

        /// <summary>
        /// Text prompt: the input is cleared and focused, OK passes its text to ok, CANCEL closes
        /// without calling it.
        /// </summary>
        static void Prompt(string msg, Action<string> ok)
        {
            if (_modal == null) return;
            _modalText.text = msg;
            _modalAction = ok;
            _modalInput.text = "";
            _busyModal = false;
            UiKit.SetActive(_modalOk, true);
            UiKit.SetActive(_modalInput, true);
            UiKit.SetActive(_modalCancel, true);
            _modal.gameObject.SetActive(true);
            _modal.SetAsLastSibling();
            _modalInput.ActivateInputField();
        }

        /// <summary>
        /// Yes/no dialog on the same modal; the input is hidden and its text ignored.
        /// </summary>
        static void Confirm(string msg, Action ok)
        {
            if (_modal == null) return;
            _modalText.text = msg;
            _modalAction = _ => ok();
            _busyModal = false;
            UiKit.SetActive(_modalOk, true);
            UiKit.SetActive(_modalInput, false);
            UiKit.SetActive(_modalCancel, true);
            _modal.gameObject.SetActive(true);
            _modal.SetAsLastSibling();
        }

        /// <summary>
        /// Lets other classes close the modal.
        /// </summary>
        internal static void CloseMessage() { CloseModal(); }

        /// <summary>
        /// Hides the modal and drops both the callback and the busy flag, so a later Refresh does
        /// not close a modal opened afterwards.
        /// </summary>
        static void CloseModal()
        {
            if (_modal != null) _modal.gameObject.SetActive(false);
            _modalAction = null;
            _busyModal = false;
        }

        // ---------------- HOST GAME menu ----------------
        static float RowTop(int i, int rows) => 1f - i * (1f / rows);

        /// <summary>
        /// A labelled cycler in row i, filling 0.04 to 0.92 of the band height below its top, so
        /// neighbouring rows keep a small gap; x1 sets the right edge.
        /// </summary>
        static Text Row(Transform p, string label, Action<int> step, int i, int rows, float x1 = 0.58f)
        {
            float top = RowTop(i, rows), h = 1f / rows;
            return UiKit.Cycler(p, label, step, 0f, top - h * 0.92f, x1, top - h * 0.04f, 20);
        }

        /// <summary>
        /// Five tab buttons over five content panels that share one area, plus a summary line and
        /// the CREATE/APPLY button below them.
        /// </summary>
        static void BuildHost()
        {
            Transform p = _hostView;

            _bGeneral = UiKit.Btn(_hostView, "GENERAL", () => ShowHostTab(HostTab.General), 0.000f, 0.930f, 0.150f, 1.00f, 18);
            _bRules = UiKit.Btn(_hostView, "RULES", () => ShowHostTab(HostTab.Rules), 0.155f, 0.930f, 0.300f, 1.00f, 18);
            _bMode = UiKit.Btn(_hostView, "MODE OPTIONS", () => ShowHostTab(HostTab.ModeOptions), 0.305f, 0.930f, 0.470f, 1.00f, 18);
            _bCycle = UiKit.Btn(_hostView, "MAP CYCLE", () => ShowHostTab(HostTab.Cycle), 0.475f, 0.930f, 0.620f, 1.00f, 18);
            _bVoting = UiKit.Btn(_hostView, "VOTING", () => ShowHostTab(HostTab.Voting), 0.625f, 0.930f, 0.770f, 1.00f, 18);

            _hGeneral = UiKit.Rect(_hostView, "General", 0, 0.110f, 1, 0.920f);
            _hRules = UiKit.Rect(_hostView, "Rules", 0, 0.110f, 1, 0.920f);
            _hMode = UiKit.Rect(_hostView, "Mode Options", 0, 0.110f, 1, 0.920f);
            _hCycle = UiKit.Rect(_hostView, "Map Cycle", 0, 0.110f, 1, 0.920f);
            _hVote = UiKit.Rect(_hostView, "Voting", 0, 0.110f, 1, 0.920f);
            BuildGeneral();
            BuildRules();
            BuildModeOptions();
            BuildCycle();
            BuildVoting();

            _hostSummary = UiKit.Label(p, "", 15, TextAnchor.MiddleLeft, UiKit.Dim, FontStyle.Normal, 0f, 0f, 0.70f, 0.10f);
            _createBtn = UiKit.Btn(p, "CREATE LOBBY", HostAction, 0.72f, 0f, 1f, 0.100f, 24);
            ShowHostTab(HostTab.General);
        }

        /// <summary>
        /// Shows one host tab and highlights its button. Some tabs rebuild on show: MODE OPTIONS
        /// clears _optBuiltFor to force a rebuild, MAP CYCLE reloads saved cycles, installed maps
        /// and the cycle, VOTING rebuilds the mode grid. RefreshHost then writes all values.
        /// </summary>
        static void ShowHostTab(HostTab t)
        {
            _hostTab = t;
            UiKit.SetActive(_hGeneral, t == HostTab.General);
            UiKit.SetActive(_hRules, t == HostTab.Rules);
            UiKit.SetActive(_hMode, t == HostTab.ModeOptions);
            UiKit.SetActive(_hCycle, t == HostTab.Cycle);
            UiKit.SetActive(_hVote, t == HostTab.Voting);
            Button[] tabs = { _bGeneral, _bRules, _bMode, _bCycle, _bVoting };
            for (int i = 0; i < tabs.Length; i++)
            {
                Image im = tabs[i].targetGraphic as Image;
                if (im != null) im.color = i == (int)t ? UiKit.SelC : UiKit.BtnC;
            }
            if (t == HostTab.ModeOptions) { _optBuiltFor = null; RebuildModeOptions(); }
            if (t == HostTab.Cycle) { RefreshSaved(); RebuildAvailable(); RebuildCycle(); }
            if (t == HostTab.Voting) { RebuildVoteModes(); }
            RefreshHost();
        }

        // ---- GENERAL: lobby identity + the game's own numbers (bots, respawn, match length) ----
        static void BuildGeneral()
        {
            // Eleven rows, each 1/11 of the height; rows 0 and 1 are text fields, rows 2 to 10
            // cyclers.
            Transform p = _hGeneral;
            float pitch = 1f / 11f;

            float top = RowTop(0, 11);
            UiKit.Label(p, "LOBBY NAME", 20, TextAnchor.MiddleLeft, Color.white, FontStyle.Bold, 0f, top - pitch * 0.92f, 0.20f, top - pitch * 0.04f);
            _hostName = UiKit.Input(p, "Lobby name", "", 48, 0.21f, top - pitch * 0.90f, 0.58f, top - pitch * 0.06f, false, 20);
            // The name is written into _edit when editing ends; HostAction reads the field again
            // when the lobby is created or updated.
            _hostName.onEndEdit.AddListener(x => { if (_edit != null) _edit.LobbyName = x; });

            top = RowTop(1, 11);
            UiKit.Label(p, "PASSWORD", 20, TextAnchor.MiddleLeft, Color.white, FontStyle.Bold, 0f, top - pitch * 0.92f, 0.20f, top - pitch * 0.04f);
            // The password is not part of _edit; HostAction passes this field's text straight to
            // Host.
            _hostPw = UiKit.Input(p, "Optional", "", 32, 0.21f, top - pitch * 0.90f, 0.58f, top - pitch * 0.06f, true, 20);

            // Four visibility values; stepping back adds 3 modulo 4, so PUBLIC (0) goes back to
            // LAN (3).
            _vVis = Row(p, "VISIBILITY", d => { _edit.Vis = (Visibility)(((int)_edit.Vis + (d > 0 ? 1 : 3)) % 4); RefreshHost(); }, 2, 11);
            // Max players go through NetScale, given the current player count when online and 0
            // offline.
            _vMax = Row(p, "MAX PLAYERS", d => { _edit.MaxPlayers = NetScale.ClampMaxPlayers(_edit.MaxPlayers + d, NetSession.I.Online ? NetSession.I.Players.Count : 0); RefreshHost(); }, 3, 11);
            _vMap = Row(p, "MAP", d => { StepMap(ref _edit.MapName, d); RefreshHost(); }, 4, 11);
            _vMode = Row(p, "GAME MODE", d => { StepMode(ref _edit.ModeName, d); RefreshHost(); }, 5, 11);
            // Bots per team stay within 0..100; the step size d comes from the cycler.
            _vB0 = Row(p, "EAGLE BOTS", d => { _edit.Bots0 = Mathf.Clamp(_edit.Bots0 + d, 0, 100); RefreshHost(); }, 6, 11);
            _vB1 = Row(p, "RAVEN BOTS", d => { _edit.Bots1 = Mathf.Clamp(_edit.Bots1 + d, 0, 100); RefreshHost(); }, 7, 11);
            _vResp = Row(p, "RESPAWN TIME", d => { _edit.Respawn = Mathf.Clamp(_edit.Respawn + d, 1, 120); RefreshHost(); }, 8, 11);
            // Only the sign of d counts, so length moves one step within 0..3.
            _vLen = Row(p, "GAME LENGTH", d => { _edit.GameLength = Mathf.Clamp(_edit.GameLength + System.Math.Sign(d), 0, 3); RefreshHost(); }, 9, 11);
            // Night flips whichever arrow is pressed.
            _vNight = Row(p, "NIGHT MODE", d => { _edit.Night = !_edit.Night; RefreshHost(); }, 10, 11);

            RectTransform pw = UiKit.Rect(p, "Map Preview", 0.61f, 0.36f, 1f, 1f);
            UiKit.Bg(pw, UiKit.DarkC, false);
            RectTransform pi = UiKit.Fill(pw, "Image");
            pi.offsetMin = new Vector2(6, 6); pi.offsetMax = new Vector2(-6, -6);
            _mapPreview = pi.gameObject.AddComponent<Image>();
            _mapPreview.preserveAspect = true; _mapPreview.raycastTarget = false;
            _modeInfo = UiKit.Label(p, "", 16, TextAnchor.UpperLeft, UiKit.Dim, FontStyle.Normal, 0.61f, 0f, 1f, 0.34f);
        }

        /// <summary>
        /// Steps a map name through _maps by the sign of d, wrapping around. An unknown name lands
        /// on index 0 regardless of direction. With 5 maps, index 4 forward gives 0, and index 0
        /// back gives ((-1 % 5) + 5) % 5 = 4.
        /// </summary>
        static void StepMap(ref string name, int d)
        {
            if (_maps == null || _maps.Count == 0) return;
            string mapName = name;
            int i = _maps.FindIndex(m => m.GetName() == mapName);
            i = ((i < 0 ? 0 : i + System.Math.Sign(d)) % _maps.Count + _maps.Count) % _maps.Count;
            name = _maps[i].GetName();
        }

        /// <summary>
        /// Same stepping over _modes; the per-entry mode buttons of the map cycle use it too.
        /// </summary>
        static void StepMode(ref string name, int d)
        {
            if (_modes == null || _modes.Count == 0) return;
            string modeName = name;   // lambdas cannot capture ref parameters
            int i = _modes.FindIndex(m => m.name == modeName);
            i = ((i < 0 ? 0 : i + System.Math.Sign(d)) % _modes.Count + _modes.Count) % _modes.Count;
            name = _modes[i].name;
        }

        // ---- RULES: what happens between matches, and how the match itself switches maps ----
        static void BuildRules()
        {
            // Sixteen rule rows on the left; the fixed help text fills the right column.
            Transform p = _hRules;
            _vJip = Row(p, "JOIN IN PROGRESS", d => { _edit.AllowJip = !_edit.AllowJip; RefreshHost(); }, 0, 16);
            _vBal = Row(p, "AUTO BALANCE", d => { _edit.AutoBalance = !_edit.AutoBalance; RefreshHost(); }, 1, 16);
            _vSwitch = Row(p, "TEAM SWITCH", d => { _edit.TeamSwitch = !_edit.TeamSwitch; RefreshHost(); }, 2, 16);
            _vReady = Row(p, "REQUIRE READY", d => { _edit.RequireReady = !_edit.RequireReady; RefreshHost(); }, 3, 16);
            // Bot skill wraps through 0..3 in both directions.
            _vSkill = Row(p, "BOT SKILL", d => { _edit.BotSkill = ((_edit.BotSkill + System.Math.Sign(d)) % 4 + 4) % 4; RefreshHost(); }, 4, 16);
            _vAllW = Row(p, "ALL WEAPONS", d => { _edit.AllWeapons = !_edit.AllWeapons; RefreshHost(); }, 5, 16);
            // Each unit of d is 10 ms, clamped to 0..1000; 0 shows OFF.
            _vPing = Row(p, "MAX PING", d => { _edit.MaxPing = Mathf.Clamp(_edit.MaxPing + d * 10, 0, 1000); RefreshHost(); }, 6, 16);
            _vUseCycle = Row(p, "MAP CYCLE", d => { _edit.UseCycle = !_edit.UseCycle; RefreshHost(); }, 7, 16);
            // Seconds to the next cycle map, 0..120; 0 shows HOST DECIDES.
            _vAutoNext = Row(p, "AUTO NEXT MAP", d => { _edit.AutoNext = Mathf.Clamp(_edit.AutoNext + d, 0, 120); RefreshHost(); }, 8, 16);
            _vVoice = Row(p, "VOICE CHAT", d => { _edit.VoiceOn = !_edit.VoiceOn; RefreshHost(); }, 9, 16);
            // Each unit of d is 5 m, within 10..300.
            _vVRange = Row(p, "VOICE RANGE", d => { _edit.VoiceRange = Mathf.Clamp(_edit.VoiceRange + d * 5, 10, 300); RefreshHost(); }, 10, 16);
            _vVRadio = Row(p, "TEAM RADIO", d => { _edit.VoiceRadio = !_edit.VoiceRadio; RefreshHost(); }, 11, 16);
            // The dead-player rule wraps through 0..2, the indices of DeadNames.
            _vVDead = Row(p, "DEAD PLAYERS", d => { _edit.VoiceDead = ((_edit.VoiceDead + System.Math.Sign(d)) % 3 + 3) % 3; RefreshHost(); }, 12, 16);
            _vVEnemies = Row(p, "ENEMIES HEAR YOU", d => { _edit.VoiceEnemies = !_edit.VoiceEnemies; RefreshHost(); }, 13, 16);
            _vVLobby = Row(p, "LOBBY VOICE", d => { _edit.VoiceLobby = !_edit.VoiceLobby; RefreshHost(); }, 14, 16);
            _vAutoStart = Row(p, "AUTO START WHEN READY", d => { _edit.AutoStartReady = !_edit.AutoStartReady; RefreshHost(); }, 15, 16);
            UiKit.Label(p,
                "<b>JOIN IN PROGRESS</b> - players may join a running match; they load in and spawn like everyone else.\n" +
                "<b>AUTO BALANCE</b> - joiners go to the smaller team (otherwise their preferred team).\n" +
                "<b>TEAM SWITCH</b> - players may change team in the lobby.\n" +
                "<b>REQUIRE READY</b> - START MATCH waits for every READY; a lobby vote's automatic start waits too, then starts by itself.\n" +
                "<b>AUTO START WHEN READY</b> - the match starts 5 s after every player is READY (needs one other player; un-readying or a join stops it).\n" +
                "<b>BOT SKILL</b> - overrides the skill of every host bot (vanilla = game's mix).\n" +
                "<b>ALL WEAPONS</b> - every weapon selectable in loadouts.\n" +
                "<b>MAX PING</b> - kick players above it for 15 s (OFF = never).\n" +
                "<b>MAP CYCLE</b> - play your MAP CYCLE tab in order instead of the single map.\n" +
                "<b>AUTO NEXT MAP</b> - with MAP CYCLE on, load the next map this many seconds after a victory (0 = host decides).\n" +
                "<b>VOICE CHAT</b> - proximity voice (players hold H by default). <b>VOICE RANGE</b> - how far a voice carries (Shift = 50 m steps).\n" +
                "<b>TEAM RADIO</b> - the radio key reaches the whole team anywhere. <b>DEAD PLAYERS</b> - heard where they fell, only by other dead players, or silent.\n" +
                "<b>ENEMIES HEAR YOU</b> - OFF = proximity voice reaches your own team only. <b>LOBBY VOICE</b> - everyone hears everyone before the match.",
                15, TextAnchor.UpperLeft, UiKit.Dim, FontStyle.Normal, 0.61f, 0f, 1f, 1f);
        }

        // ---- VOTING: how the next map and mode are chosen ----
        static int Wrap(int x, int n) => ((x % n) + n) % n;
        static string OnOff(bool b) => b ? "ON" : "OFF";

        /// <summary>
        /// The rows share 0.84 of the height, so 12 rows are 0.07 each and the bottom is left for
        /// the note and mode grid. Every step runs Vote.Clamp before RefreshHost, so the shown
        /// value is the clamped one.
        /// </summary>
        static void VRow(Transform p, string label, Action<int> step, Func<string> value, int i, int rows, float x0, float x1)
        {
            float h = 0.84f / rows, top = 1f - i * h;
            Text t = UiKit.Cycler(p, label, d => { step(d); _edit.Vote.Clamp(); RefreshHost(); }, x0, top - h * 0.92f, x1, top - h * 0.06f, 17);
            // Each row registers a text refresher that RefreshHost runs. BuildVoting clears the
            // list, so only the current widget set is refreshed.
            _voteRows.Add(() => t.text = value());
        }

        static void BuildVoting()
        {
            // Reads _edit.Vote at call time, so the rows keep working after LoadHostDefaults
            // replaces _edit with a fresh clone.
            VoteRules Rules() => _edit.Vote;

            Transform p = _hVote;
            _voteRows.Clear();
            // Display names indexed by the enum values; the Wrap counts below (5, 4, 3, 4) match
            // these array lengths.
            string[] what = { "OFF", "MAP", "GAME MODE", "MAP & MODE (2 ballots)", "MAP + MODE PAIRS" };
            string[] pool = { "ALL MAPS", "BUILT-IN", "CUSTOM (installed)", "MY MAP CYCLE" };
            string[] pick = { "LEAST PLAYED", "RANDOM", "CYCLE ORDER" };
            string[] tie = { "RUNOFF VOTE", "RANDOM", "HOST DECIDES", "FIRST LISTED" };
            const int n = 12;
            // left column: what gets voted on, and the ballots
            VRow(p, "VOTE ON", d => Rules().What = (VoteWhat)Wrap((int)Rules().What + System.Math.Sign(d), 5), () => what[(int)Rules().What], 0, n, 0f, 0.49f);
            VRow(p, "VOTE IN LOBBY", d => Rules().InLobby = !Rules().InLobby, () => OnOff(Rules().InLobby), 1, n, 0f, 0.49f);
            VRow(p, "VOTE AT MATCH END", d => Rules().AtEnd = !Rules().AtEnd, () => OnOff(Rules().AtEnd), 2, n, 0f, 0.49f);
            VRow(p, "START AFTER LOBBY VOTE", d => Rules().AutoStart = !Rules().AutoStart, () => OnOff(Rules().AutoStart), 3, n, 0f, 0.49f);
            // Small steps change vote time by 5 s, steps with |d| above 1 by 30 s; Clamp in VRow
            // keeps the range.
            VRow(p, "VOTE TIME", d => Rules().Seconds += System.Math.Sign(d) * (Math.Abs(d) > 1 ? 30 : 5), () => Rules().Seconds + " s", 4, n, 0f, 0.49f);
            VRow(p, "MAP CHOICES", d => Rules().MapChoices += System.Math.Sign(d), () => Rules().MapChoices.ToString(), 5, n, 0f, 0.49f);
            VRow(p, "MODE CHOICES", d => Rules().ModeChoices += System.Math.Sign(d), () => Rules().ModeChoices.ToString(), 6, n, 0f, 0.49f);
            VRow(p, "MAP POOL", d => Rules().Pool = (VotePool)Wrap((int)Rules().Pool + System.Math.Sign(d), 4), () => pool[(int)Rules().Pool], 7, n, 0f, 0.49f);
            VRow(p, "PICK MAPS", d => Rules().Pick = (VotePick)Wrap((int)Rules().Pick + System.Math.Sign(d), 3), () => pick[(int)Rules().Pick], 8, n, 0f, 0.49f);
            VRow(p, "SKIP RECENT MAPS", d => Rules().SkipRecent += System.Math.Sign(d), () => Rules().SkipRecent == 0 ? "OFF" : Rules().SkipRecent.ToString(), 9, n, 0f, 0.49f);
            VRow(p, "RANDOM MAP OPTION", d => Rules().RandomOption = !Rules().RandomOption, () => OnOff(Rules().RandomOption), 10, n, 0f, 0.49f);
            VRow(p, "PLAY AGAIN OPTION", d => Rules().PlayAgain = !Rules().PlayAgain, () => OnOff(Rules().PlayAgain), 11, n, 0f, 0.49f);
            // right column: result rules, nominations, rock the vote
            VRow(p, "TIE BREAK", d => Rules().Tie = (VoteTie)Wrap((int)Rules().Tie + System.Math.Sign(d), 4), () => tie[(int)Rules().Tie], 0, n, 0.51f, 1f);
            VRow(p, "END EARLY", d => Rules().EndEarly = !Rules().EndEarly, () => OnOff(Rules().EndEarly), 1, n, 0.51f, 1f);
            VRow(p, "CHANGE VOTE", d => Rules().ChangeVote = !Rules().ChangeVote, () => OnOff(Rules().ChangeVote), 2, n, 0.51f, 1f);
            VRow(p, "LIVE RESULTS", d => Rules().LiveResults = !Rules().LiveResults, () => OnOff(Rules().LiveResults), 3, n, 0.51f, 1f);
            VRow(p, "NOMINATIONS / PLAYER", d => Rules().Nominations += System.Math.Sign(d), () => Rules().Nominations == 0 ? "OFF" : Rules().Nominations.ToString(), 4, n, 0.51f, 1f);
            VRow(p, "ROCK THE VOTE", d => Rules().Rtv = !Rules().Rtv, () => OnOff(Rules().Rtv), 5, n, 0.51f, 1f);
            VRow(p, "RTV NEEDS", d => Rules().RtvPercent += System.Math.Sign(d) * 5, () => Rules().RtvPercent + " % of players", 6, n, 0.51f, 1f);
            // The RTV delay moves 15 s per step, or 60 s when |d| is above 1; 0 shows AT ONCE.
            VRow(p, "RTV OPENS AFTER", d => Rules().RtvDelay += System.Math.Sign(d) * (Math.Abs(d) > 1 ? 60 : 15), () => Rules().RtvDelay == 0 ? "AT ONCE" : Rules().RtvDelay + " s", 7, n, 0.51f, 1f);
            VRow(p, "RTV CHANGES MAP", d => Rules().RtvNow = !Rules().RtvNow, () => Rules().RtvNow ? "RIGHT AWAY" : "AT MATCH END", 8, n, 0.51f, 1f);
            VRow(p, "ONLY MAPS ALL HAVE", d => Rules().OnlyShared = !Rules().OnlyShared, () => OnOff(Rules().OnlyShared), 9, n, 0.51f, 1f);
            VRow(p, "SCRIPTED MAPS", d => Rules().Scripted = !Rules().Scripted, () => OnOff(Rules().Scripted), 10, n, 0.51f, 1f);
            UiKit.Label(p, "Players: VOTE tab in the lobby, " + Cfg.VoteKey.Value + " in a match, or chat !rtv  !nominate <map> [mode]  !vote <n>  !votes  !nextmap",
                14, TextAnchor.MiddleLeft, UiKit.Dim, FontStyle.Normal, 0.51f, 0.167f, 1f, 0.23f);
            UiKit.Label(p, "MODES IN VOTES", 17, TextAnchor.MiddleLeft, Color.white, FontStyle.Bold, 0f, 0f, 0.15f, 0.14f);
            _voteModeGrid = UiKit.Rect(p, "Vote Modes", 0.16f, 0f, 1f, 0.14f);
        }

        static RectTransform _voteModeGrid;
        static readonly List<Action> _voteRows = new List<Action>();
        static readonly List<Action> _voteModeRows = new List<Action>();

        /// <summary>
        /// One toggle per game mode in two rows. perCol = ceil(count / 2), so 7 modes give 4 per
        /// row and the sixth mode (i = 5) sits in column 1 of the lower row. An empty Modes list
        /// means every mode is on.
        /// </summary>
        static void RebuildVoteModes()
        {
            if (_voteModeGrid == null || _modes == null) return;
            for (int i = _voteModeGrid.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(_voteModeGrid.GetChild(i).gameObject);
            _voteModeRows.Clear();
            List<string> names = _modes.Select(g => g.name).ToList();
            int perCol = Mathf.Max(1, Mathf.CeilToInt(names.Count / 2f));
            for (int i = 0; i < names.Count; i++)
            {
                string mode = names[i];
                int col = i % perCol, row = i / perCol;
                Button b = null;
                b = UiKit.Btn(_voteModeGrid, "", () =>
                {
                    // With an empty list (all modes on), the click starts from a full copy of the
                    // names.
                    List<string> chosen = _edit.Vote.Modes.Count == 0 ? new List<string>(names) : _edit.Vote.Modes;
                    if (chosen.Contains(mode)) { if (chosen.Count > 2) chosen.Remove(mode); }   // never fewer than two modes to vote on
                    else chosen.Add(mode);
                    _edit.Vote.Modes = chosen.Count == names.Count ? new List<string>() : chosen;   // every mode chosen is stored as an empty list
                    RefreshHost();
                }, col / (float)perCol + 0.003f, row == 0 ? 0.52f : 0.02f, (col + 1) / (float)perCol - 0.003f, row == 0 ? 0.98f : 0.48f, 15);
                _voteModeRows.Add(() => UiKit.SetText(b, mode.ToUpperInvariant() + ": " + (_edit.Vote.Modes.Count == 0 || _edit.Vote.Modes.Contains(mode) ? "ON" : "OFF")));
            }
        }

        /// <summary>
        /// Vote rules from config. Enum strings that do not parse fall back to the given default,
        /// mode names come from a comma list with blanks dropped, and Clamp runs last to keep
        /// numbers in range.
        /// </summary>
        static VoteRules VoteDefaults()
        {
            VoteRules r = new VoteRules();
            r.What = ParseEnum(Cfg.DefaultVoteWhat.Value, VoteWhat.MapAndMode);
            r.InLobby = Cfg.DefaultVoteInLobby.Value; r.AtEnd = Cfg.DefaultVoteAtMatchEnd.Value; r.AutoStart = Cfg.DefaultVoteAutoStart.Value;
            r.Seconds = Cfg.DefaultVoteSeconds.Value;
            r.MapChoices = Cfg.DefaultVoteMapChoices.Value; r.ModeChoices = Cfg.DefaultVoteModeChoices.Value;
            r.Pool = ParseEnum(Cfg.DefaultVotePool.Value, VotePool.AllMaps);
            r.Pick = ParseEnum(Cfg.DefaultVotePick.Value, VotePick.LeastPlayed);
            r.SkipRecent = Cfg.DefaultVoteSkipRecent.Value; r.RandomOption = Cfg.DefaultVoteRandomOption.Value; r.PlayAgain = Cfg.DefaultVotePlayAgain.Value;
            r.Tie = ParseEnum(Cfg.DefaultVoteTieBreak.Value, VoteTie.Runoff); r.EndEarly = Cfg.DefaultVoteEndEarly.Value;
            r.ChangeVote = Cfg.DefaultVoteChangeVote.Value; r.LiveResults = Cfg.DefaultVoteLiveResults.Value;
            r.Nominations = Cfg.DefaultVoteNominations.Value;
            r.Rtv = Cfg.DefaultVoteRtv.Value; r.RtvPercent = Cfg.DefaultVoteRtvPercent.Value; r.RtvDelay = Cfg.DefaultVoteRtvDelay.Value; r.RtvNow = Cfg.DefaultVoteRtvChangeNow.Value;
            r.OnlyShared = Cfg.DefaultVoteOnlyShared.Value; r.Scripted = Cfg.DefaultVoteScriptedMaps.Value;
            r.Modes = (Cfg.DefaultVoteModes.Value ?? string.Empty).Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            r.Clamp(); return r;
        }

        /// <summary>
        /// Case-insensitive parse that also rejects numbers outside the enum: TryParse accepts
        /// "99", IsDefined refuses it, so the default is returned.
        /// </summary>
        static T ParseEnum<T>(string s, T def) where T : struct
        { T v; return Enum.TryParse(s, true, out v) && Enum.IsDefined(typeof(T), v) ? v : def; }

        /// <summary>
        /// Mirror of VoteDefaults: enums are stored by name and modes as a comma list, so the next
        /// VoteDefaults reads them back.
        /// </summary>
        static void SaveVoteDefaults(VoteRules r)
        {
            Cfg.DefaultVoteWhat.Value = r.What.ToString(); Cfg.DefaultVoteInLobby.Value = r.InLobby; Cfg.DefaultVoteAtMatchEnd.Value = r.AtEnd;
            Cfg.DefaultVoteAutoStart.Value = r.AutoStart;
            Cfg.DefaultVoteSeconds.Value = r.Seconds;
            Cfg.DefaultVoteMapChoices.Value = r.MapChoices; Cfg.DefaultVoteModeChoices.Value = r.ModeChoices;
            Cfg.DefaultVotePool.Value = r.Pool.ToString(); Cfg.DefaultVotePick.Value = r.Pick.ToString();
            Cfg.DefaultVoteSkipRecent.Value = r.SkipRecent; Cfg.DefaultVoteRandomOption.Value = r.RandomOption; Cfg.DefaultVotePlayAgain.Value = r.PlayAgain;
            Cfg.DefaultVoteTieBreak.Value = r.Tie.ToString(); Cfg.DefaultVoteEndEarly.Value = r.EndEarly;
            Cfg.DefaultVoteChangeVote.Value = r.ChangeVote; Cfg.DefaultVoteLiveResults.Value = r.LiveResults;
            Cfg.DefaultVoteNominations.Value = r.Nominations;
            Cfg.DefaultVoteRtv.Value = r.Rtv; Cfg.DefaultVoteRtvPercent.Value = r.RtvPercent; Cfg.DefaultVoteRtvDelay.Value = r.RtvDelay; Cfg.DefaultVoteRtvChangeNow.Value = r.RtvNow;
            Cfg.DefaultVoteOnlyShared.Value = r.OnlyShared; Cfg.DefaultVoteScriptedMaps.Value = r.Scripted;
            Cfg.DefaultVoteModes.Value = string.Join(",", r.Modes.ToArray());
        }

        // ---- MODE OPTIONS: everything this game mode registers, read off its configuration ----
        static GameModeInfo OptMode => _modes != null && _modes.Count > 0 ? _modes[Mathf.Clamp(_optModeIdx, 0, _modes.Count - 1)] : null;

        /// <summary>
        /// The OPTIONS FOR cycler picks which mode's options are edited, independent of the mode
        /// the match starts with. RESET removes every stored option for that mode and rebuilds the
        /// rows.
        /// </summary>
        static void BuildModeOptions()
        {
            Transform p = _hMode;
            _vOptMode = UiKit.Cycler(p, "OPTIONS FOR", d =>
            {
                if (_modes.Count == 0) return;
                // Wraps through the modes; clearing _optBuiltFor makes RebuildModeOptions build
                // for the new mode.
                _optModeIdx = ((_optModeIdx + System.Math.Sign(d)) % _modes.Count + _modes.Count) % _modes.Count;
                _optBuiltFor = null;
                RebuildModeOptions();
            }, 0f, 0.900f, 0.62f, 1f, 20);
            UiKit.Btn(p, "RESET TO DEFAULTS", () =>
            {
                GameModeInfo m = OptMode;
                if (m != null && _edit != null) { _edit.ModeOptions.Remove(m.name); _optBuiltFor = null; RebuildModeOptions(); }
            }, 0.66f, 0.900f, 1f, 1f, 18);

            _optList = ScrollList.Create(p, 0, 0, 1, 0.88f);
        }

        /// <summary>
        /// Stored option for a mode and field id, or null when nothing is stored and the field's
        /// default applies.
        /// </summary>
        static ModeOpt FindOpt(string mode, string id)
        {
            List<ModeOpt> l;
            return _edit != null && _edit.ModeOptions.TryGetValue(mode, out l) ? l.Find(o => o.Id == id) : null;
        }

        /// <summary>
        /// Finds or creates the stored option, creating the mode's list on first use. Type is set
        /// on every call; AddOptionRow uses 1 integer, 2 float, 3 range, 4 string, 5 bool, 6
        /// dropdown.
        /// </summary>
        static ModeOpt SetOpt(string mode, string id, byte type)
        {
            List<ModeOpt> l;
            if (!_edit.ModeOptions.TryGetValue(mode, out l)) { l = new List<ModeOpt>(); _edit.ModeOptions[mode] = l; }
            ModeOpt o = l.Find(x => x.Id == id);
            if (o == null) { o = new ModeOpt { Id = id, Type = type }; l.Add(o); }
            o.Type = type;
            return o;
        }

        /// <summary>
        /// Adds &lt; and &gt; buttons around a value box; holding Shift makes a click step 10
        /// instead of 1. Returns the value label for the caller to fill.
        /// </summary>
        static Text Mini(RectTransform row, Action<int> step)
        {
            Func<int> mul = () => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 10 : 1;
            UiKit.Btn(row, "<", () => step(-mul()), 0.52f, 0.10f, 0.59f, 0.90f, 17);
            RectTransform box = UiKit.Rect(row, "Value", 0.60f, 0.10f, 0.90f, 0.90f);
            UiKit.Bg(box, new Color(0, 0, 0, 0.55f), false);
            Text t = UiKit.Label(box, "", 17, TextAnchor.MiddleCenter, UiKit.Gold, FontStyle.Bold, 0, 0, 1, 1);
            UiKit.Btn(row, ">", () => step(mul()), 0.91f, 0.10f, 0.98f, 0.90f, 17);
            return t;
        }

        /// <summary>
        /// Rebuilds the option list for OptMode unless it was last built for the same mode; callers
        /// clear _optBuiltFor to force it. Fields are sorted by orderPriority, section fields
        /// become headings, fields GENERAL already edits are skipped, and ValsaVan's own rows
        /// follow at the end.
        /// </summary>
        static void RebuildModeOptions()
        {
            if (_optList == null || _edit == null) return;
            GameModeInfo mode = OptMode;
            if (mode == null) return;
            if (_optBuiltFor == mode.name) return;
            _optBuiltFor = mode.name;
            _vOptMode.text = mode.name.ToUpperInvariant();
            _optList.Clear();

            List<SortableConfigurationField> fields = new List<SortableConfigurationField>();
            // A mode whose configuration throws still gets ValsaVan's own rows below.
            try { if (mode.configuration != null) fields.AddRange(mode.configuration.GetAllFields()); }
            catch (Exception e) { ValsaVanPlugin.Log.LogWarning("Mode options for " + mode.name + ": " + e.Message); }

            // Counts editable rows only; headings and skipped fields do not prevent the no-options
            // note.
            int shown = 0;
            foreach (SortableConfigurationField f in fields.Where(x => x != null).OrderBy(x => x.orderPriority))
            {
                GameModeConfigurationField.FieldType type = f.GetFieldType();
                string label = string.IsNullOrEmpty(f.displayName) ? f.id : f.displayName;
                if (type == GameModeConfigurationField.FieldType.ButtonSection)
                { UiKit.Label(_optList.AddRow(30), label, 18, TextAnchor.MiddleLeft, UiKit.Gold, FontStyle.Bold, 0.01f, 0, 1, 1); continue; }
                if (string.IsNullOrEmpty(f.id) || CoreModeIds.Contains(f.id)) continue;   // GENERAL's own numbers, not a second editor
                if (AddOptionRow(mode.name, f, type, label)) shown++;
            }
            if (shown == 0)
                UiKit.Label(_optList.AddRow(40), "This game mode has no options of its own (bots, respawn and length are on GENERAL) - ValsaVan's options for it follow.",
                    17, TextAnchor.MiddleLeft, UiKit.Dim, FontStyle.Normal, 0.01f, 0, 1, 1);
            AddValsaVanRows(mode.name);
        }

        /// <summary>
        /// ValsaVan's per-mode options. A heading is added when the group differs from the previous
        /// option's, so options of one group must be adjacent to share it. Each click reads the
        /// current value, steps it, stores it and shows it.
        /// </summary>
        static void AddValsaVanRows(string modeName)
        {
            string lastGroup = null;
            foreach (RmOpt o in ModeOptionsCore.All)
            {
                if (o.Group != lastGroup)
                {
                    lastGroup = o.Group;
                    UiKit.Label(_optList.AddRow(30), lastGroup + "  <color=#AAAAAA><size=14>(ValsaVan, this game mode)</size></color>",
                        18, TextAnchor.MiddleLeft, UiKit.Gold, FontStyle.Bold, 0.01f, 0, 1, 1);
                }
                RmOpt opt = o;
                RectTransform row = _optList.AddRow(40);
                UiKit.Bg(row, UiKit.RowC, false);
                UiKit.Label(row, o.Label, 17, TextAnchor.MiddleLeft, Color.white, FontStyle.Bold, 0.01f, 0, 0.50f, 1);
                // Declared first so the lambda can write to the label that Mini returns.
                Text val = null;
                val = Mini(row, d =>
                {
                    float r = ModeOptionsCore.Step(opt, ModeOptionsCore.Get(_edit.OptionsFor(modeName), opt), d);
                    ModeOptionsCore.Put(SetOpt(modeName, opt.Id, opt.Type), opt, r);
                    val.text = ModeOptionsCore.Show(opt, r);
                });
                val.text = ModeOptionsCore.Show(opt, ModeOptionsCore.Get(_edit.OptionsFor(modeName), opt));
            }
        }

        /// <summary>
        /// Adds an editor row for one mode field and returns whether it was added. Displays use the
        /// stored override when present, else the field's default; an edit stores an override with
        /// the type code for the field kind.
        /// </summary>
        static bool AddOptionRow(string modeName, SortableConfigurationField f, GameModeConfigurationField.FieldType type, string label)
        {
            string id = f.id;
            ModeOpt ov = FindOpt(modeName, id);
            RectTransform row = _optList.AddRow(40);
            UiKit.Bg(row, UiKit.RowC, false);
            UiKit.Label(row, label, 17, TextAnchor.MiddleLeft, Color.white, FontStyle.Bold, 0.01f, 0, 0.50f, 1);

            switch (type)
            {
                case GameModeConfigurationField.FieldType.Integer:
                {
                    IntegerConfigurationField cf = f as IntegerConfigurationField;
                    int def = cf != null ? cf.value : 0;
                    // The placeholder shows the default; the text shows the override or default.
                    // Text that does not parse on end-edit is ignored and the stored value stays.
                    InputField inp = UiKit.Input(row, def.ToString(), (ov != null ? ov.I : def).ToString(), 10, 0.52f, 0.10f, 0.98f, 0.90f, false, 17);
                    inp.contentType = InputField.ContentType.IntegerNumber;
                    inp.onEndEdit.AddListener(t => { int v; if (int.TryParse(t, out v)) SetOpt(modeName, id, 1).I = v; });
                    return true;
                }
                case GameModeConfigurationField.FieldType.Float:
                {
                    FloatConfigurationField cf = f as FloatConfigurationField;
                    float def = cf != null ? cf.value : 0f;
                    // Invariant culture on both sides, so "0.5" is read the same under any system
                    // locale.
                    InputField inp = UiKit.Input(row, def.ToString(CultureInfo.InvariantCulture), (ov != null ? ov.F : def).ToString(CultureInfo.InvariantCulture), 16, 0.52f, 0.10f, 0.98f, 0.90f, false, 17);
                    inp.contentType = InputField.ContentType.DecimalNumber;
                    inp.onEndEdit.AddListener(t => { float v; if (float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) SetOpt(modeName, id, 2).F = v; });
                    return true;
                }
                case GameModeConfigurationField.FieldType.String:
                {
                    StringConfigurationField cf = f as StringConfigurationField;
                    string def = cf != null ? cf.value ?? string.Empty : string.Empty;
                    InputField inp = UiKit.Input(row, def, ov != null ? ov.S : def, 64, 0.52f, 0.10f, 0.98f, 0.90f, false, 17);
                    // Null text is stored as empty.
                    inp.onEndEdit.AddListener(t => SetOpt(modeName, id, 4).S = t ?? string.Empty);
                    return true;
                }
                case GameModeConfigurationField.FieldType.Bool:
                {
                    BoolConfigurationField cf = f as BoolConfigurationField;
                    bool def = cf != null && cf.value;
                    Text val = null;
                    val = Mini(row, d =>
                    {
                        ModeOpt o = FindOpt(modeName, id);
                        // Each click flips the current value, whichever arrow.
                        bool n = !(o != null ? o.B : def);
                        SetOpt(modeName, id, 5).B = n;
                        val.text = n ? "ON" : "OFF";
                    });
                    val.text = (ov != null ? ov.B : def) ? "ON" : "OFF";
                    return true;
                }
                case GameModeConfigurationField.FieldType.Range:
                {
                    RangeConfigurationField cf = f as RangeConfigurationField;
                    RangeConfigurationField.FieldData d0 = cf != null ? cf.value : null;
                    if (d0 == null) return false;
                    // Min and max are ordered first, in case the field lists them reversed.
                    // Whole-number ranges step by 1, others by a twentieth of the span but at
                    // least 0.01: a 0..2 range steps by 0.1.
                    float min0 = Mathf.Min(d0.min, d0.max), max0 = Mathf.Max(d0.min, d0.max);
                    bool whole = d0.wholeNumbers;
                    float step = whole ? 1f : Mathf.Max((max0 - min0) / 20f, 0.01f);
                    Func<float, string> fmt = x => whole ? Mathf.RoundToInt(x).ToString()
                                                        : x.ToString("0.##", CultureInfo.InvariantCulture);
                    Text val = null;
                    val = Mini(row, d =>
                    {
                        ModeOpt o = FindOpt(modeName, id);
                        // Steps from the stored value or the field default, clamps, then rounds
                        // for whole-number ranges; d is ±1 or ±10 from Mini.
                        float v = Mathf.Clamp((o != null ? o.F : d0.value) + step * d, min0, max0);
                        if (whole) v = Mathf.Round(v);
                        SetOpt(modeName, id, 3).F = v;
                        val.text = fmt(v);
                    });
                    val.text = fmt(ov != null ? ov.F : d0.value);
                    return true;
                }
                case GameModeConfigurationField.FieldType.Dropdown:
                {
                    DropdownConfigurationField cf = f as DropdownConfigurationField;
                    DropdownConfigurationField.FieldData d0 = cf != null ? cf.value : null;
                    string[] opts = d0 != null && d0.labels != null ? d0.labels : new string[0];
                    if (opts.Length == 0) return false;
                    Text val = null;
                    val = Mini(row, d =>
                    {
                        ModeOpt o = FindOpt(modeName, id);
                        // The dropdown index wraps: with 3 labels, index 2 forward gives 0.
                        int n = (((o != null ? o.I : d0.index) + System.Math.Sign(d)) % opts.Length + opts.Length) % opts.Length;
                        SetOpt(modeName, id, 6).I = n;
                        val.text = opts[n];
                    });
                    // The shown index is clamped in case a stored index no longer fits the labels.
                    val.text = opts[Mathf.Clamp(ov != null ? ov.I : d0.index, 0, opts.Length - 1)];
                    return true;
                }
            }
            return false;
        }

        // Ids GENERAL already sets (bots per team, respawn, match length).
        static readonly HashSet<string> CoreModeIds = new HashSet<string> { "countTeam0", "countTeam1", "respawnTime", "gameLength" };

        // ---- MAP CYCLE: every installed map, a saved roster, and what the match actually uses ----
        static readonly string[] VisNames = { "PUBLIC", "FRIENDS ONLY", "INVITE ONLY", "LAN (NO STEAM LOBBY)" };
        /// <summary>
        /// Display names indexed by clamped MatchSettings values (Vis, GameLength, BotSkill);
        /// SkillCfg holds the config strings in the same order as SkillNames.
        /// </summary>
        static readonly string[] LenNames = { "SHORT", "NORMAL", "LONG", "LONGEST" };
        static readonly string[] SkillNames = { "VANILLA MIX", "BEGINNER", "NORMAL", "VETERAN" };
        static readonly string[] SkillCfg = { "Vanilla", "Beginner", "Normal", "Veteran" };
        static readonly string[] FilterNames = { "ALL", "OFFICIAL", "WORKSHOP", "LOCAL MODS" };

        /// <summary>
        /// Index into _modes for MODE OPTIONS; LoadHostDefaults points it at the match's mode.
        /// </summary>
        static int _optModeIdx;
        static Text _vOptMode;
        static ScrollList _optList;
        /// <summary>
        /// Mode the option list was last built for; null forces a rebuild.
        /// </summary>
        static string _optBuiltFor;

        static ScrollList _availList, _cycleList;
        static InputField _mapSearch, _cycleName;
        /// <summary>
        /// Map filter 0..3 in FilterNames order, read by FilterMatch.
        /// </summary>
        static int _mapFilter;
        static Button[] _filterBtns;
        static List<string> _savedNames = new List<string>();
        static int _savedIdx;
        static Text _vSaved, _cycleTitle, _cycleStatus;

        /// <summary>
        /// Left half: filter buttons, search and installed maps. Right half: the cycle being
        /// edited, then name, save, clear and saved-cycle controls. The four filter buttons share
        /// 0.49 of the width, 0.1225 each.
        /// </summary>
        static void BuildCycle()
        {
            Transform p = _hCycle;
            UiKit.Label(p, "INSTALLED MAPS", 20, TextAnchor.MiddleLeft, UiKit.Gold, FontStyle.Bold, 0f, 0.93f, 0.49f, 1f);
            _filterBtns = new Button[FilterNames.Length];
            for (int i = 0; i < FilterNames.Length; i++)
            {
                int k = i;
                float w = 0.49f / FilterNames.Length;
                _filterBtns[i] = UiKit.Btn(p, FilterNames[i], () => { _mapFilter = k; RebuildAvailable(); }, i * w, 0.86f, (i + 1) * w - 0.004f, 0.92f, 15);
            }
            _mapSearch = UiKit.Input(p, "Search maps / mods...", "", 48, 0f, 0.79f, 0.49f, 0.85f, false, 17);
            _mapSearch.onValueChanged.AddListener(_ => RebuildAvailable());
            _availList = ScrollList.Create(p, 0f, 0f, 0.49f, 0.78f);

            _cycleTitle = UiKit.Label(p, "MAP CYCLE", 20, TextAnchor.MiddleLeft, UiKit.Gold, FontStyle.Bold, 0.51f, 0.93f, 1f, 1f);
            _cycleList = ScrollList.Create(p, 0.51f, 0.20f, 1f, 0.92f);
            _cycleName = UiKit.Input(p, "Cycle name", "", 48, 0.51f, 0.12f, 0.74f, 0.19f, false, 17);
            UiKit.Btn(p, "SAVE", SaveCycle, 0.745f, 0.12f, 0.87f, 0.19f, 17);
            // CLEAR also resets the cycle index to 0.
            UiKit.Btn(p, "CLEAR", () => { _edit.Cycle.Clear(); _edit.CycleIndex = 0; RebuildCycle(); RefreshHost(); }, 0.875f, 0.12f, 1f, 0.19f, 17);
            _vSaved = UiKit.Cycler(p, "SAVED", d =>
            {
                if (_savedNames.Count == 0) return;
                // Wraps through the saved cycle names; RefreshSaved shows the chosen one.
                _savedIdx = ((_savedIdx + System.Math.Sign(d)) % _savedNames.Count + _savedNames.Count) % _savedNames.Count;
                RefreshSaved();
            }, 0.51f, 0.05f, 0.87f, 0.115f, 17);
            UiKit.Btn(p, "LOAD", LoadCycle, 0.875f, 0.05f, 1f, 0.115f, 17);
            _cycleStatus = UiKit.Label(p, "", 14, TextAnchor.MiddleLeft, UiKit.Dim, FontStyle.Normal, 0.51f, 0f, 1f, 0.05f);
        }

        /// <summary>
        /// Source tag for a map row: official, Workshop with its mod title, or local mod, plus a
        /// warning when its mod is disabled.
        /// </summary>
        static string MapTag(MapEntryData m)
        {
            ulong workshop = NetSession.WorkshopOf(m);
            bool disabled = m.sourceMod != null && !m.sourceMod.enabled;
            string tag = m.IsOfficial() ? "<color=#9AA0A6>[OFFICIAL]</color>"
                       : workshop != 0 ? "<color=#7FB2FF>[WORKSHOP] " + NetSession.ModTitleOf(m) + "</color>"
                       : "<color=#C9A7FF>[LOCAL MOD] " + NetSession.ModTitleOf(m) + "</color>";
            return disabled ? tag + " <color=#FF6152>(mod disabled)</color>" : tag;
        }

        /// <summary>
        /// Filter 1 keeps official maps, 2 non-official maps with a Workshop id, 3 non-official
        /// maps without one, anything else all maps.
        /// </summary>
        static bool FilterMatch(MapEntryData m)
        {
            bool official = m.IsOfficial();
            ulong workshop = NetSession.WorkshopOf(m);
            switch (_mapFilter)
            {
                case 1: return official;
                case 2: return !official && workshop != 0;
                case 3: return !official && workshop == 0;
                default: return true;
            }
        }

        /// <summary>
        /// Rebuilds the installed-map list under the current filter and search. The Workshop count
        /// covers every installed map regardless of filter and search, and the status line reports
        /// it.
        /// </summary>
        static void RebuildAvailable()
        {
            if (_availList == null || _maps == null) return;
            for (int i = 0; i < _filterBtns.Length; i++)
            {
                Image im = _filterBtns[i].targetGraphic as Image;
                if (im != null) im.color = i == _mapFilter ? UiKit.SelC : UiKit.BtnC;
            }
            _availList.Clear();
            string q = _mapSearch != null ? _mapSearch.text.Trim().ToLowerInvariant() : "";
            int shown = 0, workshop = 0;
            foreach (MapEntryData m in _maps)
            {
                if (NetSession.WorkshopOf(m) != 0) workshop++;
                if (!FilterMatch(m)) continue;
                string name = m.GetName();
                if (q.Length > 0 && !(name + " " + NetSession.ModTitleOf(m)).ToLowerInvariant().Contains(q)) continue;
                if (shown >= 400) continue;   // list at most 400 rows, but keep counting Workshop maps
                shown++;
                MapEntryData captured = m;
                RectTransform row = _availList.AddRow(32);
                UiKit.Bg(row, UiKit.RowC, false);
                UiKit.Label(row, "<b>" + name + "</b>  " + MapTag(m), 15, TextAnchor.MiddleLeft, Color.white, FontStyle.Normal, 0.02f, 0, 0.80f, 1);
                UiKit.Btn(row, "ADD", () => AddToCycle(captured), 0.82f, 0.08f, 0.99f, 0.92f, 15);
            }
            _cycleStatus.text = _maps.Count + " maps installed (" + workshop + " from the Steam Workshop). Showing " + shown + ".";
        }

        static void AddToCycle(MapEntryData m)
        {
            if (_edit == null) return;
            // New entries take the current GENERAL mode, or the first mode when none is set, and
            // start at DAY.
            string mode = !string.IsNullOrEmpty(_edit.ModeName) ? _edit.ModeName : _modes.Count > 0 ? _modes[0].name : "";
            _edit.Cycle.Add(new CycleEntry { Map = m.GetName(), Mode = mode, Night = false, Workshop = NetSession.WorkshopOf(m), ModTitle = NetSession.ModTitleOf(m) });
            if (_edit.Cycle.Count == 1) _edit.UseCycle = true;   // the first entry turns the cycle on
            RebuildCycle();
            RefreshHost();
        }

        /// <summary>
        /// Rebuilds the cycle rows. Each button edits _edit.Cycle at its captured index and then
        /// rebuilds the whole list, so indices match again after a move or removal. The row at
        /// CycleIndex is highlighted, and maps not installed show in red.
        /// </summary>
        static void RebuildCycle()
        {
            if (_cycleList == null || _edit == null) return;
            _cycleList.Clear();
            _cycleTitle.text = "MAP CYCLE (" + _edit.Cycle.Count + ")" +
                               (_edit.UseCycle ? "  <color=#73FF73>ON</color>" : "  <color=#FFB84D>OFF - enable in RULES</color>");
            for (int i = 0; i < _edit.Cycle.Count; i++)
            {
                int idx = i;
                CycleEntry e = _edit.Cycle[i];
                bool have = NetSession.FindMap(e.Map) != null;
                RectTransform row = _cycleList.AddRow(32);
                UiKit.Bg(row, i == _edit.CycleIndex ? UiKit.SelC : UiKit.RowC, false);
                UiKit.Label(row, (i + 1) + ". " + (have ? e.Map : "<color=#FF6152>" + e.Map + " (missing)</color>") + (e.Workshop != 0 ? " <color=#7FB2FF>[WS]</color>" : ""),
                    15, TextAnchor.MiddleLeft, Color.white, FontStyle.Bold, 0.01f, 0, 0.45f, 1);
                // The mode button steps forward only, wrapping through the modes.
                UiKit.Btn(row, e.Mode.ToUpperInvariant(), () =>
                {
                    string mode = _edit.Cycle[idx].Mode;
                    StepMode(ref mode, 1);
                    _edit.Cycle[idx].Mode = mode;
                    RebuildCycle();
                }, 0.46f, 0.08f, 0.66f, 0.92f, 13);
                UiKit.Btn(row, e.Night ? "NIGHT" : "DAY", () => { _edit.Cycle[idx].Night = !_edit.Cycle[idx].Night; RebuildCycle(); }, 0.67f, 0.08f, 0.77f, 0.92f, 13);
                // UP and DN swap neighbours and do nothing at the top or bottom.
                UiKit.Btn(row, "UP", () =>
                {
                    if (idx <= 0) return;
                    CycleEntry prev = _edit.Cycle[idx - 1];
                    _edit.Cycle[idx - 1] = _edit.Cycle[idx];
                    _edit.Cycle[idx] = prev;
                    RebuildCycle();
                }, 0.78f, 0.08f, 0.85f, 0.92f, 13);
                UiKit.Btn(row, "DN", () =>
                {
                    if (idx >= _edit.Cycle.Count - 1) return;
                    CycleEntry next = _edit.Cycle[idx + 1];
                    _edit.Cycle[idx + 1] = _edit.Cycle[idx];
                    _edit.Cycle[idx] = next;
                    RebuildCycle();
                }, 0.86f, 0.08f, 0.93f, 0.92f, 13);
                UiKit.Btn(row, "X", () =>
                {
                    _edit.Cycle.RemoveAt(idx);
                    // After removal the index is clamped: three entries with CycleIndex 2, remove
                    // one, and the index becomes 1; an empty cycle gives 0.
                    _edit.CycleIndex = Mathf.Clamp(_edit.CycleIndex, 0, Mathf.Max(0, _edit.Cycle.Count - 1));
                    RebuildCycle();
                    RefreshHost();
                }, 0.94f, 0.08f, 0.995f, 0.92f, 13);
            }
            if (_edit.Cycle.Count == 0)
                UiKit.Label(_cycleList.AddRow(40), "Empty. ADD maps from the left (Workshop maps included).", 16, TextAnchor.MiddleLeft, UiKit.Dim, FontStyle.Normal, 0.02f, 0, 1, 1);
        }

        /// <summary>
        /// Reloads the saved cycle names and resets the selection to 0 when it falls outside the
        /// list.
        /// </summary>
        static void RefreshSaved()
        {
            _savedNames = MapCycleStore.Names();
            if (_savedIdx >= _savedNames.Count) _savedIdx = 0;
            if (_vSaved != null) _vSaved.text = _savedNames.Count == 0 ? "(none saved)" : _savedNames[_savedIdx];
        }

        /// <summary>
        /// Saves under a name made safe by MapCycleStore. On success the name becomes the last-used
        /// cycle, the saved list is reloaded to find the new entry's index, and reloaded again so
        /// the SAVED label shows it.
        /// </summary>
        static void SaveCycle()
        {
            if (_edit == null) return;
            string name = MapCycleStore.SafeName(_cycleName.text);
            if (MapCycleStore.Save(name, _edit.Cycle))
            {
                Cfg.LastMapCycle.Value = name;
                _cycleName.text = name;
                RefreshSaved();
                _savedIdx = Mathf.Max(0, _savedNames.IndexOf(name));
                RefreshSaved();
                _cycleStatus.text = "Saved '" + name + "' (" + _edit.Cycle.Count + " maps) to BepInEx/config/ValsaVan_MapCycles.";
                return;
            }
            _cycleStatus.text = "Could not save the cycle - see BepInEx/LogOutput.log.";
        }

        /// <summary>
        /// Replaces the edited cycle with the saved one, restarts at entry 0 and remembers it as
        /// the last used.
        /// </summary>
        static void LoadCycle()
        {
            if (_edit == null || _savedNames.Count == 0) return;
            string name = _savedNames[_savedIdx];
            _edit.Cycle = MapCycleStore.Load(name);
            _edit.CycleIndex = 0;
            Cfg.LastMapCycle.Value = name;
            _cycleName.text = name;
            RebuildCycle();
            RefreshHost();
            _cycleStatus.text = "Loaded '" + name + "' (" + _edit.Cycle.Count + " maps).";
        }

        // ---- host settings: load, show, save, apply ----
        static void LoadHostDefaults()
        {
            NetSession s = NetSession.I;
            if (s.IsHost && s.Online) _edit = s.Settings.Clone();
            else if (_edit == null)
            {
                // {name} in the default lobby name is replaced by the local player's name; bot
                // skill and the dead-player rule map config strings to indices, with unknown
                // strings giving 0.
                _edit = new MatchSettings
                {
                    LobbyName = Cfg.DefaultLobbyName.Value.Replace("{name}", s.LocalName),
                    MaxPlayers = NetScale.ClampMaxPlayers(Cfg.DefaultMaxPlayers.Value, 0),
                    Bots0 = Cfg.DefaultBotsPerTeam.Value, Bots1 = Cfg.DefaultBotsPerTeam.Value,
                    Respawn = Cfg.DefaultRespawnTime.Value, GameLength = 1,
                    AllowJip = Cfg.AllowJoinInProgress.Value, AutoBalance = Cfg.AutoBalanceTeams.Value,
                    TeamSwitch = Cfg.AllowTeamSwitchInLobby.Value, RequireReady = Cfg.RequireAllReady.Value,
                    BotSkill = Mathf.Max(0, Array.IndexOf(SkillCfg, Cfg.DefaultBotSkill.Value)),
                    AllWeapons = Cfg.DefaultAllWeapons.Value,
                    VoiceOn = Cfg.DefaultVoiceChat.Value, VoiceRange = Mathf.Clamp(Cfg.DefaultVoiceRange.Value, 10, 300),
                    VoiceRadio = Cfg.DefaultTeamRadio.Value,
                    VoiceDead = Mathf.Max(0, Array.IndexOf(DeadCfg, Cfg.DefaultDeadPlayers.Value)),
                    VoiceEnemies = Cfg.DefaultEnemiesHearVoice.Value, VoiceLobby = Cfg.DefaultLobbyVoice.Value,
                    AutoStartReady = Cfg.DefaultAutoStartWhenReady.Value,
                    MaxPing = Cfg.DefaultMaxPing.Value, UseCycle = Cfg.DefaultUseMapCycle.Value, AutoNext = Cfg.DefaultAutoNextMapSeconds.Value,
                    Vote = VoteDefaults()
                };
                if (_maps.Count > 0) _edit.MapName = _maps[0].GetName();
                GameModeInfo def = GameManager.GetDefaultGameMode();
                _edit.ModeName = def != null ? def.name : _modes.Count > 0 ? _modes[0].name : "";
                // The last used saved cycle, if any, is loaded into the new settings.
                if (!string.IsNullOrEmpty(Cfg.LastMapCycle.Value)) _edit.Cycle = MapCycleStore.Load(Cfg.LastMapCycle.Value);
            }
            _hostName.text = _edit.LobbyName;
            // The password field is hidden when already hosting online, since it is only sent when
            // a lobby is created.
            UiKit.SetActive(_hostPw, !s.IsHost || !s.Online);
            UiKit.SetText(_createBtn, s.IsHost && s.Online ? "APPLY SETTINGS" : "CREATE LOBBY");
            if (_modes.Count > 0) _optModeIdx = Mathf.Max(0, _modes.FindIndex(g => g.name == _edit.ModeName));
            if (string.IsNullOrEmpty(_cycleName.text))
                _cycleName.text = string.IsNullOrEmpty(Cfg.LastMapCycle.Value) ? "My Cycle" : Cfg.LastMapCycle.Value;
            _optBuiltFor = null;
            // Re-showing the current tab rebuilds its content and calls RefreshHost.
            ShowHostTab(_hostTab);
        }

        /// <summary>
        /// Writes every HOST GAME widget from _edit. Array lookups clamp their index, so an
        /// out-of-range value shows the nearest name.
        /// </summary>
        static void RefreshHost()
        {
            if (_edit == null || _maps == null) return;
            MapEntryData map = NetSession.FindMap(_edit.MapName);
            _vVis.text = VisNames[(int)_edit.Vis];
            _vMax.text = _edit.MaxPlayers.ToString();
            _vMap.text = map != null ? map.GetName() : _maps.Count == 0 ? "(no maps)" : _edit.MapName;
            _vMode.text = string.IsNullOrEmpty(_edit.ModeName) ? "(no modes)" : _edit.ModeName.ToUpperInvariant();
            _vB0.text = _edit.Bots0.ToString();
            _vB1.text = _edit.Bots1.ToString();
            _vResp.text = _edit.Respawn + " s";
            _vLen.text = LenNames[Mathf.Clamp(_edit.GameLength, 0, 3)];
            _vNight.text = _edit.Night ? "ON" : "OFF";
            _vJip.text = _edit.AllowJip ? "ON" : "OFF";
            _vBal.text = _edit.AutoBalance ? "ON" : "OFF";
            _vSwitch.text = _edit.TeamSwitch ? "ON" : "OFF";
            _vReady.text = _edit.RequireReady ? "ON" : "OFF";
            _vSkill.text = SkillNames[Mathf.Clamp(_edit.BotSkill, 0, 3)];
            _vAllW.text = _edit.AllWeapons ? "ON" : "OFF";
            _vPing.text = _edit.MaxPing <= 0 ? "OFF" : _edit.MaxPing + " ms";
            _vVoice.text = _edit.VoiceOn ? "ON" : "OFF";
            _vVRange.text = _edit.VoiceRange + " m";
            _vVRadio.text = _edit.VoiceRadio ? "ON" : "OFF";
            _vVDead.text = DeadNames[Mathf.Clamp(_edit.VoiceDead, 0, 2)];
            _vVEnemies.text = _edit.VoiceEnemies ? "ON" : "OFF (TEAM ONLY)";
            _vVLobby.text = _edit.VoiceLobby ? "ON" : "OFF";
            _vAutoStart.text = _edit.AutoStartReady ? "ON (5 s)" : "OFF";
            _vUseCycle.text = _edit.UseCycle ? "ON (" + _edit.Cycle.Count + " maps)" : "OFF";
            _vAutoNext.text = _edit.AutoNext <= 0 ? "HOST DECIDES" : _edit.AutoNext + " s";
            foreach (Action a in _voteRows) a();
            foreach (Action a in _voteModeRows) a();

            try { _mapPreview.sprite = map != null ? map.GetOrLoadImage() : null; } catch { _mapPreview.sprite = null; }
            _mapPreview.enabled = _mapPreview.sprite != null;
            _modeInfo.text = map == null ? "" : MapTag(map) + "\nSuggested bots: " + map.metaData.suggestedBots +
                                                "\nHold SHIFT on the arrows to change by 10.\nBots are simulated by the host.";
            // Summary of what starts first: the clamped cycle entry, shown 1-based, when the cycle
            // is on and not empty; else map and mode, with a warning when the cycle is on but
            // empty.
            _hostSummary.text = _edit.UseCycle && _edit.Cycle.Count > 0
                ? "Starts with MAP CYCLE entry " + (Mathf.Clamp(_edit.CycleIndex, 0, _edit.Cycle.Count - 1) + 1) + ": " + _edit.Cycle[Mathf.Clamp(_edit.CycleIndex, 0, _edit.Cycle.Count - 1)].Map
                : "Starts with " + _vMap.text + " / " + _vMode.text + (_edit.UseCycle ? "  (MAP CYCLE is ON but empty)" : "");
        }

        /// <summary>
        /// Stores the current edit as defaults for next time. One bot default serves both teams:
        /// the integer average, so 10 and 15 bots store 12. A save failure is only logged.
        /// </summary>
        static void SaveHostDefaults()
        {
            Cfg.DefaultMaxPlayers.Value = _edit.MaxPlayers;
            Cfg.DefaultBotsPerTeam.Value = Mathf.Clamp((_edit.Bots0 + _edit.Bots1) / 2, 0, 100);
            Cfg.DefaultRespawnTime.Value = _edit.Respawn;
            Cfg.AllowJoinInProgress.Value = _edit.AllowJip;
            Cfg.AutoBalanceTeams.Value = _edit.AutoBalance;
            Cfg.AllowTeamSwitchInLobby.Value = _edit.TeamSwitch;
            Cfg.RequireAllReady.Value = _edit.RequireReady;
            Cfg.DefaultBotSkill.Value = SkillCfg[Mathf.Clamp(_edit.BotSkill, 0, 3)];
            Cfg.DefaultAllWeapons.Value = _edit.AllWeapons;
            Cfg.DefaultMaxPing.Value = _edit.MaxPing;
            Cfg.DefaultVoiceChat.Value = _edit.VoiceOn;
            Cfg.DefaultVoiceRange.Value = _edit.VoiceRange;
            Cfg.DefaultTeamRadio.Value = _edit.VoiceRadio;
            Cfg.DefaultDeadPlayers.Value = DeadCfg[Mathf.Clamp(_edit.VoiceDead, 0, 2)];
            Cfg.DefaultEnemiesHearVoice.Value = _edit.VoiceEnemies;
            Cfg.DefaultLobbyVoice.Value = _edit.VoiceLobby;
            Cfg.DefaultAutoStartWhenReady.Value = _edit.AutoStartReady;
            Cfg.DefaultUseMapCycle.Value = _edit.UseCycle;
            Cfg.DefaultAutoNextMapSeconds.Value = _edit.AutoNext;
            SaveVoteDefaults(_edit.Vote);
            try { ValsaVanPlugin.Instance.Config.Save(); }
            catch (Exception e) { ValsaVanPlugin.V("config save: " + e.Message); }
        }

        /// <summary>
        /// Checks that maps and modes exist, fills an empty map or mode with the first entries,
        /// refuses an empty cycle, saves defaults, then either pushes a clone to the running
        /// session or starts a new host with a clone and the password.
        /// </summary>
        static void HostAction()
        {
            EnsureLists();
            if (_maps.Count == 0 || _modes.Count == 0) { ShowMessage("No maps or game modes are loaded yet."); return; }
            NetSession s = NetSession.I;
            // An empty name becomes "<your name>'s ValsaVan match". Either way it is sanitised to 48
            // characters.
            _edit.LobbyName = NetSession.Sanitize(string.IsNullOrEmpty(_hostName.text) ? s.LocalName + "'s ValsaVan match" : _hostName.text, 48);
            if (string.IsNullOrEmpty(_edit.MapName)) _edit.MapName = _maps[0].GetName();
            if (string.IsNullOrEmpty(_edit.ModeName)) _edit.ModeName = _modes[0].name;
            if (_edit.UseCycle && _edit.Cycle.Count == 0)
            { ShowMessage("MAP CYCLE is ON but the cycle is empty.\nAdd maps on the MAP CYCLE tab or turn it off in RULES."); return; }
            SaveHostDefaults();
            if (s.IsHost && s.Online)
            {
                s.HostUpdateSettings(_edit.Clone());
                ShowView(View.Lobby);
                return;
            }
            // A host or join already under way makes the button do nothing.
            if (s.Busy) return;
            ShowBusy("Creating Steam lobby...\nStarting the FishNet server on Steam sockets.");
            _goLobbyWhenOnline = true;
            s.Host(_edit.Clone(), _hostPw.text);
        }

        // ---------------- PREFERENCES ----------------
        static float PTop(int i) => 0.92f - i * 0.0645f;

        /// <summary>
        /// Four full-size pages (general, voice, player voices, killcam) in one view; only general
        /// is visible after building. The left column runs from 0 to 0.485, the right from 0.515 to
        /// 1.
        /// </summary>
        static void BuildPrefs()
        {
            Transform p = _prefsView;
            _prefRefreshers.Clear();
            RectTransform general = UiKit.Fill(p, "PrefsGeneral");
            RectTransform voice = UiKit.Fill(p, "PrefsVoice");
            RectTransform players = UiKit.Fill(p, "PrefsPlayers");
            RectTransform killcam = UiKit.Fill(p, "PrefsKillcam");
            Transform g = general;
            const float h = 0.058f;
            UiKit.Label(g, "PERSONAL PREFERENCES", 22, TextAnchor.MiddleLeft, UiKit.Gold, FontStyle.Bold, 0f, 0.93f, 0.6f, 1f);
            UiKit.Label(g, "Only affects you. Saved instantly to BepInEx/config/com.jalvarix.valsavan.cfg", 15, TextAnchor.MiddleRight, UiKit.Dim, FontStyle.Normal, 0.5f, 0.93f, 1f, 1f);

            float top = PTop(0);
            UiKit.Label(g, "PLAYER NAME", 19, TextAnchor.MiddleLeft, Color.white, FontStyle.Bold, 0f, top - h, 0.17f, top);
            _prefName = UiKit.Input(g, "Empty = your Steam name", Cfg.PlayerNameOverride.Value, 32, 0.175f, top - h + 0.004f, 0.485f, top - 0.004f, false, 20);
            // The name is sanitised to 32 characters before saving; empty means the Steam name, as
            // the placeholder says.
            _prefName.onEndEdit.AddListener(x => { Cfg.PlayerNameOverride.Value = NetSession.Sanitize(x, 32); Saved(); });
            PrefChoice(g, "PREFERRED TEAM", Cfg.PreferredTeam, new[] { "Auto", "Eagle", "Raven" }, 0f, PTop(1) - h, 0.485f, PTop(1));
            PrefBool(g, "CHAT", Cfg.EnableChat, 0f, PTop(2) - h, 0.485f, PTop(2));
            PrefKey(g, "CHAT KEY", Cfg.ChatKey, 0f, PTop(3) - h, 0.485f, PTop(3));
            PrefKey(g, "TEAM CHAT KEY", Cfg.TeamChatKey, 0f, PTop(4) - h, 0.485f, PTop(4));
            // SEND KEY uses its own validator instead of the conflict checks.
            PrefKey(g, "SEND KEY", Cfg.ChatSendKey, 0f, PTop(5) - h, 0.485f, PTop(5),
                k => ChatRules.IsValidSendKey(k) ? null : "a send key must not type text - use Tab, Enter, Insert, Page Up/Down or F1-F15");
            PrefBool(g, "ENTER ALSO SENDS", Cfg.ChatEnterSends, 0f, PTop(6) - h, 0.485f, PTop(6));
            Text pos = UiKit.Cycler(g, "CHAT POSITION", d =>
            {
                // Steps through chat position presets. A custom position matches none (index -1):
                // forward goes to the first preset, back to the last.
                int i = ChatRules.PresetIndex(Cfg.ChatPositionX.Value, Cfg.ChatPositionY.Value);
                int n = ChatRules.PresetNames.Length;
                i = i < 0 ? (d > 0 ? 0 : n - 1) : ((i + System.Math.Sign(d)) % n + n) % n;
                Cfg.ChatPositionX.Value = ChatRules.PresetX[i];
                Cfg.ChatPositionY.Value = ChatRules.PresetY[i];
                Saved();
                // Shows the chat for 3 s after each change.
                InGameUi.PreviewChat(3f);
            }, 0f, PTop(7) - h, 0.485f, PTop(7), 20);
            _prefRefreshers.Add(() => pos.text = ChatRules.PresetLabel(Cfg.ChatPositionX.Value, Cfg.ChatPositionY.Value));
            PrefInt(g, "CHAT X (LEFT-RIGHT)", Cfg.ChatPositionX, 0, 100, 1, x => x + " %", 0f, PTop(8) - h, 0.485f, PTop(8), true);
            PrefInt(g, "CHAT Y (BOTTOM-TOP)", Cfg.ChatPositionY, 0, 100, 1, x => x + " %", 0f, PTop(9) - h, 0.485f, PTop(9), true);
            PrefFloat(g, "CHAT BOX SIZE", Cfg.ChatSize, 2f, 10f, 0.5f, x => x.ToString("0.0"), 0f, PTop(10) - h, 0.485f, PTop(10), true);
            PrefInt(g, "CHAT TEXT SIZE", Cfg.ChatFontSize, 10, 40, 1, x => x + " px @1080p", 0f, PTop(11) - h, 0.485f, PTop(11), true);
            PrefInt(g, "CHAT POP-UP TIME", Cfg.ChatMessagePopupSeconds, 0, 60, 1, x => x == 0 ? "OFF (open with chat key)" : x + " s", 0f, PTop(12) - h, 0.485f, PTop(12));

            PrefBool(g, "CURSOR WHILE TYPING", Cfg.ChatShowCursor, 0.515f, PTop(0) - h, 1f, PTop(0));
            PrefKey(g, "PLAYER LIST KEY", Cfg.PlayerListKey, 0.515f, PTop(1) - h, 1f, PTop(1));
            PrefKey(g, "NET STATS KEY", Cfg.NetStatsKey, 0.515f, PTop(2) - h, 1f, PTop(2));
            PrefBool(g, "NET STATS AT START", Cfg.ShowNetStatsOnStart, 0.515f, PTop(3) - h, 1f, PTop(3));
            PrefBool(g, "NAME TAGS", Cfg.ShowNameTags, 0.515f, PTop(4) - h, 1f, PTop(4));
            PrefFloat(g, "NAME TAG RANGE", Cfg.NameTagMaxDistance, 10f, 2000f, 10f, x => x.ToString("0") + " m", 0.515f, PTop(5) - h, 1f, PTop(5));
            PrefFloat(g, "OVERLAY SCALE", Cfg.OverlayScale, 0.5f, 2f, 0.1f, x => x.ToString("0.0") + "x", 0.515f, PTop(6) - h, 1f, PTop(6), true);
            PrefInt(g, "SMOOTHING DELAY", Cfg.InterpolationDelayMs, 0, 500, 10, x => x + " ms", 0.515f, PTop(7) - h, 1f, PTop(7));
            PrefInt(g, "EXTRAPOLATION", Cfg.ExtrapolationLimitMs, 0, 1000, 50, x => x + " ms", 0.515f, PTop(8) - h, 1f, PTop(8));
            PrefInt(g, "MOVE SEND RATE", Cfg.ClientSendRate, 5, 60, 1, x => x + " /s", 0.515f, PTop(9) - h, 1f, PTop(9));
            PrefInt(g, "BROWSER REFRESH", Cfg.BrowserAutoRefreshSeconds, 0, 120, 5, x => x == 0 ? "OFF" : x + " s", 0.515f, PTop(10) - h, 1f, PTop(10));
            PrefBool(g, "BALLISTICS OFFLINE", Cfg.ApplyInSinglePlayer, 0.515f, PTop(11) - h, 1f, PTop(11));
            PrefBool(g, "VERBOSE LOG", Cfg.VerboseLogging, 0.515f, PTop(12) - h, 1f, PTop(12));

            _prefsStatus = UiKit.Label(p, "", 15, TextAnchor.MiddleLeft, UiKit.Dim, FontStyle.Normal, 0f, 0f, 0.45f, 0.06f);
            Button pageBtn = null;
            pageBtn = UiKit.Btn(p, "VOICE CHAT SETTINGS", () =>
            {
                // Works out the open page from which panel is active and activates the next,
                // wrapping from killcam back to general.
                int current = voice.gameObject.activeSelf ? 1 : players.gameObject.activeSelf ? 2 : killcam.gameObject.activeSelf ? 3 : 0;
                int next = (current + 1) % 4;
                general.gameObject.SetActive(next == 0);
                voice.gameObject.SetActive(next == 1);
                players.gameObject.SetActive(next == 2);
                killcam.gameObject.SetActive(next == 3);
                // the button names the page it opens next
                UiKit.SetText(pageBtn, next == 0 ? "VOICE CHAT SETTINGS" : next == 1 ? "PLAYER VOICES" : next == 2 ? "KILLCAM & SPAWNING" : "GENERAL SETTINGS");
                // Leaving the voice page turns the mic test off; the player list is forced to
                // rebuild when it next shows.
                if (next != 1) VoiceChat.MicTest = false;
                _pvSig = null;
            }, 0.47f, 0f, 0.70f, 0.065f, 18);
            BuildVoicePrefs(voice);
            BuildPlayerVoices(players);
            BuildKillcamPrefs(killcam);
            voice.gameObject.SetActive(false);
            players.gameObject.SetActive(false);
            killcam.gameObject.SetActive(false);
            UiKit.Btn(p, "RESET TO DEFAULTS", () => Confirm("Reset all personal preferences to their defaults?", ResetPrefs), 0.72f, 0f, 1f, 0.065f, 18);
        }

        static void BuildVoicePrefs(Transform v)
        {
            const float h = 0.058f;
            UiKit.Label(v, "VOICE CHAT", 22, TextAnchor.MiddleLeft, UiKit.Gold, FontStyle.Bold, 0f, 0.93f, 0.6f, 1f);
            UiKit.Label(v, "Only affects you. Microphone device and volume: Steam > Settings > Voice.", 15, TextAnchor.MiddleRight, UiKit.Dim, FontStyle.Normal, 0.35f, 0.93f, 1f, 1f);
            PrefBool(v, "VOICE CHAT", Cfg.VoiceChat, 0f, PTop(0) - h, 0.485f, PTop(0));
            PrefChoiceNamed(v, "TALK MODE", Cfg.VoiceMode, new[] { "PushToTalk", "ToggleToTalk", "OpenMic" }, new[] { "HOLD TO TALK", "TOGGLE TO TALK", "OPEN MIC" }, 0f, PTop(1) - h, 0.485f, PTop(1));
            PrefKey(v, "PUSH-TO-TALK KEY", Cfg.VoicePushToTalkKey, 0f, PTop(2) - h, 0.485f, PTop(2));
            PrefKey(v, "TEAM RADIO KEY", Cfg.VoiceRadioKey, 0f, PTop(3) - h, 0.485f, PTop(3));
            PrefInt(v, "KEY RELEASE DELAY", Cfg.VoiceReleaseDelayMs, 0, 1000, 50, x => x == 0 ? "OFF" : x + " ms", 0f, PTop(4) - h, 0.485f, PTop(4));
            PrefChoiceNamed(v, "TALK SOUNDS", Cfg.VoiceTalkSounds, new[] { "Off", "Click", "Beep" }, new[] { "OFF", "CLICK", "BEEP" }, 0f, PTop(5) - h, 0.485f, PTop(5));
            PrefFloat(v, "OPEN MIC LEVEL", Cfg.VoiceOpenMicDb, -70f, -10f, 1f, x => x.ToString("0") + " dB", 0f, PTop(6) - h, 0.485f, PTop(6));

            RectTransform micRow = UiKit.Rect(v, "YourMic", 0f, PTop(7) - h, 0.485f, PTop(7));
            UiKit.Label(micRow, "YOUR MIC", 20, TextAnchor.MiddleLeft, Color.white, FontStyle.Bold, 0f, 0f, 0.36f, 1f);
            Text meter = UiKit.Label(micRow, "", 16, TextAnchor.MiddleCenter, UiKit.Gold, FontStyle.Bold, 0.37f, 0.08f, 0.74f, 0.92f);
            UiKit.Btn(micRow, "AUTO-SET", VoiceChat.StartCalibration, 0.75f, 0.08f, 0.99f, 0.92f, 15);
            _prefRefreshers.Add(() =>
            {
                float db = VoiceChat.MicLevelDb;
                // Meter: bars = round((dB + 60) / 6) clamped to 0..10, so -30 dB gives 5 bars and
                // -60 dB or lower none. Bars are green at or above the open-mic level; readings at
                // or below -119 dB count as silent.
                int bars = Mathf.Clamp(Mathf.RoundToInt((db + 60f) / 6f), 0, 10);
                bool open = db >= Cfg.VoiceOpenMicDb.Value;
                meter.text = VoiceChat.CalibSecondsLeft > 0f ? "<color=#73FF73>talk normally... " + Mathf.CeilToInt(VoiceChat.CalibSecondsLeft) + " s</color>"
                           : !NetSession.SteamReady ? "Steam is not running"
                           : db <= -119f ? "silent - hold " + Cfg.VoicePushToTalkKey.Value + " or MIC TEST"
                           : "<color=" + (open ? "#73FF73" : "#AAAAAA") + ">" + new string('|', bars) + "</color><color=#555555>" + new string('|', 10 - bars) + "</color> " + db.ToString("0") + " dB";
                // A finished calibration's message is moved to the status line once, then cleared.
                if (VoiceChat.CalibStatus.Length > 0 && VoiceChat.CalibSecondsLeft <= 0f)
                {
                    _prefsStatus.text = VoiceChat.CalibStatus;
                    VoiceChat.CalibStatus = "";
                }
            });
            Text test = UiKit.Cycler(v, "MIC TEST", d => VoiceChat.MicTest = !VoiceChat.MicTest, 0f, PTop(8) - h, 0.485f, PTop(8), 20);
            _prefRefreshers.Add(() => test.text = VoiceChat.MicTest ? "ON - you hear yourself" : "OFF");
            PrefBool(v, "HEAR ENEMIES", Cfg.VoiceHearEnemies, 0f, PTop(9) - h, 0.485f, PTop(9));
            PrefBool(v, "HEAR DEAD PLAYERS", Cfg.VoiceHearDead, 0f, PTop(10) - h, 0.485f, PTop(10));
            PrefBool(v, "ONLY STEAM FRIENDS", Cfg.VoiceFriendsOnly, 0f, PTop(11) - h, 0.485f, PTop(11));
            PrefBool(v, "MUTE STEAM-BLOCKED", Cfg.VoiceMuteSteamBlocked, 0f, PTop(12) - h, 0.485f, PTop(12));

            // Volume as a percentage: 1.5 shows 150 %.
            Func<float, string> pct = x => (x * 100f).ToString("0") + " %";
            PrefFloat(v, "VOICE VOLUME", Cfg.VoiceVolume, 0f, 3f, 0.05f, pct, 0.515f, PTop(0) - h, 1f, PTop(0));
            PrefFloat(v, "NEARBY VOICES", Cfg.VoiceNearbyVolume, 0f, 2f, 0.05f, pct, 0.515f, PTop(1) - h, 1f, PTop(1));
            PrefFloat(v, "TEAM RADIO VOLUME", Cfg.VoiceRadioVolume, 0f, 2f, 0.05f, pct, 0.515f, PTop(2) - h, 1f, PTop(2));
            PrefFloat(v, "VEHICLE INTERCOM", Cfg.VoiceIntercomVolume, 0f, 2f, 0.05f, pct, 0.515f, PTop(3) - h, 1f, PTop(3));
            PrefFloat(v, "LOBBY VOICES", Cfg.VoiceLobbyVolume, 0f, 2f, 0.05f, pct, 0.515f, PTop(4) - h, 1f, PTop(4));
            PrefBool(v, "RADIO EFFECTS", Cfg.VoiceRadioEffects, 0.515f, PTop(5) - h, 1f, PTop(5));
            PrefBool(v, "WALLS MUFFLE VOICES", Cfg.VoiceOcclusion, 0.515f, PTop(6) - h, 1f, PTop(6));
            PrefBool(v, "3D DIRECTION", Cfg.VoiceDirection3D, 0.515f, PTop(7) - h, 1f, PTop(7));
            PrefInt(v, "MAX VOICES HEARD", Cfg.VoiceMaxHeard, 1, 32, 1, x => x.ToString(), 0.515f, PTop(8) - h, 1f, PTop(8));
            PrefInt(v, "VOICE BUFFER", Cfg.VoiceJitterMs, 20, 400, 10, x => x + " ms", 0.515f, PTop(9) - h, 1f, PTop(9));
            PrefBool(v, "TALKING LIST ON HUD", Cfg.VoiceSpeakingHud, 0.515f, PTop(10) - h, 1f, PTop(10));
            PrefBool(v, "MIC INDICATOR ON HUD", Cfg.VoiceMicHud, 0.515f, PTop(11) - h, 1f, PTop(11));
            PrefBool(v, "TALKING MARKS ON NAMES", Cfg.VoiceNameTagMarks, 0.515f, PTop(12) - h, 1f, PTop(12));
        }

        static void BuildKillcamPrefs(Transform v)
        {
            const float h = 0.058f;
            UiKit.Label(v, "KILLCAM & SPAWNING", 22, TextAnchor.MiddleLeft, UiKit.Gold, FontStyle.Bold, 0f, 0.93f, 0.6f, 1f);
            UiKit.Label(v, "Only affects you. The host's rules per game mode: HOST GAME > MODE OPTIONS.", 15, TextAnchor.MiddleRight, UiKit.Dim, FontStyle.Normal, 0.35f, 0.93f, 1f, 1f);
            PrefBool(v, "SHOW KILLCAMS", Cfg.KillcamShow, 0f, PTop(0) - h, 0.485f, PTop(0));
            PrefChoiceNamed(v, "MY KILLCAM CAMERA", Cfg.KillcamView, new[] { "KillersEyes", "Shoulder", "Cinematic" }, new[] { "KILLER'S EYES", "OVER THE SHOULDER", "CINEMATIC" }, 0f, PTop(1) - h, 0.485f, PTop(1));
            PrefKey(v, "SKIP KILLCAM KEY", Cfg.KillcamSkipKey, 0f, PTop(2) - h, 0.485f, PTop(2));
            PrefBool(v, "KILLCAM HUD", Cfg.KillcamHud, 0f, PTop(3) - h, 0.485f, PTop(3));
            PrefBool(v, "USE AUTO SPAWN", Cfg.AutoSpawnUse, 0f, PTop(4) - h, 0.485f, PTop(4));
            PrefBool(v, "MUTE BATTLE SOUND", Cfg.KillcamMuteWorld, 0f, PTop(5) - h, 0.485f, PTop(5));
            PrefInt(v, "RECORDING RATE", Cfg.KillcamRecordFps, 10, 30, 5, x => x + " fps", 0.515f, PTop(0) - h, 1f, PTop(0));
            PrefInt(v, "RECORD SOLDIERS WITHIN", Cfg.KillcamRecordRange, 100, 5000, 100, x => x + " m", 0.515f, PTop(1) - h, 1f, PTop(1));
            PrefInt(v, "KEEP ANIMATING WITHIN", Cfg.KillcamAnimateRange, 0, 2000, 50, x => x == 0 ? "OFF" : x + " m", 0.515f, PTop(2) - h, 1f, PTop(2));
            PrefInt(v, "SHOW SOLDIERS WITHIN", Cfg.KillcamGhostRange, 25, 2000, 25, x => x + " m", 0.515f, PTop(3) - h, 1f, PTop(3));
            UiKit.Label(v,
                "<b>Killcams</b> replay the last seconds before you died from your killer's view (camera above, when the host leaves it to you), then the fall. The host can add slow motion, a FINAL KILLCAM of the match's last kill, tracers and the killer's health.\n" +
                "<b>MY KILLCAM CAMERA</b> - KILLER'S EYES, OVER THE SHOULDER or CINEMATIC (both of you in view). Fire respawns you while dead, so it never skips.\n" +
                "<b>RECORDING RATE / RECORD SOLDIERS WITHIN</b> - smoother replays and longer reach cost a little CPU and memory.\n" +
                "<b>KEEP ANIMATING WITHIN</b> - Ravenfield stops animating AI soldiers nobody can see; within this distance they keep moving while recorded (0 = game default).\n" +
                "<b>USE AUTO SPAWN</b> - when the host turns AUTO SPAWN on, ValsaVan presses DEPLOY for you after the host's delay; switch off to always deploy yourself.\n" +
                "<b>SHOW SOLDIERS WITHIN</b> - soldiers and vehicles this close to the killer or the victim appear in the replay (farther ones are left out).\n" +
                "<b>MUTE BATTLE SOUND</b> - the live battle (gunfire, explosions) is silent during killcams; voice chat keeps playing.",
                15, TextAnchor.UpperLeft, UiKit.Dim, FontStyle.Normal, 0f, 0.08f, 1f, PTop(6) - 0.01f);
        }

        /// <summary>
        /// Cycler over stored values with separate display names. A stored value not in the list
        /// shows as itself in capitals, and the next step goes to the first value.
        /// </summary>
        static void PrefChoiceNamed(Transform v, string label, ConfigEntry<string> e, string[] values, string[] names, float x0, float y0, float x1, float y1)
        {
            Text t = UiKit.Cycler(v, label, d =>
            {
                int i = Array.IndexOf(values, e.Value);
                i = ((i < 0 ? 0 : i + System.Math.Sign(d)) % values.Length + values.Length) % values.Length;
                e.Value = values[i];
                Saved();
            }, x0, y0, x1, y1, 20);
            _prefRefreshers.Add(() =>
            {
                int i = Array.IndexOf(values, e.Value);
                t.text = i < 0 ? e.Value.ToUpperInvariant() : names[i];
            });
        }

        static void BuildPlayerVoices(Transform v)
        {
            UiKit.Label(v, "PLAYER VOICES", 22, TextAnchor.MiddleLeft, UiKit.Gold, FontStyle.Bold, 0f, 0.93f, 0.6f, 1f);
            UiKit.Label(v, "Only for you. Remembered by Steam account.", 15, TextAnchor.MiddleRight, UiKit.Dim, FontStyle.Normal, 0.4f, 0.93f, 1f, 1f);
            _pvList = ScrollList.Create(v, 0f, 0.225f, 1f, 0.92f);
            UiKit.Btn(v, "RESET PLAYER VOLUMES", () => Confirm("Set every player's voice back to 100 %?", () =>
            {
                VoiceChat.ResetPlayerVolumes();
                _pvSig = null;
                Saved();
            }), 0f, 0.15f, 0.32f, 0.21f, 16);
            UiKit.Btn(v, "UNMUTE EVERYONE", () => Confirm("Unmute everyone you have muted?", () =>
            {
                VoiceChat.UnmuteAll();
                _pvSig = null;
                Saved();
            }), 0.34f, 0.15f, 0.6f, 0.21f, 16);
            _pvInfo = UiKit.Label(v, "", 15, TextAnchor.UpperLeft, UiKit.Dim, FontStyle.Normal, 0f, 0.075f, 1f, 0.145f);
        }

        /// <summary>
        /// Runs only while the player-voices page is visible. Lists other players sorted by team
        /// then name, empty when offline. Rows rebuild when the signature (connection, name, team,
        /// both mute states) changes; talking marks and volumes are rewritten on every call.
        /// </summary>
        static void RefreshPlayerVoices()
        {
            if (_pvList == null || !_pvList.Root.gameObject.activeInHierarchy) return;
            NetSession s = NetSession.I;
            List<RvPlayer> list = s.Online
                ? s.Players.Where(p => p.Conn != s.LocalConn).OrderBy(p => p.Team).ThenBy(p => p.Name).ToList()
                : new List<RvPlayer>();
            StringBuilder sb = new StringBuilder();
            foreach (RvPlayer p in list)
                sb.Append(p.Conn).Append(',').Append(p.Name).Append(',').Append(p.Team).Append(',').Append(p.VoiceMuted).Append(',').Append(VoiceChat.IsMuted(p)).Append(';');
            string sig = sb.ToString();
            if (sig != _pvSig)
            {
                _pvSig = sig;
                _pvList.Clear();
                _pvNames.Clear();
                _pvVals.Clear();
                foreach (RvPlayer p in list)
                {
                    RvPlayer who = p;
                    RectTransform row = _pvList.AddRow(34);
                    UiKit.Bg(row, UiKit.RowC, false);
                    string tag = p.VoiceMuted ? "  <color=#FF6152>MUTED BY HOST</color>" : VoiceChat.IsMuted(p) ? "  <color=#AAAAAA>(muted)</color>" : "";
                    Text nameText = UiKit.Label(row, p.Name + tag, 18, TextAnchor.MiddleLeft, UiKit.TeamColor(p.Team), FontStyle.Bold, 0.02f, 0, 0.50f, 1);
                    _pvNames[p.Conn] = new KeyValuePair<Text, string>(nameText, p.Name + tag);
                    // Shift makes a volume step 0.5 instead of 0.1.
                    UiKit.Btn(row, "-", () => VoiceChat.SetPlayerVolume(who, VoiceChat.PlayerVolume(who) - (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 0.5f : 0.1f)),
                        0.52f, 0.08f, 0.58f, 0.92f, 18);
                    _pvVals[p.Conn] = UiKit.Label(row, "", 17, TextAnchor.MiddleCenter, Color.white, FontStyle.Bold, 0.58f, 0, 0.68f, 1);
                    UiKit.Btn(row, "+", () => VoiceChat.SetPlayerVolume(who, VoiceChat.PlayerVolume(who) + (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 0.5f : 0.1f)),
                        0.68f, 0.08f, 0.74f, 0.92f, 18);
                    // Muting clears the signature so the tag and button text change on the next
                    // refresh.
                    UiKit.Btn(row, VoiceChat.IsMuted(p) ? "UNMUTE" : "MUTE", () => { VoiceChat.SetMuted(who, !VoiceChat.IsMuted(who)); _pvSig = null; }, 0.76f, 0.08f, 0.99f, 0.92f, 15);
                }
            }
            foreach (RvPlayer p in list)
            {
                if (_pvNames.TryGetValue(p.Conn, out KeyValuePair<Text, string> nrow) && nrow.Key != null)
                    nrow.Key.text = nrow.Value + (VoiceChat.IsSpeaking(p.Conn) ? "  <color=#73FF73>((·))</color>" : "");
                if (_pvVals.TryGetValue(p.Conn, out Text val) && val != null)
                    val.text = Mathf.RoundToInt(VoiceChat.PlayerVolume(p) * 100f) + " %";
            }
            _pvInfo.text = list.Count == 0
                ? "Join or host a lobby to set each player's voice volume here. Settings are kept by Steam account, so they apply again next time you meet."
                : list.Count + " players, " + list.Count(VoiceChat.IsMuted) + " muted by you. - / + = 10 % (Shift = 50 %), 0-200 %. In chat: /volume name 150, /mute name, /unmute name, /mutes.";
        }

        /// <summary>
        /// Each Pref helper makes a cycler that changes a config entry and saves at once, and
        /// registers a refresher that shows the entry's value.
        /// </summary>
        static void PrefBool(Transform v, string label, ConfigEntry<bool> e, float x0, float y0, float x1, float y1)
        {
            Text t = UiKit.Cycler(v, label, d => { e.Value = !e.Value; Saved(); }, x0, y0, x1, y1, 20);
            _prefRefreshers.Add(() => t.text = e.Value ? "ON" : "OFF");
        }

        static void PrefInt(Transform v, string label, ConfigEntry<int> e, int min, int max, int step, Func<int, string> fmt, float x0, float y0, float x1, float y1, bool previewChat = false)
        {
            Text t = UiKit.Cycler(v, label, d =>
            {
                // d scales the step, and the result is clamped into min..max.
                e.Value = Mathf.Clamp(e.Value + d * step, min, max);
                Saved();
                if (previewChat) InGameUi.PreviewChat(3f);
            }, x0, y0, x1, y1, 20);
            _prefRefreshers.Add(() => t.text = fmt(e.Value));
        }

        static void PrefFloat(Transform v, string label, ConfigEntry<float> e, float min, float max, float step, Func<float, string> fmt, float x0, float y0, float x1, float y1, bool previewChat = false)
        {
            Text t = UiKit.Cycler(v, label, d =>
            {
                // Snaps to the step grid before clamping: 0.37 with step 0.05 and d = 1 gives
                // 0.42, which rounds to 8 steps, 0.40.
                e.Value = Mathf.Clamp(Mathf.Round((e.Value + d * step) / step) * step, min, max);
                Saved();
                if (previewChat) InGameUi.PreviewChat(3f);
            }, x0, y0, x1, y1, 20);
            _prefRefreshers.Add(() => t.text = fmt(e.Value));
        }

        static void PrefChoice(Transform v, string label, ConfigEntry<string> e, string[] options, float x0, float y0, float x1, float y1)
        {
            Text t = UiKit.Cycler(v, label, d =>
            {
                int i = Array.IndexOf(options, e.Value);
                // An unknown stored value moves to the first option, whichever direction.
                i = ((i < 0 ? 0 : i + System.Math.Sign(d)) % options.Length + options.Length) % options.Length;
                e.Value = options[i];
                Saved();
            }, x0, y0, x1, y1, 20);
            _prefRefreshers.Add(() => t.text = e.Value.ToUpperInvariant());
        }

        /// <summary>
        /// Key button; a given validator is registered for RebindLoop. While this entry is being
        /// rebound, the button shows the press-a-key prompt.
        /// </summary>
        static void PrefKey(Transform v, string label, ConfigEntry<KeyCode> e, float x0, float y0, float x1, float y1, Func<KeyCode, string> validator = null)
        {
            if (validator != null) _keyValidators[e] = validator;
            RectTransform row = UiKit.Rect(v, "Key " + label, x0, y0, x1, y1);
            UiKit.Label(row, label, 20, TextAnchor.MiddleLeft, Color.white, FontStyle.Bold, 0f, 0f, 0.36f, 1f);
            Button b = null;
            b = UiKit.Btn(row, e.Value.ToString(), () => StartRebind(e, b), 0.37f, 0.08f, 0.99f, 0.92f, 18);
            _prefRefreshers.Add(() => UiKit.SetText(b, _rebindEntry == e ? "PRESS A KEY...  (ESC = cancel)" : e.Value.ToString().ToUpperInvariant()));
        }

        /// <summary>
        /// Ends any running rebind, marks this entry, repaints to show the prompt, then starts
        /// listening.
        /// </summary>
        static void StartRebind(ConfigEntry<KeyCode> e, Button b)
        {
            CancelRebind();
            _rebindEntry = e;
            RefreshPrefs();
            _rebindLoop = ValsaVanPlugin.Run(RebindLoop());
        }

        /// <summary>
        /// Listens for up to 10 s for a key. Left and right mouse buttons are ignored and Escape
        /// cancels. A refused key shows the reason and restarts the 10 s; an accepted key is stored
        /// and saved. The entry is cleared and the buttons repainted when the loop ends.
        /// </summary>
        static IEnumerator<float> RebindLoop()
        {
            yield return Timing.WaitForOneFrame;   // skip the click that started the rebind
            // The KeyCode list is built once and kept.
            if (_allKeys == null) _allKeys = (KeyCode[])Enum.GetValues(typeof(KeyCode));
            float until = Time.unscaledTime + 10f;
            while (_rebindEntry != null && Time.unscaledTime < until)
            {
                foreach (KeyCode k in _allKeys)
                {
                    if (k == KeyCode.None || k == KeyCode.Mouse0 || k == KeyCode.Mouse1 || !Input.GetKeyDown(k)) continue;
                    if (k == KeyCode.Escape || _rebindEntry == null) { _rebindEntry = null; break; }
                    Func<KeyCode, string> check;
                    // A registered validator replaces both default checks; otherwise a clash with
                    // game bindings is reported first, then one with another ValsaVan key.
                    string why = _keyValidators.TryGetValue(_rebindEntry, out check)
                        ? check(k)
                        : GameKeyMap.Conflict(k, GameKeyMap.CurrentGameBindings()) ?? GameKeyMap.UsedByOtherValsaVanKey(k, _rebindEntry);
                    if (why != null)
                    {
                        if (_prefsStatus != null) _prefsStatus.text = k + " is not available (" + why + ") - press another key, or ESC.";
                        until = Time.unscaledTime + 10f;
                        break;
                    }
                    _rebindEntry.Value = k;
                    _rebindEntry = null;
                    Saved();
                    break;
                }
                yield return Timing.WaitForOneFrame;
            }
            _rebindEntry = null;
            RefreshPrefs();
        }

        /// <summary>
        /// Clears the entry and stops the listening coroutine, then repaints.
        /// </summary>
        static void CancelRebind()
        {
            _rebindEntry = null;
            if (_rebindLoop.IsValid) Timing.KillCoroutines(_rebindLoop);
            RefreshPrefs();
        }

        /// <summary>
        /// Saves config, reports the result on the status line, then repaints every preference
        /// widget.
        /// </summary>
        static void Saved()
        {
            try
            {
                ValsaVanPlugin.Instance.Config.Save();
                if (_prefsStatus != null) _prefsStatus.text = "Saved to BepInEx/config/com.jalvarix.valsavan.cfg";
            }
            catch (Exception e)
            {
                if (_prefsStatus != null) _prefsStatus.text = "Could not save: " + e.Message;
            }
            RefreshPrefs();
        }

        /// <summary>
        /// Each refresher runs in its own try, so one failing widget does not stop the others. The
        /// name field is not overwritten while the player is typing in it.
        /// </summary>
        static void RefreshPrefs()
        {
            foreach (Action a in _prefRefreshers)
            {
                try { a(); }
                catch (Exception e) { ValsaVanPlugin.V("prefs: " + e.Message); }
            }
            try { RefreshPlayerVoices(); }
            catch (Exception e) { ValsaVanPlugin.V("player voices: " + e.Message); }
            if (_prefName != null && !_prefName.isFocused) _prefName.text = Cfg.PlayerNameOverride.Value;
        }

        /// <summary>
        /// Resets the listed personal entries to their defaults through the untyped BoxedValue,
        /// then saves once. Host defaults are not in the list and keep their values.
        /// </summary>
        static void ResetPrefs()
        {
            ConfigEntryBase[] entries =
            {
                Cfg.PlayerNameOverride, Cfg.PreferredTeam, Cfg.EnableChat, Cfg.ChatKey, Cfg.TeamChatKey, Cfg.PlayerListKey, Cfg.NetStatsKey,
                Cfg.ChatFontSize, Cfg.ChatVisibleLines, Cfg.ChatPositionX, Cfg.ChatPositionY, Cfg.ChatSize, Cfg.ChatMessagePopupSeconds,
                Cfg.ChatSendKey, Cfg.ChatEnterSends, Cfg.ChatShowCursor, Cfg.ShowNetStatsOnStart, Cfg.ShowNameTags, Cfg.NameTagMaxDistance,
                Cfg.OverlayScale, Cfg.InterpolationDelayMs, Cfg.ExtrapolationLimitMs, Cfg.ClientSendRate, Cfg.BrowserAutoRefreshSeconds,
                Cfg.ApplyInSinglePlayer, Cfg.VerboseLogging, Cfg.VoiceChat, Cfg.VoiceMode, Cfg.VoicePushToTalkKey, Cfg.VoiceRadioKey,
                Cfg.VoiceOpenMicDb, Cfg.VoiceVolume, Cfg.VoiceRadioEffects, Cfg.VoiceOcclusion, Cfg.VoiceMaxHeard, Cfg.VoiceJitterMs,
                Cfg.VoiceSpeakingHud, Cfg.VoiceReleaseDelayMs, Cfg.VoiceTalkSounds, Cfg.VoiceNearbyVolume, Cfg.VoiceRadioVolume,
                Cfg.VoiceIntercomVolume, Cfg.VoiceLobbyVolume, Cfg.VoiceDirection3D, Cfg.VoiceHearEnemies, Cfg.VoiceHearDead,
                Cfg.VoiceFriendsOnly, Cfg.VoiceMuteSteamBlocked, Cfg.VoiceMicHud, Cfg.VoiceNameTagMarks, Cfg.KillcamShow, Cfg.KillcamView,
                Cfg.KillcamSkipKey, Cfg.KillcamHud, Cfg.KillcamRecordFps, Cfg.KillcamRecordRange, Cfg.KillcamAnimateRange, Cfg.AutoSpawnUse,
                Cfg.KillcamGhostRange, Cfg.KillcamMuteWorld
            };
            foreach (ConfigEntryBase e in entries) e.BoxedValue = e.DefaultValue;
            Saved();
        }

        // ---------------- VOTE page ----------------
        static Text _voteHeader, _voteRules, _voteHeadA, _voteHeadB, _voteResult, _voteNoms;
        static ScrollList _voteListA, _voteListB, _voteListWide;
        static Button _voteStart, _voteEnd, _voteCancel, _voteNominate, _voteWithdraw;
        static RectTransform _nomPanel;
        static ScrollList _nomList;
        static InputField _nomSearch;
        static Text _nomMode;
        static int _nomModeIdx;
        static List<string> _nomModes = new List<string>();
        /// <summary>
        /// Key of the last vote build; RefreshVote rebuilds the ballots when it changes.
        /// </summary>
        static string _voteBuiltKey = string.Empty;
        /// <summary>
        /// Keeps the VoteManager handlers from being added again when Install rebuilds the page.
        /// The handlers read the static fields, so they act on whichever page is current.
        /// </summary>
        static bool _voteHooked;

        /// <summary>
        /// Builds the vote view: header, rules line, two half-width ballot lists and one wide list
        /// (RefreshVote shows either the pair or the wide one), result line, host and nomination
        /// buttons, and a hidden nomination picker.
        /// </summary>
        static void BuildVote()
        {
            Transform p = _voteView;
            _voteHeader = UiKit.Label(p, "", 24, TextAnchor.MiddleLeft, UiKit.Gold, FontStyle.Bold, 0f, 0.925f, 1f, 1f);
            _voteRules = UiKit.Label(p, "", 15, TextAnchor.MiddleLeft, UiKit.Dim, FontStyle.Normal, 0f, 0.865f, 1f, 0.925f);
            _voteHeadA = UiKit.Label(p, "", 18, TextAnchor.MiddleLeft, Color.white, FontStyle.Bold, 0f, 0.815f, 0.49f, 0.865f);
            _voteHeadB = UiKit.Label(p, "", 18, TextAnchor.MiddleLeft, Color.white, FontStyle.Bold, 0.51f, 0.815f, 1f, 0.865f);
            _voteListA = ScrollList.Create(p, 0f, 0.20f, 0.49f, 0.81f);
            _voteListB = ScrollList.Create(p, 0.51f, 0.20f, 1f, 0.81f);
            _voteListWide = ScrollList.Create(p, 0f, 0.20f, 1f, 0.81f);
            _voteResult = UiKit.Label(p, "", 19, TextAnchor.MiddleLeft, UiKit.Good, FontStyle.Bold, 0f, 0.125f, 1f, 0.195f);
            _voteStart = UiKit.Btn(p, "START VOTE", () => VoteManager.HostStart(VoteKind.Lobby), 0f, 0f, 0.125f, 0.105f, 17);
            _voteEnd = UiKit.Btn(p, "END NOW", VoteManager.HostEndNow, 0.13f, 0f, 0.235f, 0.105f, 17);
            _voteCancel = UiKit.Btn(p, "CANCEL", VoteManager.HostCancel, 0.24f, 0f, 0.345f, 0.105f, 17);
            _voteNominate = UiKit.Btn(p, "NOMINATE", OpenNominations, 0.35f, 0f, 0.465f, 0.105f, 17);
            _voteWithdraw = UiKit.Btn(p, "WITHDRAW", VoteManager.Unnominate, 0.47f, 0f, 0.575f, 0.105f, 17);
            _voteNoms = UiKit.Label(p, "", 15, TextAnchor.MiddleLeft, UiKit.Dim, FontStyle.Normal, 0.585f, 0f, 1f, 0.12f);

            // nomination picker (map search + mode choice)
            _nomPanel = UiKit.Rect(p, "Nominate", 0.08f, 0.08f, 0.92f, 0.96f);
            UiKit.Bg(_nomPanel, new Color(0.02f, 0.02f, 0.02f, 0.97f), true);
            UiKit.Label(_nomPanel, "NOMINATE A MAP FOR THE NEXT VOTE", 20, TextAnchor.MiddleLeft, UiKit.Gold, FontStyle.Bold, 0.02f, 0.90f, 0.60f, 0.98f);
            _nomSearch = UiKit.Input(_nomPanel, "Search maps...", "", 40, 0.02f, 0.81f, 0.50f, 0.89f, false, 20);
            _nomSearch.onValueChanged.AddListener(_ => FillNominations());
            _nomMode = UiKit.Cycler(_nomPanel, "MODE", d =>
            {
                // Index 0 means any mode and 1..n the listed modes, so it wraps over n + 1 values:
                // with 3 modes, 0 back gives 3.
                if (_nomModes.Count > 0) _nomModeIdx = ((_nomModeIdx + System.Math.Sign(d)) % (_nomModes.Count + 1) + _nomModes.Count + 1) % (_nomModes.Count + 1);
                _nomMode.text = NomModeName();
            }, 0.52f, 0.81f, 0.98f, 0.89f, 20);
            _nomList = ScrollList.Create(_nomPanel, 0.02f, 0.10f, 0.98f, 0.79f);
            UiKit.Btn(_nomPanel, "CLOSE", () => UiKit.SetActive(_nomPanel, false), 0.80f, 0.015f, 0.98f, 0.085f, 17);
            UiKit.Label(_nomPanel, "Click a map to nominate it (with the chosen mode on MAP + MODE ballots). Chat also works: !nominate <map> [mode].",
                14, TextAnchor.MiddleLeft, UiKit.Dim, FontStyle.Normal, 0.02f, 0.015f, 0.78f, 0.085f);
            _nomPanel.gameObject.SetActive(false);

            if (_voteHooked) return;
            _voteHooked = true;
            // Vote changes repaint the vote view, and the lobby view too, since it shows vote
            // rules.
            VoteManager.Changed += () =>
            {
                if (_page != null && _page.activeInHierarchy && _view == View.Vote) RefreshVote(false);
                if (_page != null && _page.activeInHierarchy && _view == View.Lobby) Refresh();   // the lobby page shows vote rules too
            };
            // When a lobby vote opens and auto-open is on, the page jumps to VOTE from the lobby
            // or preferences view.
            VoteManager.Opened += kind =>
            { if (kind == VoteKind.Lobby && Cfg.VoteAutoOpen.Value && _page != null && _page.activeInHierarchy && (_view == View.Lobby || _view == View.Prefs)) ShowView(View.Vote); };
        }

        static string NomModeName()
        {
            // An index above the list, after the choices shrank, also reads as any mode.
            return _nomModeIdx == 0 || _nomModeIdx > _nomModes.Count ? "ANY (host rotation)" : _nomModes[_nomModeIdx - 1].ToUpperInvariant();
        }

        /// <summary>
        /// Reloads the mode choices, resets to any mode and an empty search, and shows the picker
        /// over the vote view.
        /// </summary>
        static void OpenNominations()
        {
            _nomModes = VoteManager.ModeChoices();
            _nomModeIdx = 0;
            _nomMode.text = NomModeName();
            _nomSearch.text = string.Empty;
            UiKit.SetActive(_nomPanel, true);
            _nomPanel.SetAsLastSibling();
            FillNominations();
        }

        /// <summary>
        /// Case-insensitive substring filter over the vote pool's maps; a click nominates with the
        /// chosen mode, or an empty mode for any, and closes the picker.
        /// </summary>
        static void FillNominations()
        {
            _nomList.Clear();
            string q = (_nomSearch.text ?? string.Empty).Trim();
            List<string> maps = VoteManager.NominationChoices();
            if (q.Length > 0) maps = maps.Where(m => m.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (maps.Count == 0)
            { UiKit.Label(_nomList.AddRow(40), q.Length > 0 ? "No map matches '" + q + "'." : "No maps in this lobby's vote pool.", 17, TextAnchor.MiddleLeft, UiKit.Dim, FontStyle.Normal, 0, 0, 1, 1); return; }
            foreach (string map in maps)
            {
                string m = map;
                Button b = UiKit.Btn(_nomList.AddRow(46), m, () =>
                {
                    string mode = _nomModeIdx == 0 || _nomModeIdx > _nomModes.Count ? string.Empty : _nomModes[_nomModeIdx - 1];
                    VoteManager.Nominate(m, mode);
                    UiKit.SetActive(_nomPanel, false);
                }, 0f, 0.06f, 1f, 0.94f, 18);
                Text t = b.GetComponentInChildren<Text>();
                if (t != null) t.alignment = TextAnchor.MiddleLeft;
            }
        }

        /// <summary>
        /// Header and rules repaint on every call. Ballots rebuild only when forced or when the key
        /// changes: vote id, stage, each candidate's votes, missing count and flags, each ballot's
        /// winner, and this player's choices.
        /// </summary>
        static void RefreshVote(bool rebuild)
        {
            if (_voteView == null) return;
            NetSession s = NetSession.I;
            VoteSnapshot v = VoteManager.View;
            VoteRules rules = s.Settings.Vote;
            _voteHeader.text = VoteUi.Header(v, rules, VoteManager.SecondsLeft);
            _voteRules.text = VoteUi.RulesLine(rules);
            string key = v.Id + "|" + v.Stage + "|" + string.Join(",", v.Ballots.Select(b => string.Join(";", b.Cands
                              .Select(c => c.Votes + ":" + c.Missing + ":" + (int)c.Flags).ToArray()) + "/" + b.Winner).ToArray()) + "|" +
                              string.Join(",", v.Mine.Select(x => x.ToString()).ToArray());
            if (rebuild || key != _voteBuiltKey)
            {
                _voteBuiltKey = key;
                // Two or more ballots use the paired lists, the first two ballots filling them;
                // otherwise the wide list.
                bool two = v.Ballots.Count >= 2;
                UiKit.SetActive(_voteListA.Root, two);
                UiKit.SetActive(_voteListB.Root, two);
                UiKit.SetActive(_voteListWide.Root, !two);
                _voteHeadA.text = v.Ballots.Count > 0 ? v.Ballots[0].Heading + (v.Stage == VoteStage.HostPick && s.IsHost ? "  -  click the winner" : "") : (v.Active ? "" : "Players vote on the next map and mode here. " +
                                  (s.IsHost ? (rules.On ? "START VOTE opens a vote now." : "Turn voting on in HOST GAME > VOTING.") : "The host starts lobby votes."));
                _voteHeadB.text = two ? v.Ballots[1].Heading : string.Empty;
                // In the host-pick stage only the host's click counts, picking the winner.
                // Otherwise a click casts that choice; clicking the current choice again sends -1
                // when changing votes is allowed. It reads VoteManager.View at click time, not the
                // snapshot the list was built from.
                System.Action<int, int> pick = (b, i) =>
                {
                    if (v.Stage == VoteStage.HostPick) { if (s.IsHost) VoteManager.HostPickWinner(b, i); }
                    else VoteManager.Cast(b, VoteManager.View.Mine.Count > b && VoteManager.View.Mine[b] == i && VoteManager.View.ChangeVote ? -1 : i);
                };
                if (two)
                {
                    VoteUi.FillBallot(_voteListA, v, 0, 64f, 19, pick);
                    VoteUi.FillBallot(_voteListB, v, 1, 64f, 19, pick);
                    _voteListWide.Clear();
                }
                else
                {
                    VoteUi.FillBallot(_voteListWide, v, 0, 64f, 19, pick);
                    _voteListA.Clear(); _voteListB.Clear();
                }
            }
            _voteResult.text = v.Result ?? string.Empty;
            // START VOTE is shown to the host but enabled only with lobby voting on, in the lobby
            // phase, and with no vote running.
            bool canStart = s.IsHost && rules.On && rules.InLobby && s.Phase == Phase.Lobby && !v.Active;
            UiKit.SetActive(_voteStart, s.IsHost);
            if (_voteStart != null) _voteStart.interactable = canStart;
            UiKit.SetActive(_voteEnd, s.IsHost && (v.Stage == VoteStage.Open || v.Stage == VoteStage.Runoff));
            UiKit.SetActive(_voteCancel, s.IsHost && v.Active);
            // Nominations need voting on, a per-player allowance above 0, and a ballot that
            // includes maps.
            bool canNom = rules.On && rules.Nominations > 0 && (rules.IsCombined || rules.HasMapBallot);
            if (_voteNominate != null) _voteNominate.interactable = canNom;
            UiKit.SetActive(_voteWithdraw, v.MyNominations > 0);
            // NomBy is read at the same index as NomTitles, naming who nominated each map.
            _voteNoms.text = !canNom ? "Nominations are off." :
                v.NomTitles.Count == 0 ? "No nominations yet - nominated maps are offered first in the next vote (" + v.MaxNominations + " per player)." :
                "NOMINATED: " + string.Join(",  ", v.NomTitles.Select((t, i) => t + " <color=#888888>(" + v.NomBy[i] + ")</color>").ToArray());
            _voteNoms.supportRichText = true;
        }
    }
}
