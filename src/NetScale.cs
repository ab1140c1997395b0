using System;
using System.Collections.Generic;
using UnityEngine;
using ValsaVan.Net;

namespace ValsaVan
{
    /// <summary>Sizing and pacing of the host's traffic for large lobbies: player caps, per-recipient
    /// bandwidth budgets, distance weighting, the send scheduler and ping tables.</summary>
    public static class NetScale
    {
        public const int SteamLobbyMax = 250;
        public const int MinPlayers = 2;
        public const int ActorEntryBytes = 29;
        public const int VehicleEntryBytes = 34;
        public const int PacketOverheadBytes = 14;
        public const int ActorCostBytes = 30;
        public const int VehicleCostBytes = 35;
        public const int ActorsPerPacket = 36;
        public const int VehiclesPerPacket = 30;
        public const int MinBudgetBps = 2048;
        public const int BacklogBytes = 65536;
        public const float PlayerFlushInterval = 0.25f;

        /// <summary>Never below the players already in, never below two, never above the lobby limit.</summary>
        public static int ClampMaxPlayers(int n, int currentPlayers = 0)
            => Mathf.Clamp(n, Math.Max(MinPlayers, Math.Min(currentPlayers, SteamLobbyMax)), SteamLobbyMax);

        /// <summary>Bytes per second for one recipient: the host upload shared out, capped per player
        /// and by 80% of the measured send rate, halved under a backlog, never below the minimum.</summary>
        public static int RecipientBudgetBps(int recipients, float hostUploadMbps, int playerCapKBps, int measuredSendRateBps, int pendingBytes)
        {
            // Converts Mbps to bytes per second, with a floor of 0.1 Mbps. 10 Mbps gives 1,250,000
            // B/s.
            double upload = Math.Max(0.1, hostUploadMbps) * 1e6 / 8d;
            // With no recipients the upload is not shared out. Example: 10 Mbps over 50 recipients
            // gives 25,000 B/s. A 16 KB/s cap lowers that to 16,384.
            double budget = Math.Min(recipients <= 0 ? double.MaxValue : upload / recipients, Math.Max(1, playerCapKBps) * 1024d);
            // A measured rate of 15,000 B/s caps the budget at 12,000.
            if (measuredSendRateBps > 0) budget = Math.Min(budget, measuredSendRateBps * 0.8);
            if (pendingBytes > BacklogBytes) budget *= 0.5;
            // The result is floored to whole bytes and never falls below 2048, even when the caps
            // ask for less.
            return (int)Math.Max(MinBudgetBps, Math.Floor(budget));
        }

        /// <summary>Update weight by distance: full when near, half in the middle band, 1/farDivisor beyond.</summary>
        public static float Weight(float distance, float near, float mid, int farDivisor)
        {
            if (distance < near) return 1f;
            // When mid is not above near, the middle band is empty.
            if (distance < Math.Max(near, mid)) return 0.5f;
            return 1f / Math.Max(1, farDivisor);
        }

        /// <summary>Adds each candidate's weight to its accumulator (capped at 1000); those that reach
        /// one are due, highest first, and are chosen while they fit the byte budget, which resets
        /// their accumulator. Returns the bytes chosen.</summary>
        public static int Schedule(List<SchedCand> cands, Dictionary<int, float> acc, int budgetBytes, List<int> chosen, List<int> due)
        {
            chosen.Clear();
            due.Clear();
            for (int i = 0; i < cands.Count; i++)
            {
                SchedCand c = cands[i];
                float prev;
                float a = (acc.TryGetValue(c.Key, out prev) ? prev : 0f) + c.Weight;
                // The cap keeps a candidate that is starved for many rounds from growing without
                // bound.
                if (a > 1000f) a = 1000f;
                acc[c.Key] = a;
                // A tolerance for float sums: ten weights of 0.1 may add to just under 1.
                if (a >= 0.9999f) due.Add(i);
            }
            due.Sort((x, y) =>
            {
                // The largest accumulator goes first. Equal ones order by key, so the result is
                // deterministic.
                int byAcc = acc[cands[y].Key].CompareTo(acc[cands[x].Key]);
                return byAcc != 0 ? byAcc : cands[x].Key.CompareTo(cands[y].Key);
            });
            int used = 0;
            // Greedy fill: an item too big to fit is passed over, and smaller later ones may still
            // fit. Unchosen items keep their accumulator for the next round.
            foreach (int i in due)
                if (used + cands[i].Size <= budgetBytes)
                {
                    used += cands[i].Size;
                    chosen.Add(i);
                    acc[cands[i].Key] = 0f;
                }
            return used;
        }

        /// <summary>Lowest id from 1 below botBase not in use; 0 when none is free.</summary>
        public static ushort FreePlayerId(ICollection<ushort> inUse, ushort botBase)
        {
            // Id 0 is never handed out, because it signals that none is free.
            for (int i = 1; i < botBase; i++)
                if (!inUse.Contains((ushort)i)) return (ushort)i;
            return 0;
        }

        /// <summary>Seconds between game-state sends: the rate (1..20 Hz) scaled down beyond 64 recipients.</summary>
        public static float GameStateInterval(float rateHz, int recipients)
            => 1f / Mathf.Max(1f, Mathf.Clamp(rateHz, 1f, 20f) * Mathf.Min(1f, 64f / Mathf.Max(1, recipients)));

        /// <summary>
        /// 100 players gives 2 s and 250 gives 5 s. The interval stays within 2..5 s.
        /// </summary>
        public static float PingInterval(int players) => Mathf.Clamp(players / 50f, 2f, 5f);

        /// <summary>
        /// 100 players gives 0.4 s. The interval stays within 0.2..1 s.
        /// </summary>
        public static float VoteBroadcastInterval(int players) => Mathf.Clamp(players * 0.004f, 0.2f, 1f);

        public static void WritePings(PWriter w, IList<RvPlayer> players)
        {
            // The count field is 16-bit, so at most 65,535 rows are written.
            int n = Math.Min(players.Count, 65535);
            w.U16((ushort)n);
            for (int i = 0; i < n; i++)
            {
                w.I32(players[i].Conn);
                // Ping is clamped to fit an unsigned 16-bit field.
                w.U16((ushort)Mathf.Clamp(players[i].Ping, 0, 65535));
            }
        }

        /// <summary>Applies a ping table to the known players; returns how many were matched.</summary>
        public static int ReadPings(ref PReader r, IList<RvPlayer> players)
        {
            int n = r.U16();
            int matched = 0;
            for (int i = 0; i < n; i++)
            {
                int conn = r.I32();
                int ping = r.U16();
                // A connection not found still has its row consumed, so the reader stays aligned
                // with the writer.
                for (int j = 0; j < players.Count; j++)
                    if (players[j].Conn == conn)
                    {
                        players[j].Ping = ping;
                        matched++;
                        break;
                    }
            }
            return matched;
        }
    }
}
