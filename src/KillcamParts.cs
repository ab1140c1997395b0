using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValsaVan
{
    /// <summary>Small decisions behind the killcam: moved parts, wrapped offsets, effect ages and
    /// last-player-death priority.</summary>
    public static class KillcamParts
    {
        /// <summary>A part that left its rest pose took part in the kill; one still at rest did not.</summary>
        public static bool PartMoved(Vector3 pos, Vector3 restPos, Quaternion rot, Quaternion restRot)
            => (pos - restPos).sqrMagnitude > 0.000001f || Quaternion.Angle(rot, restRot) > 0.25f;

        /// <summary>Wraps both components into [0,1).</summary>
        public static Vector2 Wrap01(Vector2 v)
            => new Vector2(v.x - (float)Math.Floor(v.x), v.y - (float)Math.Floor(v.y));

        /// <summary>How long a clone of a source effect has been playing: its time divided by the
        /// simulation speed, capped at the seconds elapsed since the last scan.</summary>
        public static float EffectAge(float psTime, float simulationSpeed, float sinceLastScan)
            => Math.Max(0f, Math.Min(psTime / Math.Max(0.01f, simulationSpeed), sinceLastScan));

        /// <summary>In Last Stand, when every player is down, the round's last player death outranks
        /// the final bot kill.</summary>
        public static bool UseLastPlayerDeath(bool lastStandMode, bool allPlayersDown, bool havePlayerDeath)
            => lastStandMode && allPlayersDown && havePlayerDeath;
    }

    /// <summary>When an actor was present in the round, as play-time intervals, so a death can be
    /// looked up at its own play time; an interval stays open until ended.</summary>
    public sealed class PresenceTimeline
    {
        private readonly List<float> _start = new List<float>();
        private readonly List<float> _end = new List<float>();

        public bool Open { get; private set; }
        public int Intervals { get { return _start.Count; } }

        public void Begin(float since)
        {
            // Begin while already open is ignored, so intervals never overlap.
            if (Open) return;
            _start.Add(since);
            // An open interval ends at infinity, so any later time counts as present.
            _end.Add(float.PositiveInfinity);
            Open = true;
        }

        public void End(float t)
        {
            if (!Open) return;
            int i = _end.Count - 1;
            // An end before the start is lifted to the start. That yields an empty interval,
            // because the test is half-open.
            _end[i] = Math.Max(t, _start[i]);
            Open = false;
        }

        /// <summary>Present at play time t.</summary>
        public bool PresentAt(float t)
        {
            // Intervals are half-open: present at the start, absent at the end.
            for (int i = 0; i < _start.Count; i++) if (t >= _start[i] && t < _end[i]) return true;
            return false;
        }

        /// <summary>Drop intervals that ended before the given play time.</summary>
        public void Trim(float before)
        {
            // Iterating backwards keeps the indices valid while removing. An open interval ends at
            // infinity and is never trimmed.
            for (int i = _start.Count - 1; i >= 0; i--)
                if (_end[i] < before) { _start.RemoveAt(i); _end.RemoveAt(i); }
        }
    }

    /// <summary>Last-player-dies end of a round.</summary>
    public static class LastStandCore
    {
        /// <summary>applies = the mode eliminates players. !gameOver keeps it from racing a round
        /// that ended by other means.</summary>
        public static bool ShouldEnd(bool applies, bool host, bool anyEverAlive,
            int alive, int total, bool ended, bool gameOver)
            => applies && host && !ended && !gameOver && total > 0 && anyEverAlive && alive == 0;
    }

    /// <summary>Decisions behind SPAWNING: auto spawn and the client half of the host's wave.</summary>
    public static class AutoSpawnCore
    {
        /// <summary>Stay on the selected point while the team still owns it; otherwise the first
        /// owned front-line point; otherwise the owned point with the smallest distance.</summary>
        public static int ChooseSpawnPoint(int selected, int[] owner, bool[] frontLine, float[] distance, int team)
        {
            // owner, frontLine and distance are indexed together and must have the same length.
            if (selected >= 0 && selected < owner.Length && owner[selected] == team) return selected;
            for (int i = 0; i < owner.Length; i++)
                if (owner[i] == team && frontLine[i]) return i;
            // A strict '<' keeps the lowest index among equal distances. The method returns -1
            // when the team owns no point.
            int best = -1;
            for (int i = 0; i < owner.Length; i++)
                if (owner[i] == team && (best < 0 || distance[i] < distance[best])) best = i;
            return best;
        }

        /// <summary>
        /// The player must be dead for more than 6 s unless dead time is ignored.
        /// </summary>
        public static bool ClientWaveDue(int waveTeam, int myTeam, bool readyToSpawn,
            bool ignoreDeadTime, float deadFor, bool teamHasSpawnPoint)
            => waveTeam == myTeam && readyToSpawn && (ignoreDeadTime || deadFor > 6f) && teamHasSpawnPoint;

        /// <summary>Auto spawn's own timer: after the delay the player is deployed, waiting for a
        /// killcam still playing when the rules say so.</summary>
        public static bool ShouldDeploy(SpawnRules r, bool personalUse, float secondsDead,
            bool killcamPlaying, bool loadoutHasBeenOpen, bool alreadyAccepted, bool gameOver)
            => r.Auto && personalUse && !gameOver && loadoutHasBeenOpen && !alreadyAccepted
               && secondsDead >= Math.Max(1f, r.Delay) && !(r.AfterKillcam && killcamPlaying);
    }
}
