using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValsaVan
{
    /// <summary>Pure decisions behind the killcam: whether it shows, its timing, which view it
    /// uses, where its camera sits, and which bones of a skeleton it drives.</summary>
    public static class KillcamCore
    {
        /// <summary>The whole server-side decision: YOUR killer unless they were you, and only when
        /// recorded; bot and vehicle kills each toggleable.</summary>
        public static bool ShouldShow(KillcamRules r, bool personalOn, bool hasKiller,
            bool killerIsVictim, bool killerIsBot, bool killerInVehicle, bool killerRecorded)
            => r.On && personalOn && hasKiller && !killerIsVictim && killerRecorded
               && (r.Bots || !killerIsBot) && (r.Vehicles || !killerInVehicle);

        /// <summary>Seconds the client must buffer so the whole window can play once the host says
        /// who and when.</summary>
        public static float BufferSeconds(KillcamRules r) => r.Length + Math.Max(0.5f, r.Delay);

        /// <summary>Play time at which the kill itself happens, given how long ago it did.</summary>
        public static float KillMoment(float duration, float secondsSinceKill)
            => duration - secondsSinceKill;

        /// <summary>Slow-mo covers the Slowmo seconds before the kill and 0.4 s after it, at the
        /// configured fraction of normal speed.</summary>
        public static float TimeScale(KillcamRules r, float t, float kill)
        {
            // Example: Slowmo 1 with the kill at 5.5 s plays 4.5..5.9 s at SlowPercent/100. With
            // SlowPercent 35 that is 0.35.
            bool slow = r.Slowmo > 0f && t >= kill - r.Slowmo && t <= kill + 0.4f;
            return slow ? r.SlowPercent / 100f : 1f;
        }

        /// <summary>
        /// When both sides leave it to the player's choice, killer's eyes is used.
        /// </summary>
        public static KillcamView Resolve(KillcamView host, KillcamView personal)
            => host == KillcamView.PlayersChoice
               ? (personal == KillcamView.PlayersChoice ? KillcamView.KillersEyes : personal) : host;

        /// <summary>"Killer's eyes" is unavailable when the killer sat in an enclosed seat; the
        /// cinematic view is used instead.</summary>
        public static KillcamView EffectiveView(KillcamView chosen, bool killerInEnclosedSeat)
            => chosen == KillcamView.KillersEyes && killerInEnclosedSeat ? KillcamView.Cinematic : chosen;

        /// <summary>Killer's eyes is the only first-person view.</summary>
        public static bool FirstPerson(KillcamView view) => view == KillcamView.KillersEyes;

        /// <summary>Over-the-shoulder camera: behind the head along the aim (pulled in to the free
        /// clearance), raised and offset to the right.</summary>
        public static Vector3 ShoulderPosition(Vector3 head, Vector3 aim, float clear)
        {
            // A near-zero aim falls back to world forward.
            Vector3 forward = aim.sqrMagnitude > 1e-6f ? aim.normalized : Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            // Aim straight up or down makes the cross product vanish, so world right is used
            // instead.
            right = right.sqrMagnitude > 1e-6f ? right.normalized : Vector3.right;
            // Stays 0.2 inside the free clearance, held to 0.3..2.6. A clearance of 1 gives 0.8.
            float back = Math.Max(0.3f, Math.Min(2.6f, clear - 0.2f));
            return head - forward * back + Vector3.up * 0.45f + right * 0.55f;
        }

        /// <summary>Cinematic camera: to the side of the killer–victim midpoint, sweeping from −25°
        /// to +25° as sweep01 runs 0..1, further out and higher the further apart they are.</summary>
        public static Vector3 CinematicPosition(Vector3 killer, Vector3 victim, float sweep01)
        {
            Vector3 flat = victim - killer;
            flat.y = 0f;
            float dist = flat.magnitude;
            // Killer and victim at the same ground spot fall back to world forward.
            Vector3 along = dist > 0.001f ? flat / dist : Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, along);
            // Example: 10 m apart gives 0.6·10 + 3 = 9. The radius is held to 4..40.
            float radius = Math.Max(4f, Math.Min(40f, dist * 0.6f + 3f));
            double angle = (-25d + 50d * Math.Max(0f, Math.Min(1f, sweep01))) * Math.PI / 180d;
            Vector3 dir = side * (float)Math.Cos(angle) + along * (float)Math.Sin(angle);
            // The height is at least 1.5, or 30% of the radius. A radius of 9 gives 2.7.
            return (killer + victim) * 0.5f + dir * radius + Vector3.up * Math.Max(1.5f, radius * 0.3f);
        }

        /// <summary>The wanted bones plus every ancestor up to (not including) the root, parents
        /// before children; bones that never reach the root are skipped.</summary>
        public static int[] SkeletonSet(int[] parent, int root, IEnumerable<int> wanted)
        {
            List<int> order = new List<int>();
            HashSet<int> taken = new HashSet<int>();
            List<int> chain = new List<int>();
            foreach (int bone in wanted)
            {
                // Out-of-range and already taken bones are skipped. Bones that share ancestors add
                // only the part of the chain not yet taken.
                if (bone < 0 || bone >= parent.Length || taken.Contains(bone)) continue;
                chain.Clear();
                int cur = bone, guard = 0;
                // The guard ends the walk on a parent cycle. cur < 0 means the top was reached
                // without meeting root, and such bones are skipped.
                for (; cur >= 0 && cur != root && guard++ <= parent.Length; cur = parent[cur]) chain.Add(cur);
                if (cur != root) continue;
                // The chain was collected child-first, so walking it backwards emits parents
                // first.
                for (int i = chain.Count - 1; i >= 0; i--)
                    if (taken.Add(chain[i])) order.Add(chain[i]);
            }
            return order.ToArray();
        }

        /// <summary>Indices sorted by depth in the hierarchy, then by index, so every parent comes
        /// before its children.</summary>
        public static int[] ParentFirstOrder(int[] parents)
        {
            int n = parents.Length;
            int[] depth = new int[n];
            for (int i = 0; i < n; i++)
            {
                int d = 0, p = parents[i], guard = 0;
                // Depth counts ancestors until a parent is negative or out of range. The guard
                // bounds the walk when parents form a cycle.
                for (; p >= 0 && p < n && guard++ < n; p = parents[p]) d++;
                depth[i] = d;
            }
            int[] order = new int[n];
            for (int i = 0; i < n; i++) order[i] = i;
            // Ties break by index, so the order is deterministic.
            Array.Sort(order, (a, b) => depth[a] != depth[b] ? depth[a].CompareTo(depth[b]) : a.CompareTo(b));
            return order;
        }
    }
}
