using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValsaVan.Net;

namespace ValsaVan.UI
{
    /// <summary>
    /// Draws VoteManager.View the same way in the in-game vote panel and on the lobby's VOTE
    /// tab. It only shows the snapshot: what a click does is the caller's choice.
    /// </summary>
    public static class VoteUi
    {
        static readonly Color WinC = new Color(0.10f, 0.35f, 0.12f, 0.95f);
        // The names the host sees in HOST GAME > VOTING, indexed by VoteWhat and VoteTie.
        static readonly string[] WhatNames = { "OFF", "MAP", "GAME MODE", "MAP & MODE", "MAP + MODE PAIRS" };
        static readonly string[] TieNames = { "RUNOFF VOTE", "RANDOM", "HOST DECIDES", "FIRST LISTED" };

        /// <summary>One line: which vote, its stage, the time left and how many have voted.</summary>
        public static string Header(VoteSnapshot v, VoteRules r, float secondsLeft)
        {
            if (v == null || v.Stage == VoteStage.Idle)
                return r != null && r.On ? "NO VOTE RUNNING" : "VOTING IS OFF";
            string kind = v.Kind == VoteKind.Lobby ? "LOBBY VOTE"
                        : v.Kind == VoteKind.EndOfMatch ? "END OF MATCH VOTE"
                        : v.Kind == VoteKind.RockTheVote ? "ROCK THE VOTE"
                        : "VOTE";
            string stage = v.Stage == VoteStage.Runoff ? "RUNOFF"
                         : v.Stage == VoteStage.HostPick ? "TIE - THE HOST PICKS"
                         : v.Stage == VoteStage.Decided ? "DECIDED"
                         : "OPEN";
            string line = kind + "  -  " + stage;
            // Time and turnout only mean something while votes are still taken.
            if (v.Active)
                line += "  -  " + Mathf.CeilToInt(Mathf.Max(0f, secondsLeft)) + " s LEFT  -  " + v.Voted + "/" + v.Eligible + " VOTED";
            return line;
        }

        /// <summary>One line summing up the host's voting rules.</summary>
        public static string RulesLine(VoteRules r)
        {
            if (r == null || !r.On) return "Voting is off in this lobby.";
            List<string> parts = new List<string>();
            parts.Add("VOTE ON " + WhatNames[Mathf.Clamp((int)r.What, 0, WhatNames.Length - 1)]);
            // Lobby and end-of-match votes can each be off; with both off only RTV starts a vote.
            string when = r.InLobby && r.AtEnd ? "IN LOBBY & AT MATCH END" : r.InLobby ? "IN LOBBY" : r.AtEnd ? "AT MATCH END" : "ONLY BY RTV";
            parts.Add(when);
            parts.Add(r.Seconds + " s");
            if (r.IsCombined || r.HasMapBallot) parts.Add(r.MapChoices + " MAPS");
            if (r.HasModeBallot) parts.Add(r.ModeChoices + " MODES");
            parts.Add("TIE: " + TieNames[Mathf.Clamp((int)r.Tie, 0, TieNames.Length - 1)]);
            if (r.LiveResults) parts.Add("LIVE RESULTS");
            if (r.ChangeVote) parts.Add("CHANGE VOTE");
            if (r.EndEarly) parts.Add("ENDS EARLY");
            if (r.Nominations > 0) parts.Add("NOMINATE " + r.Nominations);
            if (r.Rtv) parts.Add("RTV " + r.RtvPercent + " %");
            if (r.OnlyShared) parts.Add("ONLY MAPS ALL HAVE");
            return string.Join("  |  ", parts.ToArray());
        }

        /// <summary>
        /// Rebuilds the list with one clickable row per candidate of ballot number ballot. A
        /// click calls pick(ballot, index).
        /// </summary>
        public static void FillBallot(ScrollList list, VoteSnapshot v, int ballot, float rowHeight, int fontSize, Action<int, int> pick)
        {
            if (list == null) return;
            list.Clear();
            if (v == null || ballot < 0 || ballot >= v.Ballots.Count) return;
            VoteBallot b = v.Ballots[ballot];
            int mine = ballot < v.Mine.Count ? v.Mine[ballot] : -1;
            // Counts arrive as zeros while they are hidden. The host shows them with live results,
            // when the host picks a tie, and once decided; the same rule applies here.
            bool counts = v.LiveResults || v.Stage == VoteStage.HostPick || v.Stage == VoteStage.Decided;
            int total = b.Cands.Sum(c => c.Votes);
            int small = Mathf.Max(10, fontSize - 4);

            for (int i = 0; i < b.Cands.Count; i++)
            {
                VoteCandidate c = b.Cands[i];
                int idx = i;
                bool won = b.Winner == i, chosen = mine == i, blocked = c.Is(CandFlags.Blocked);

                RectTransform row = list.AddRow(rowHeight);
                Image bg = UiKit.Bg(row, won ? WinC : chosen ? UiKit.SelC : UiKit.RowC, true);
                Button btn = row.gameObject.AddComponent<Button>();
                btn.targetGraphic = bg;
                // The host refuses votes for a blocked option, so its row does not take clicks.
                btn.interactable = v.Active && !blocked;
                if (pick != null) btn.onClick.AddListener(() => pick(ballot, idx));

                string title = (i + 1) + ".  " + c.Title(b.Type) +
                               (won ? "  <color=#73FF73>WINNER</color>" : "") +
                               (chosen ? "  <color=#FFCC40>YOUR VOTE</color>" : "");
                UiKit.Label(row, title, fontSize, TextAnchor.MiddleLeft, blocked ? UiKit.Dim : Color.white, FontStyle.Bold,
                            0.02f, 0.45f, counts ? 0.80f : 0.98f, 1f);
                UiKit.Label(row, Details(b.Type, c), small, TextAnchor.MiddleLeft, UiKit.Dim, FontStyle.Normal, 0.02f, 0.02f, 0.98f, 0.48f);
                if (!counts) continue;
                UiKit.Label(row, c.Votes == 1 ? "1 vote" : c.Votes + " votes", fontSize, TextAnchor.MiddleRight, UiKit.Gold, FontStyle.Bold,
                            0.80f, 0.45f, 0.98f, 1f);
                // A thin bar along the bottom edge shows the option's share of all votes.
                if (total > 0 && c.Votes > 0)
                    UiKit.Bg(UiKit.Rect(row, "Share", 0f, 0f, (float)c.Votes / total, 0.06f), UiKit.Gold, false);
            }
        }

        /// <summary>The small second line of a row: where the option comes from and who cannot play it.</summary>
        static string Details(BallotType type, VoteCandidate c)
        {
            List<string> parts = new List<string>();
            if (c.Is(CandFlags.Nominated)) parts.Add("nominated" + (c.NominatedBy.Length > 0 ? " by " + c.NominatedBy : ""));
            if (c.Is(CandFlags.Workshop) || c.Workshop != 0) parts.Add("<color=#7FB2FF>[WORKSHOP]" + (c.ModTitle.Length > 0 ? " " + c.ModTitle : "") + "</color>");
            if (c.Is(CandFlags.Recent)) parts.Add("played recently");
            // Mode ballots and the random pick name no map to check, as ReportMissing does.
            if (type != BallotType.Mode && !c.Is(CandFlags.RandomPick) && c.Map.Length > 0 && NetSession.FindMap(c.Map) == null)
                parts.Add("<color=#FF6152>you don't have this map</color>");
            if (c.Missing > 0) parts.Add("<color=#FFB84D>" + c.Missing + (c.Missing == 1 ? " player lacks" : " players lack") + " the map</color>");
            if (c.Is(CandFlags.Blocked)) parts.Add("<color=#FF6152>BLOCKED - not everyone has it</color>");
            return string.Join("   ", parts.ToArray());
        }
    }
}
