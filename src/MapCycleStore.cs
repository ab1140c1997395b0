using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ValsaVan.Net;

namespace ValsaVan
{
    /// <summary>Named map cycles stored next to the config. One tab-separated file per cycle;
    /// lines are map / mode / night / workshop id / mod title.</summary>
    public static class MapCycleStore
    {
        /// <summary>
        /// The folder sits under the config folder, or under the working directory when no config
        /// folder is set.
        /// </summary>
        public static string Dir => Path.Combine(ValsaVanPlugin.ConfigDir ?? ".", "ValsaVan_MapCycles");

        /// <summary>
        /// Keeps only letters, digits, space, '-' and '_', so no path separator or dot reaches the
        /// file name. The result is trimmed, cut to 48 characters with no trailing space, and becomes "Default" when
        /// nothing is left. Names that differ only in dropped characters share one file.
        /// </summary>
        public static string SafeName(string name)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in name ?? string.Empty)
                if (char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_') sb.Append(c);
            string s = sb.ToString().Trim();
            if (s.Length > 48) s = s.Substring(0, 48).TrimEnd();
            return s.Length == 0 ? "Default" : s;
        }

        public static List<string> Names()
        {
            try
            {
                return Directory.Exists(Dir)
                    ? Directory.GetFiles(Dir, "*.txt").Select(Path.GetFileNameWithoutExtension)
                        .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList()
                    : new List<string>();
            }
            catch (Exception e) { ValsaVanPlugin.Log.LogError("Listing map cycles: " + e.Message); return new List<string>(); }
        }

        public static bool Save(string name, List<CycleEntry> cycle)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                List<string> lines = new List<string>();
                // Load skips this line because it starts with '#'.
                lines.Add("# ValsaVan map cycle - map<TAB>mode<TAB>night(0/1)<TAB>workshopId<TAB>modTitle");
                foreach (CycleEntry e in cycle)
                    lines.Add(string.Join("\t", Clean(e.Map), Clean(e.Mode), e.Night ? "1" : "0",
                        e.Workshop.ToString(), Clean(e.ModTitle)));
                File.WriteAllLines(Path.Combine(Dir, SafeName(name) + ".txt"),
                    lines.ToArray(), new UTF8Encoding(false));
                return true;
            }
            catch (Exception e) { ValsaVanPlugin.Log.LogError("Saving map cycle: " + e.Message); return false; }
        }

        public static List<CycleEntry> Load(string name)
        {
            List<CycleEntry> list = new List<CycleEntry>();
            try
            {
                string path = Path.Combine(Dir, SafeName(name) + ".txt");
                if (!File.Exists(path)) return list;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                    string[] p = line.Split('\t');
                    // A row needs at least map and mode. A missing night column reads as false,
                    // and an unparsable workshop id leaves 0.
                    if (p.Length < 2) continue;
                    CycleEntry ce = new CycleEntry { Map = p[0], Mode = p[1], Night = p.Length > 2 && p[2] == "1" };
                    if (p.Length > 3) ulong.TryParse(p[3], out ce.Workshop);
                    if (p.Length > 4) ce.ModTitle = p[4];
                    // When the map is still in the library, its workshop id and mod title win.
                    MapEntryData m = NetSession.FindMap(ce.Map);
                    if (m != null) { ce.Workshop = NetSession.WorkshopOf(m); ce.ModTitle = NetSession.ModTitleOf(m); }
                    list.Add(ce);
                }
            }
            catch (Exception e) { ValsaVanPlugin.Log.LogError("Loading map cycle: " + e.Message); }
            return list;
        }

        /// <summary>
        /// Tabs and line breaks become spaces, so one field can never split a row or start a new
        /// one.
        /// </summary>
        private static string Clean(string s) => (s ?? string.Empty).Replace("\t", " ")
            .Replace("\r", " ").Replace("\n", " ");
    }
}
