using UnityEngine;
using ValsaVan.Net;

namespace ValsaVan.Sync
{
    // Reopens the loadout screen when the player dies and actually puts the player somewhere.
    public static class AutoSpawn
    {
        static float _diedAt = -1;
        static bool _shownDeploy;

        public static void Reset() { _diedAt = -1; _shownDeploy = false; }

        internal static void Tick()
        {
            NetSession s = NetSession.I;
            FpsActorController fac = FpsActorController.instance;
            if (s == null || s.Phase != Phase.InGame || !s.MatchGo || fac == null || fac.actor == null)
            {
                _diedAt = -1;
                return;
            }
            if (!fac.actor.dead)
            {
                _diedAt = -1;
                _shownDeploy = false;
                return;
            }
            // Last Stand modes end the match on the last player's death and show their own game-over
            // screen, so they never redeploy here.
            if (LastStand.Applies(GameModeBase.activeGameMode))
            {
                _diedAt = -1;
                return;
            }

            // The death time is stamped once per death, so the delay passed to ShouldDeploy
            // measures seconds since the body went down.
            if (_diedAt < 0) _diedAt = Time.time;

            if (!AutoSpawnCore.ShouldDeploy(ModeOptionsCore.Spawn(s.Current != null ? s.Current.Options : null),
                    Cfg.AutoSpawnUse.Value, Time.time - _diedAt, Killcam.Playing, LoadoutUi.HasBeenOpen(),
                    fac.hasAcceptedLoadoutAfterDeath, GameManager.gameOver)) return;

            // Without a usable spawn point, show the loadout screen once so the player can pick one.
            if (PlayerSpawn.EnsureSpawnPoint(fac.actor.Position()) == null)
            {
                // _shownDeploy stays set until the player is alive again, so closing the screen
                // does not make it pop back every frame.
                if (!_shownDeploy && !LoadoutUi.IsOpen()) { LoadoutUi.Show(false); _shownDeploy = true; }
                return;
            }

            // Setting hasAcceptedLoadoutAfterDeath acts as if the player had confirmed the loadout
            // and lets the game run its normal respawn.
            LoadoutUi.Hide(false);
            fac.hasAcceptedLoadoutAfterDeath = true;
        }
    }

}
