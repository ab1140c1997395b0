using System;
using UnityEngine;

namespace ValsaVan.Sync
{

    /// <summary>
    /// The game's own wave respawn, replayed for the local player on a client.
    /// </summary>
    public static class PlayerSpawn
    {

        public static void ClientWave(GameModeBase mode, int team, bool ignoreDeadTime)
        {
            Actor a = LocalPlayer.actor;
            if (a == null || a.controller == null) return;
            bool hasSpawn = ActorManager.TeamHasAnySpawnPoint(team);
            // The wave decision is left to AutoSpawnCore, using the time since this player died
            // and whether the team has any spawn point at all.
            if (!AutoSpawnCore.ClientWaveDue(team, a.team, a.IsReadyToSpawn(), ignoreDeadTime,
                                             Time.time - a.deathTimestamp, hasSpawn)) return;

            SpawnPoint sp = a.controller.SelectedSpawnPoint();
            if (sp == null) return;
            // The player spawns with an identity rotation, so the spawn point's orientation is not
            // used.
            a.SpawnAt(sp.GetSpawnPosition(), Quaternion.identity, null);
            // The game mode is told about the spawn as if the squad had respawned normally, and
            // only when a mode is present.
            if (mode != null) mode.OnSquadSpawned(LocalPlayer.squad);
        }

        /// <summary>
        /// Called when the player fell out of the map: picks a spawn point, preferring the one the player had
        /// selected, and re-selects it so the respawn logic keeps working.
        /// </summary>
        public static SpawnPoint EnsureSpawnPoint(Vector3 fellAt)
        {
            SpawnPoint[] points = ActorManager.instance != null ? ActorManager.instance.spawnPoints : null;
            if (points == null || points.Length == 0 || MinimapUi.instance == null) return null;

            SpawnPoint remembered = MinimapUi.instance.selectedSpawnPoint;
            int[] owners = new int[points.Length];
            bool[] frontLine = new bool[points.Length];
            float[] distances = new float[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                SpawnPoint sp = points[i];
                // Null entries get owner -2 and a maximum distance, so they stay in the arrays,
                // indices still line up with points, and they are never the nearest.
                owners[i] = sp != null ? sp.owner : -2;   // -2 = no slot
                frontLine[i] = sp != null && sp.IsFrontLine();
                distances[i] = sp != null ? (sp.transform.position - fellAt).sqrMagnitude : float.MaxValue;
            }
            int chosen = AutoSpawnCore.ChooseSpawnPoint(
                remembered != null ? Array.IndexOf(points, remembered) : -1,
                owners, frontLine, distances, GameManager.PlayerTeam());
            if (chosen < 0) return null;

            // The spawn point is re-selected only when it changed, so the minimap selection
            // matches what the respawn logic will use.
            if (points[chosen] != remembered) MinimapUi.SelectSpawnPoint(points[chosen]);
            return points[chosen];
        }
    }
}
