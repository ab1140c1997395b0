using System;
using System.Collections.Generic;
using System.Linq;
using MEC;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using ValsaVan.Net;

namespace ValsaVan.UI
{
    /// <summary>
    /// The missing-content window of the ONLINE page. It lists the maps and mods a lobby uses
    /// that this game lacks, each with its state, a GET button (subscribe and download through
    /// Steam) and its Workshop page. It asks before joining such a lobby, opens from the lobby's
    /// MISSING CONTENT button, and opens by itself in the lobby as Cfg.WorkshopWindow says.
    /// </summary>
    public static class WorkshopUi
    {
        sealed class Entry
        {
            public WsItem Item;
            public WsState State;
            public float Progress;

            // The current map counts until it is loaded, because READY waits for it
            // (LobbyMapMissing). Anything else counts until its files are on disk.
            public bool Missing => (Item.Kinds & WsKind.CurrentMap) != 0 ? State != WsState.Ready : !WorkshopCore.Done(State);
            public string Key => Item.Id != 0 ? Item.Id.ToString() : "map:" + Item.MapName;
        }

        static RectTransform _win;
        static Text _title, _info;
        static ScrollList _list;
        static Button _getAll, _join;
        static CoroutineHandle _loop;

        // What the window shows: a lobby row before joining (with the join waiting behind it),
        // or, with _row null, the lobby the player is in.
        static LobbyRow _row;
        static Action _go;
        static readonly List<Entry> _entries = new List<Entry>();
        static readonly List<Text> _states = new List<Text>();
        static readonly List<Button> _gets = new List<Button>();
        static string _builtFor;
        // Items the player has already been shown, so the lobby opens the window by itself only
        // for something new.
        static readonly HashSet<string> _seen = new HashSet<string>();

        // ---------------- entry points ----------------
        public static void Build(RectTransform root)
        {
            _win = UiKit.Fill(root, "Workshop Window");
            UiKit.Bg(_win, new Color(0f, 0f, 0f, 0.6f), true);
            RectTransform box = UiKit.Rect(_win, "Box", 0.14f, 0.10f, 0.86f, 0.90f);
            UiKit.Bg(box, new Color(0.05f, 0.05f, 0.05f, 0.97f), true);
            _title = UiKit.Label(box, "", 24, TextAnchor.MiddleLeft, UiKit.Gold, FontStyle.Bold, 0.02f, 0.91f, 0.98f, 0.99f);
            _info = UiKit.Label(box, "", 16, TextAnchor.UpperLeft, UiKit.Dim, FontStyle.Normal, 0.02f, 0.74f, 0.98f, 0.905f);
            _list = ScrollList.Create(box, 0.02f, 0.13f, 0.98f, 0.73f);
            _getAll = UiKit.Btn(box, "GET ALL", GetAll, 0.02f, 0.025f, 0.26f, 0.105f, 18);
            _join = UiKit.Btn(box, "JOIN ANYWAY", JoinAnyway, 0.50f, 0.025f, 0.74f, 0.105f, 18);
            UiKit.Btn(box, "CLOSE", Close, 0.76f, 0.025f, 0.98f, 0.105f, 18);
            _win.gameObject.SetActive(false);
            _row = null;
            _go = null;
            _builtFor = null;
        }

        /// <summary>Opens the window for the current lobby's missing maps and mods.</summary>
        public static void ShowLobby() => Open(null, null);

        /// <summary>
        /// Asks before joining a lobby whose map or mods this game lacks. Returns true when the
        /// window takes over; its JOIN button then calls go. With Cfg.WorkshopWindow off, or
        /// nothing missing, it returns false and the caller joins at once.
        /// </summary>
        public static bool PreJoin(LobbyRow row, Action go)
        {
            if (row == null || go == null || _win == null || !Cfg.WorkshopWindow.Value) return false;
            // A new join starts a new lobby: what earlier lobbies showed no longer counts as seen.
            _seen.Clear();
            List<Entry> found = Scan(RowItems(row));
            if (!found.Any(e => e.Missing)) return false;
            Open(row, go);
            return true;
        }

        /// <summary>How many of the current lobby's maps and mods this game lacks (0 for the host).</summary>
        public static int MissingCount()
        {
            NetSession s = NetSession.I;
            if (s == null || !s.Online || s.IsHost) return 0;
            return Scan(LobbyItems(s)).Count(e => e.Missing);
        }

        /// <summary>
        /// Called on every lobby refresh: updates an open window, and opens it by itself when the
        /// lobby uses something missing that the player has not been shown yet.
        /// </summary>
        public static void AutoCheck()
        {
            NetSession s = NetSession.I;
            if (_win == null || s == null || !s.Online || s.IsHost) return;
            if (_win.gameObject.activeSelf) { Poll(); return; }
            if (!Cfg.WorkshopWindow.Value) return;
            if (Scan(LobbyItems(s)).Any(e => e.Missing && !_seen.Contains(e.Key))) ShowLobby();
        }

        /// <summary>True when a joined player lacks the lobby's current map, so READY must wait.</summary>
        public static bool LobbyMapMissing(out string map)
        {
            NetSession s = NetSession.I;
            map = s != null ? LobbyMap(s) : "";
            if (s == null || !s.Online || s.IsHost || map.Length == 0) return false;
            return NetSession.FindMap(map) == null;
        }

        // ---------------- window ----------------
        static void Open(LobbyRow row, Action go)
        {
            if (_win == null) return;
            _row = row;
            _go = go;
            _builtFor = null;
            _win.gameObject.SetActive(true);
            _win.SetAsLastSibling();
            Poll();
            // Download progress moves while nobody clicks, so the window polls on its own.
            if (_loop.IsValid) Timing.KillCoroutines(_loop);
            _loop = ValsaVanPlugin.Run(PollLoop());
        }

        static void Close()
        {
            _row = null;
            _go = null;
            if (_win != null) _win.gameObject.SetActive(false);
        }

        static void JoinAnyway()
        {
            // Close clears _go, so the join is taken first. It runs after the window is gone, so
            // the page's password prompt and busy box show on top.
            Action go = _go;
            Close();
            go?.Invoke();
        }

        static IEnumerator<float> PollLoop()
        {
            // The loop ends when the window closes or goes with its page.
            while (_win != null && _win.gameObject.activeSelf)
            {
                yield return Timing.WaitForSeconds(0.5f);
                try { Poll(); }
                catch (Exception e) { ValsaVanPlugin.V("workshop window: " + e.Message); }
            }
        }

        static void Poll()
        {
            if (_win == null || !_win.gameObject.activeSelf) return;
            NetSession s = NetSession.I;
            // The lobby's window has nothing to show once the player has left.
            if (_row == null && (s == null || !s.Online)) { Close(); return; }

            _entries.Clear();
            _entries.AddRange(Scan(_row != null ? RowItems(_row) : LobbyItems(s)));
            foreach (Entry e in _entries) _seen.Add(e.Key);
            // Rows are rebuilt only when the listed items change; states are rewritten every poll.
            string ids = string.Join(",", _entries.Select(e => e.Key).ToArray());
            if (ids != _builtFor) { _builtFor = ids; BuildRows(); }
            for (int i = 0; i < _entries.Count && i < _states.Count; i++)
            {
                Entry e = _entries[i];
                _states[i].text = WorkshopCore.StateText(e.State, e.Progress);
                UiKit.SetActive(_gets[i], CanGet(e));
                UiKit.SetText(_gets[i], e.State == WsState.NeedsUpdate ? "UPDATE" : "GET");
            }

            int missing = _entries.Count(e => e.Missing);
            _title.text = _go != null ? "THIS LOBBY USES CONTENT YOU DON'T HAVE"
                        : missing > 0 ? "MISSING CONTENT (" + missing + ")" : "MISSING CONTENT";
            List<string> lines = new List<string>();
            lines.Add(missing == 0
                ? "Nothing is missing any more."
                : missing + (missing == 1 ? " item is" : " items are") + " missing. GET subscribes on the Steam Workshop and downloads right away; PAGE opens the item's Workshop page.");
            if (!NetSession.SteamReady) lines.Add("<color=#FFB84D>Steam is not running: GET needs Steam. PAGE opens the Workshop in your browser.</color>");
            if (_entries.Any(e => e.State == WsState.Downloaded)) lines.Add("Downloaded items load the next time Ravenfield starts.");
            if (_entries.Any(e => e.State == WsState.Disabled)) lines.Add("Turn disabled mods on in the game's MODS menu.");
            // The lobby list carries only as many mods as fit in the lobby's data.
            if (_row != null && _row.ModCount > _row.Mods.Count)
                lines.Add("The host runs " + (_row.ModCount - _row.Mods.Count) + " more mods, listed here once you have joined.");
            if (_go != null) lines.Add("You can join anyway; READY waits until the lobby's map is installed.");
            _info.text = string.Join("\n", lines.ToArray());

            UiKit.SetActive(_join, _go != null);
            UiKit.SetText(_join, missing == 0 ? "JOIN" : "JOIN ANYWAY");
            UiKit.SetActive(_getAll, _entries.Count(CanGet) > 1);
        }

        static void BuildRows()
        {
            _list.Clear();
            _states.Clear();
            _gets.Clear();
            foreach (Entry e in _entries)
            {
                WsItem it = e.Item;
                RectTransform row = _list.AddRow(50);
                UiKit.Bg(row, UiKit.RowC, false);
                string name = it.Title.Length > 0 ? it.Title : it.MapName.Length > 0 ? it.MapName : "Workshop item " + it.Id;
                string map = it.MapName.Length > 0 && it.MapName != name ? "  <color=#AAAAAA>map " + it.MapName + "</color>" : "";
                UiKit.Label(row, "<b>" + name + "</b>" + map + "\n<size=13><color=#AAAAAA>" + WorkshopCore.KindText(it) + "</color></size>",
                            16, TextAnchor.MiddleLeft, Color.white, FontStyle.Normal, 0.01f, 0f, 0.46f, 1f);
                _states.Add(UiKit.Label(row, "", 15, TextAnchor.MiddleLeft, Color.white, FontStyle.Normal, 0.47f, 0f, 0.76f, 1f));
                _gets.Add(UiKit.Btn(row, "GET", () => Get(it), 0.77f, 0.12f, 0.87f, 0.88f, 15));
                Button page = UiKit.Btn(row, "PAGE", () => OpenPage(it.Id), 0.88f, 0.12f, 0.99f, 0.88f, 15);
                // Content without a Workshop id has no page; only the host can hand it over.
                UiKit.SetActive(page, it.Id != 0);
            }
            if (_entries.Count == 0)
                UiKit.Label(_list.AddRow(40), "You have everything this lobby uses.", 17, TextAnchor.MiddleLeft, UiKit.Dim, FontStyle.Normal, 0.02f, 0f, 1f, 1f);
        }

        // ---------------- Steam ----------------
        static bool CanGet(Entry e) => NetSession.SteamReady && e.Item.Id != 0 && WorkshopCore.CanGet(e.State);

        static void GetAll()
        {
            foreach (Entry e in _entries.ToArray())
                if (CanGet(e)) Get(e.Item);
        }

        static void Get(WsItem it)
        {
            if (it.Id == 0 || !NetSession.SteamReady) return;
            try
            {
                PublishedFileId_t id = new PublishedFileId_t(it.Id);
                // Subscribing queues the download. DownloadItem starts it now, and is also what
                // fetches an update for an item that is already subscribed.
                SteamUGC.SubscribeItem(id);
                SteamUGC.DownloadItem(id, true);
            }
            catch (Exception e) { ValsaVanPlugin.Log.LogWarning("ValsaVan Workshop GET " + it.Id + ": " + e.Message); }
            Poll();
        }

        static void OpenPage(ulong id)
        {
            if (id == 0) return;
            // With Steam running the page opens in the Steam client, where SUBSCRIBE works.
            Application.OpenURL(NetSession.SteamReady ? WorkshopCore.SteamClientUrl(id) : WorkshopCore.PageUrl(id));
        }

        static uint SteamBits(ulong id, out float progress)
        {
            progress = 0f;
            if (id == 0 || !NetSession.SteamReady) return 0;
            PublishedFileId_t f = new PublishedFileId_t(id);
            uint bits = SteamUGC.GetItemState(f);
            if ((bits & WorkshopCore.StDownloading) != 0 && SteamUGC.GetItemDownloadInfo(f, out ulong done, out ulong total) && total > 0)
                progress = (float)done / total;
            return bits;
        }

        // ---------------- what a lobby uses ----------------
        /// <summary>The state of each item, leaving out what this game already has loaded.</summary>
        static List<Entry> Scan(List<WsItem> items)
        {
            List<Entry> list = new List<Entry>();
            foreach (WsItem it in items)
            {
                Entry e = new Entry { Item = it };
                e.State = StateOf(it, out e.Progress);
                if (e.State != WsState.Ready) list.Add(e);
            }
            return list;
        }

        static WsState StateOf(WsItem it, out float progress)
        {
            ModInformation mod = InstalledMod(it.Id);
            bool found = mod != null;
            bool enabled = found && mod.enabled;
            // A mod counts as loaded once the game has finished loading mod content.
            bool loaded = enabled && ModManager.instance != null && ModManager.instance.contentHasFinishedLoading;
            uint steam = SteamBits(it.Id, out progress);
            // A map item is judged by its map; a plain mod by the mod.
            if (it.MapName.Length > 0)
                return WorkshopCore.ClassifyMap(NetSession.FindMap(it.MapName) != null, it.Id, found, enabled, loaded, steam);
            return WorkshopCore.Classify(it.Id, found, enabled, loaded, steam);
        }

        static ModInformation InstalledMod(ulong id)
        {
            if (id == 0 || ModManager.instance == null || ModManager.instance.mods == null) return null;
            foreach (ModInformation m in ModManager.instance.mods)
                if (m != null && m.workshopItemId.m_PublishedFileId == id) return m;
            return null;
        }

        static List<WsItem> RowItems(LobbyRow row)
        {
            List<WsItem> raw = new List<WsItem>();
            if (!string.IsNullOrEmpty(row.Map))
                raw.Add(new WsItem { Id = row.MapWorkshop, Title = row.MapModTitle ?? "", MapName = row.Map, Kinds = WsKind.Map | WsKind.CurrentMap, Maps = 1 });
            if (row.Mods != null) raw.AddRange(row.Mods);
            return WorkshopCore.Merge(raw);
        }

        static List<WsItem> LobbyItems(NetSession s)
        {
            List<WsItem> raw = new List<WsItem>();
            string map = LobbyMap(s);
            if (map.Length > 0) raw.Add(MapItem(s, map));
            // The rest of the host's cycle is listed too, so it can download while the first map plays.
            MatchSettings m = s.Settings;
            if (m != null && m.UseCycle)
                foreach (CycleEntry c in m.Cycle)
                    if (!Same(c.Map, map))
                        raw.Add(new WsItem { Id = c.Workshop, Title = c.ModTitle ?? "", MapName = c.Map ?? "", Kinds = WsKind.Map | WsKind.CycleMap, Maps = 1 });
            if (s.HostMods != null) raw.AddRange(s.HostMods);
            return WorkshopCore.Merge(raw);
        }

        /// <summary>
        /// The lobby's current map: the running launch outside the lobby phase, else the map
        /// START would load, worked out as the lobby view does.
        /// </summary>
        static string LobbyMap(NetSession s)
        {
            if (s.Phase != Phase.Lobby && s.Current != null && !string.IsNullOrEmpty(s.Current.Map)) return s.Current.Map;
            MatchSettings m = s.Settings;
            if (m == null) return "";
            if (m.UseCycle && m.Cycle.Count > 0) return m.Cycle[Mathf.Clamp(m.CycleIndex, 0, m.Cycle.Count - 1)].Map ?? "";
            return m.MapName ?? "";
        }

        /// <summary>
        /// The current map as an item. A map this game lacks has no local mod to ask, so its
        /// Workshop id comes from the launch, the cycle entry or the host's mod list.
        /// </summary>
        static WsItem MapItem(NetSession s, string map)
        {
            WsItem it = new WsItem { MapName = map, Kinds = WsKind.Map | WsKind.CurrentMap, Maps = 1 };
            MapEntryData local = NetSession.FindMap(map);
            if (local != null) { it.Id = NetSession.WorkshopOf(local); it.Title = NetSession.ModTitleOf(local) ?? ""; return it; }
            CycleEntry c = s.Settings != null ? s.Settings.Cycle.FirstOrDefault(x => Same(x.Map, map) && x.Workshop != 0) : null;
            WsItem mod = s.HostMods != null ? s.HostMods.FirstOrDefault(x => x.Id != 0 && Same(x.MapName, map)) : null;
            if (s.Current != null && Same(s.Current.Map, map) && s.Current.Workshop != 0) { it.Id = s.Current.Workshop; it.Title = s.Current.ModTitle ?? ""; }
            else if (c != null) { it.Id = c.Workshop; it.Title = c.ModTitle ?? ""; }
            else if (mod != null) { it.Id = mod.Id; it.Title = mod.Title ?? ""; }
            return it;
        }

        static bool Same(string a, string b) => string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
    }
}
