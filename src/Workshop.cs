/*
 * Tracks which Steam Workshop items a session depends on and how far each is from being usable
 * locally. Classify and ClassifyMap turn Steam item-state bits plus local presence into a WsState,
 * which Done, CanGet and StateText then interpret. Item lists are merged by id and ranked with map
 * roles first. They are then sent either as a binary list through PWriter and PReader, or packed
 * into a separator-delimited string under a byte budget. Write and Read, and PackMeta and
 * UnpackMeta, must keep the same field order.
 */
using System;
using System.Collections;
using System.Text;
using BepInEx;
using HarmonyLib;
using UltimateReplay;
using UnityEngine;
using ValsaVan.Net;

namespace ValsaVan
{
    /// <summary>
    /// Download and subscription state of a workshop item.
    /// The order matters only where callers compare values. Done and CanGet test explicit states.
    /// </summary>
    public enum WsState : byte
    {
        Ready,
        NotSubscribed,
        Queued,
        Downloading,
        NeedsUpdate,
        Downloaded,
        Disabled,
        /// <summary>
        /// Used for content with no workshop id, and the fallback text in StateText.
        /// </summary>
        NotOnWorkshop
    }

    // What a mod contributes.
    /// <summary>
    /// Bit flags that can be combined; CurrentMap and CycleMap sit above the content bits.
    /// </summary>
    [Flags]
    public enum WsKind : byte
    {
        None = 0,
        Map = 1,
        Weapons = 2,
        Vehicles = 4,
        Skins = 8,
        Mutators = 16,
        Campaign = 32,

        /// <summary>
        /// These mark a map's role in the session; KindText and Rank prefer them over the plain Map
        /// bit.
        /// </summary>
        CurrentMap = 64,
        CycleMap = 128,
    }

    /// <summary>
    /// One workshop item as exchanged between peers; Kinds and Maps say what it contributes.
    /// </summary>
    public sealed class WsItem
    {
        public ulong Id;
        public string Title = "";
        public string MapName = "";     // a map's scene (linked-id) name
        public WsKind Kinds;
        public byte Maps;               // map enablements it contributes
        /// <summary>
        /// Field order must match Read exactly; Title and MapName are passed limits of 128 and 256
        /// to Str.
        /// </summary>
        public void Write(PWriter w) { w.U64(Id); w.Str(Title, 128); w.Str(MapName, 256); w.U8((byte)Kinds); w.U8(Maps); }
        public static WsItem Read(ref PReader r) { return new WsItem { Id = r.U64(), Title = r.Str(), MapName = r.Str(), Kinds = (WsKind)r.U8(), Maps = r.U8() }; }
    }

    public static class WorkshopCore
    {
        // SteamUGC item state bits (EItemState).
        public const uint StSubscribed     = 1;
        /// <summary>
        /// Classify tests these bits in priority order, so an item that is both downloading and
        /// installed reports Downloading.
        /// </summary>
        public const uint StLegacyItem     = 2;
        public const uint StInstalled      = 4;
        public const uint StNeedsUpdate    = 8;
        public const uint StDownloading    = 16;
        public const uint StDownloadPending= 32;

        /// <summary>
        /// SteamClientUrl points at the same item page but opens it inside the Steam client.
        /// </summary>
        public static string PageUrl(ulong id)      { return "https://steamcommunity.com/sharedfiles/filedetails/?id=" + id; }
        public static string SteamClientUrl(ulong id){ return "steam://url/CommunityFilePage/" + id; }

        // Classify one item's Steam bits + presence. id 0 means the content
        // carries no workshop id.
        public static WsState Classify(ulong id, bool found, bool enabled, bool loaded, uint steam)
        {
            // With no id there is nothing to ask Steam, so only a present, enabled and loaded item
            // counts as Ready.
            if (id == 0) return found && enabled && loaded ? WsState.Ready : WsState.NotOnWorkshop;
            if (found && enabled && loaded)     return WsState.Ready;
            // A present but switched-off mod reports Disabled whatever its Steam bits say.
            if (found && !enabled)              return WsState.Disabled;
            if ((steam & StDownloading) != 0)   return WsState.Downloading;
            // Example: steam = 12 (installed plus needs update) gives NeedsUpdate; 4 alone gives
            // Downloaded.
            if ((steam & StInstalled) != 0)     return (steam & StNeedsUpdate) != 0 ? WsState.NeedsUpdate : WsState.Downloaded;
            // Subscribed or download-pending without an install, for example steam = 1, reads as
            // Queued.
            if ((steam & (StSubscribed | StDownloadPending)) != 0) return WsState.Queued;
            return WsState.NotSubscribed;
        }

        public static WsState ClassifyMap(bool mapPresent, ulong id, bool found, bool enabled, bool loaded, uint steam)
        {
            // A map already present wins before any mod check, even when it has no id.
            if (mapPresent) return WsState.Ready;
            if (id == 0) return WsState.NotOnWorkshop;
            WsState mod = Classify(id, found, enabled, loaded, steam);
            if (mod != WsState.Ready) return mod;
            // The mod is loaded but lacks the map: the loaded copy is outdated.
            return WsState.NeedsUpdate;
        }

        // "We have what the host plays" is a FILE question, not a load question:
        // Downloaded means the bits are on disk but this game run has not loaded
        // them yet, and a restart picks them up.
        public static bool Done(WsState s) { return s == WsState.Ready || s == WsState.Downloaded; }

        // States where a subscribe/update request can still do something.
        public static bool CanGet(WsState s)
        {
            // The other five states return false.
            return s == WsState.NotSubscribed || s == WsState.Queued || s == WsState.NeedsUpdate;
        }

        public static string StateText(WsState s, float progress01)
        {
            switch (s)
            {
                case WsState.Ready:         return "<color=#73FF73>Installed</color>";
                case WsState.NotSubscribed: return "<color=#FF6152>Not installed</color>";
                case WsState.Queued:        return "<color=#FFB84D>Subscribed - waiting for Steam to download</color>";
                // Progress is clamped to 0..1 and rounded, so 0.456 shows as 46 %.
                case WsState.Downloading:   return "<color=#FFCC40>Downloading " + Mathf.RoundToInt(Mathf.Clamp01(progress01) * 100f) + " %</color>";
                case WsState.NeedsUpdate:   return "<color=#FFB84D>Installed copy is outdated - update needed</color>";
                case WsState.Downloaded:    return "<color=#73FF73>Downloaded - restart Ravenfield to load it</color>";
                case WsState.Disabled:      return "<color=#FFB84D>Installed but turned off in MODS</color>";
                default:                    return "<color=#AAAAAA>Not on the Steam Workshop - ask the host for it</color>";
            }
        }

        public static string KindText(WsItem it)
        {
            var a = new System.Collections.Generic.List<string>();
            // Only one map label is shown, with CurrentMap over CycleMap over Map; Kinds = Map
            // with Maps = 3 gives "3 MAPS", and adding Weapons gives "3 MAPS + WEAPONS".
            if ((it.Kinds & WsKind.CurrentMap) != 0) a.Add("CURRENT MAP");
            else if ((it.Kinds & WsKind.CycleMap) != 0) a.Add("MAP CYCLE");
            else if ((it.Kinds & WsKind.Map) != 0) a.Add(it.Maps > 1 ? it.Maps + " MAPS" : "MAP");
            if ((it.Kinds & WsKind.Weapons) != 0) a.Add("WEAPONS");
            if ((it.Kinds & WsKind.Vehicles) != 0) a.Add("VEHICLES");
            if ((it.Kinds & WsKind.Skins) != 0) a.Add("SKINS");
            if ((it.Kinds & WsKind.Mutators) != 0) a.Add("MUTATORS");
            if ((it.Kinds & WsKind.Campaign) != 0) a.Add("CAMPAIGN");
            // An item with no content flag is labelled MOD.
            return a.Count == 0 ? "MOD" : string.Join(" + ", a.ToArray());
        }

        // Merge by id, then sort: current map, map cycle, maps, the rest; by title.
        public static System.Collections.Generic.List<WsItem> Merge(System.Collections.Generic.IEnumerable<WsItem> items)
        {
            var outp = new System.Collections.Generic.List<WsItem>();
            var byId = new System.Collections.Generic.Dictionary<ulong, WsItem>();
            // Items without an id cannot be merged by id, so they are de-duplicated by map name
            // ignoring case; id-less items with no map name are all kept.
            var namedNoId = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in items)
            {
                if (raw == null) continue;
                WsItem w;
                // A repeated id folds into the first copy: kinds are OR-ed, the larger map count
                // is kept, and title and map name are filled only when empty, except that a
                // CurrentMap entry's map name replaces the stored one.
                if (raw.Id != 0ul && byId.TryGetValue(raw.Id, out w))
                {
                    w.Kinds |= raw.Kinds;
                    w.Maps = Math.Max(w.Maps, raw.Maps);
                    if (w.MapName.Length == 0 || ((raw.Kinds & WsKind.CurrentMap) != 0 && !string.IsNullOrEmpty(raw.MapName))) w.MapName = raw.MapName ?? "";
                    if (w.Title.Length == 0) w.Title = raw.Title ?? "";
                    continue;
                }
                if (raw.Id == 0ul && !string.IsNullOrEmpty(raw.MapName) && !namedNoId.Add(raw.MapName)) continue;
                // Entries are copied, so later merges never change the caller's objects, and null
                // strings become empty.
                var n = new WsItem { Id = raw.Id, Title = raw.Title ?? "", MapName = raw.MapName ?? "", Kinds = raw.Kinds, Maps = raw.Maps };
                outp.Add(n);
                if (n.Id != 0ul) byId[n.Id] = n;
            }
            // Ties on rank fall back to case-insensitive title, then to id.
            outp.Sort((a, b) => Rank(a).CompareTo(Rank(b)) != 0 ? Rank(a).CompareTo(Rank(b)) : string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase) != 0 ? string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase) : a.Id.CompareTo(b.Id));
            return outp;
        }
        /// <summary>
        /// Example: Map | CycleMap ranks 1, Weapons alone ranks 3.
        /// </summary>
        static int Rank(WsItem i) { return (i.Kinds & WsKind.CurrentMap) != 0 ? 0 : (i.Kinds & WsKind.CycleMap) != 0 ? 1 : (i.Kinds & WsKind.Map) != 0 ? 2 : 3; }

        // ---- the wire: at most 4096 items ----
        public static void WriteItems(PWriter w, System.Collections.Generic.IList<WsItem> items)
        {
            // The count is written as 16 bits; items past the first 4096 are not sent.
            int n = Math.Min(items.Count, 4096);
            w.U16((ushort)n);
            for (int i = 0; i < n; i++) items[i].Write(w);
        }
        public static System.Collections.Generic.List<WsItem> ReadItems(ref PReader r)
        {
            // Reads exactly the count WriteItems wrote, each item in WsItem.Write's field order.
            int n = r.U16();
            var list = new System.Collections.Generic.List<WsItem>(n);
            for (int i = 0; i < n; i++) list.Add(WsItem.Read(ref r));
            return list;
        }

        /// <summary>
        /// Record and unit separator control characters; Clean strips every char below 32, so
        /// neither can appear inside a title.
        /// </summary>
        public const char EntrySep = '\u001e', FieldSep = '\u001f';
        public static string Clean(string s)
        {
            // Null gives an empty string, and control characters such as tab and newline are
            // dropped.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s) if (c >= 32) sb.Append(c);
            return sb.ToString();
        }
        public const int MetaTitleChars = 60;
        public static string PackMeta(System.Collections.Generic.IList<WsItem> items, int maxBytes, out int included)
        {
            var sb = new System.Text.StringBuilder();
            included = 0;
            int n = 0;
            foreach (var it in items)
            {
                if (it == null || it.Id == 0ul) continue;
                string t = Clean(it.Title);
                // Titles are cut to 60 chars, or 59 if char 59 starts a surrogate pair, so no half
                // pair is left at the end.
                if (t.Length > MetaTitleChars) t = t.Substring(0, char.IsHighSurrogate(t[59]) ? 59 : MetaTitleChars);
                // Entry layout is id, kinds byte, map count and title joined by FieldSep; every
                // entry after the first starts with EntrySep, which counts toward the byte budget.
                string e = (sb.Length > 0 ? EntrySep.ToString() : "") + it.Id + FieldSep + ((byte)it.Kinds) + FieldSep + it.Maps + FieldSep + t;
                int b = Encoding.UTF8.GetByteCount(e);
                // Packing stops at the first entry that would exceed maxBytes, so later smaller
                // entries are not tried; included reports how many id-bearing items made it in.
                if (n + b > maxBytes) break;
                sb.Append(e); n += b; included++;
            }
            return sb.ToString();
        }
        public static System.Collections.Generic.List<WsItem> UnpackMeta(string s)
        {
            var outp = new System.Collections.Generic.List<WsItem>();
            if (string.IsNullOrEmpty(s)) return outp;
            foreach (var part in s.Split(EntrySep))
            {
                var f = part.Split(FieldSep);
                ulong id;
                // Malformed entries and id 0 are dropped; an unparsable kinds or map count becomes
                // 0, since TryParse zeroes its output on failure.
                if (f.Length < 4 || !ulong.TryParse(f[0], out id) || id == 0) continue;
                byte k;  byte.TryParse(f[1], out k);
                byte m;  byte.TryParse(f[2], out m);
                outp.Add(new WsItem { Id = id, Kinds = (WsKind)k, Maps = m, Title = f[3] });
            }
            return outp;
        }
        /// <summary>
        /// Packs one map as the id, FieldSep, then the cleaned title cut to 60 chars.
        /// </summary>
        public static string PackMap(ulong id, string title) { return id + FieldSep.ToString() + (Clean(title).Length > MetaTitleChars ? Clean(title).Substring(0, MetaTitleChars) : Clean(title)); }
        public static void UnpackMap(string s, out ulong id, out string title)
        {
            id = 0; title = "";
            if (string.IsNullOrEmpty(s)) return;
            var f = s.Split(FieldSep);
            // A bad id leaves 0, and a string without a separator leaves the title empty.
            ulong.TryParse(f[0], out id);
            if (f.Length > 1) title = f[1];
        }
    }
}
