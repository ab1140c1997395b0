/*
 * Play history kept as a count per map and a newest-first list of recent maps, held to 12 entries,
 * saved to and loaded from a line-based text format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ValsaVan.Net
{
    /// <summary>Persisted play history: per-map play counts plus the recent run
    /// used by the no-repeat rule.</summary>
    public sealed class VoteStats
    {
        public readonly Dictionary<string, int> Plays = new Dictionary<string, int>();
        public readonly List<string> Recent = new List<string>();     // newest first

        public void Played(string map)
        {
            if (string.IsNullOrEmpty(map)) return;
            int c; Plays[map] = Plays.TryGetValue(map, out c) ? c + 1 : 1;
            // A replayed map moves to the front instead of appearing twice.
            Recent.Remove(map);
            Recent.Insert(0, map);
            while (Recent.Count > 12) Recent.RemoveAt(Recent.Count - 1);
        }

        /// <summary>
        /// Separator characters become spaces so a name can't split a line or field. The saved name
        /// may then differ from its dictionary key.
        /// </summary>
        static string Clean(string n) { return (n ?? string.Empty).Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ').Replace((char)0x1F, ' '); }

        public string Save()
        {
            StringBuilder sb = new StringBuilder();
            // The format is one tab-separated "recent" line with names joined by 0x1F, followed by
            // one "plays", name, count line per map.
            sb.Append("recent\t").Append(string.Join("\x1F", Recent.Select(Clean).ToArray())).Append('\n');
            foreach (var kv in Plays) sb.Append("plays\t").Append(Clean(kv.Key)).Append('\t').Append(kv.Value).Append('\n');
            return sb.ToString();
        }

        public static VoteStats Load(string text)
        {
            VoteStats s = new VoteStats();
            foreach (string line in (text ?? string.Empty).Split('\n'))
            {
                string[] f = line.Split('\t');
                // Malformed lines are skipped. Repeated "recent" lines append, a later "plays"
                // line for a name overwrites an earlier one, and negative or unparsable counts are
                // dropped.
                if (f.Length < 2) continue;
                if (f[0] == "recent") s.Recent.AddRange(f[1].Split(new[] { (char)0x1F }, StringSplitOptions.RemoveEmptyEntries));
                else if (f.Length >= 3 && f[0] == "plays")
                {
                    int n; if (int.TryParse(f[2], out n) && n >= 0) s.Plays[f[1]] = n;
                }
            }
            return s;
        }
    }
}
