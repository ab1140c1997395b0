/*
 * Hooks the game's menu, match-flow, actor, vehicle, projectile and AI-controller methods with
 * Harmony so that they behave differently in an online session. ApplyAll stores the Harmony
 * instance and then registers each prefix/postfix pair through P, which resolves the target,
 * counts the outcome and logs failures instead of throwing. Prefixes return false to skip the
 * original on clients in an online level, or for puppet actors. NetGuard.Active is the recurring
 * exception that lets the original run anyway. Postfixes forward completed events to the Sync,
 * Security and Combat code.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityStandardAssets.Characters.FirstPerson;

namespace ValsaVan.Patches
{
    /// <summary>
    /// Every gameplay hook.
    /// </summary>
    public static class GamePatches
    {
        /// <summary>
        /// Counters for P's outcomes. Failed rises both when the target cannot be resolved and when
        /// Harmony throws while patching. Nothing here resets them, so they accumulate across calls
        /// to ApplyAll.
        /// </summary>
        public static int Applied, Failed;
        /// <summary>
        /// Set by ApplyAll before any call to P. P dereferences it, so P must not run before
        /// ApplyAll.
        /// </summary>
        private static Harmony _h;

        /// <summary>
        /// The target is resolved by name alone when args is null, or by exact parameter types for
        /// overloads such as Actor.Damage and Actor.Die. The prefix and postfix are named static
        /// methods of this class. Errors are logged and counted rather than rethrown, so one bad
        /// target does not stop the rest of ApplyAll.
        /// </summary>
        private static void P(Type t, string name, Type[] args, string prefix, string postfix)
        {
            MethodBase m = null;
            try { m = args == null ? AccessTools.Method(t, name) : AccessTools.Method(t, name, args); }
            catch (Exception e) { ValsaVanPlugin.Log.LogError("Patch lookup " + t.Name + "." + name + ": " + e.Message); }
            // A lookup that threw also ends here with m still null, so it is logged twice: once
            // with the exception message and once as a missing target.
            if (m == null) { Failed++; ValsaVanPlugin.Log.LogError("Patch target missing: " + t.Name + "." + name); return; }
            try
            {
                // A null name yields a null HarmonyMethod, so Harmony attaches only the side that
                // was given.
                HarmonyMethod pre = prefix == null ? null : new HarmonyMethod(typeof(GamePatches), prefix);
                HarmonyMethod post = postfix == null ? null : new HarmonyMethod(typeof(GamePatches), postfix);
                _h.Patch(m, pre, post);
                // Counted only after Patch returned without throwing.
                Applied++;
            }
            catch (Exception e) { Failed++; ValsaVanPlugin.Log.LogError("Patch " + t.Name + "." + name + " failed: " + e); }
        }

        /// <summary>
        /// The AiActorController block gives a remote actor's brain prefixes that either answer
        /// from the puppet's replicated state or skip the method. Each of these prefixes hands
        /// control back to the original when the actor has no puppet.
        /// </summary>
        public static void ApplyAll(Harmony h)
        {
            _h = h;
            // InputGate and, further down, LastStand.Install receive the Harmony instance directly
            // rather than going through P.
            InputGate.Apply(h);

            // Menus
            P(typeof(MainMenu), "Awake", null, null, "MainMenu_Awake");
            // Prefix only: when it returns false, the online page's back handling replaces the
            // game's own GoBack.
            P(typeof(MainMenu), "GoBack", null, "MainMenu_GoBack", null);
            P(typeof(FpsActorController), "IsCursorFree", null, null, "FpsActorController_IsCursorFree");

            // Match flow
            P(typeof(GameManager), "StartGame", null, null, "GameManager_StartGame");
            P(typeof(GameManager), "PauseGame", null, "GameManager_PauseGame", null);
            P(typeof(GameManager), "RestartLevel", null, "GameManager_RestartLevel", null);
            P(typeof(GameManager), "ReturnToMenu", null, "GameManager_ReturnToMenu", null);

            // Actor world
            P(typeof(ActorManager), "CreateDefaultAiActors", null, "ActorManager_CreateDefaultAiActors", null);
            P(typeof(ActorManager), "Register", null, null, "ActorManager_Register");
            // ClientSkip takes no parameters, so the same prefix can be attached to unrelated
            // methods of any signature.
            P(typeof(ActorManager), "UpdateCaptureStatus", null, "ClientSkip", null);
            P(typeof(ActorManager), "RegisterVehicle", null, null, "ActorManager_RegisterVehicle");
            // The prefix keeps puppets from spawning locally. The postfix records the health
            // change and reports spawns of owned actors.
            P(typeof(Actor), "SpawnAt", null, "Actor_SpawnAt_Pre", "Actor_SpawnAt_Post");
            // The explicit parameter types select the Damage overload taking only a DamageInfo.
            P(typeof(Actor), "Damage", new[] { typeof(DamageInfo) }, "Actor_Damage_Pre", null);
            P(typeof(Actor), "Die", new[] { typeof(DamageInfo), typeof(bool) }, "Actor_Die_Pre", "Actor_Die_Post");
            P(typeof(Actor), "IsReadyToSpawn", null, null, "Actor_IsReadyToSpawn");
            P(typeof(Actor), "EnterSeat", null, "Actor_EnterSeat_Pre", "Actor_EnterSeat_Post");
            P(typeof(Actor), "LeaveSeat", null, "Actor_LeaveSeat_Pre", "Actor_LeaveSeat_Post");
            // The same postfix serves SetHealth and ResupplyHealth, since it only needs the
            // instance.
            P(typeof(Actor), "SetHealth", null, null, "Actor_LegitHealth");
            P(typeof(Actor), "ResupplyHealth", null, null, "Actor_LegitHealth");
            P(typeof(GameModeBase), "SpawnDeadActorsOfTeam", null, "GameModeBase_SpawnDeadActorsOfTeam_Pre", null);
            P(typeof(GameModeBase), "ForceSpawnDeadActors", null, "GameModeBase_ForceSpawnDeadActors_Pre", null);
            P(typeof(GameModeBase), "SpawnBotActor", null, "GameModeBase_SpawnBotActor", null);
            P(typeof(GameModeBase), "Win", null, "GameModeBase_Win_Pre", "GameModeBase_Win_Post");
            P(typeof(VictoryUi), "EndGame", null, "VictoryUi_EndGame_Pre", "VictoryUi_EndGame_Post");
            // Killcam_Shot_Pre always returns true, so the original always runs. The postfix's
            // direction and muzzlePosition parameters are bound by Harmony to the original's
            // parameters of those names.
            P(typeof(Weapon), "SpawnProjectile", new[] { typeof(Vector3), typeof(Vector3), typeof(bool) }, "Killcam_Shot_Pre", "Weapon_SpawnProjectile_Post");
            P(typeof(SpookOpsMode), "EndGame", null, "SpookOpsMode_EndGame_Pre", null);
            P(typeof(FpsActorController), "SelectedSpawnPoint", null, "FpsActorController_SelectedSpawnPoint_Pre", null);
            Sync.LastStand.Install(h);

            // Vehicles
            P(typeof(VehicleSpawner), "SpawnVehicle", null, "VehicleSpawner_SpawnVehicle_Pre", "VehicleSpawner_SpawnVehicle_Post");
            P(typeof(VehicleSpawner), "SpawnVehicleWhenClear", null, "ClientSkip", null);
            P(typeof(VehicleSpawner), "StartSpawnCountdown", null, "ClientSkip", null);
            P(typeof(VehicleSpawner), "VehicleDied", null, "ClientSkip", null);
            P(typeof(Vehicle), "Damage", new[] { typeof(DamageInfo) }, "Vehicle_Damage_Pre", null);
            P(typeof(Vehicle), "Die", new[] { typeof(DamageInfo) }, "Vehicle_Die_Pre", "Vehicle_Die_Post");

            // Projectiles
            P(typeof(Projectile), "UpdatePosition", null, "Projectile_UpdatePosition", null);

            // AI controller: for remote actors every getter answers from the puppet's replicated state
            // and the brain's own updates are skipped.
            Type pup = typeof(AiActorController);
            // Harmony still runs postfixes when a prefix skipped the original. For a puppet,
            // Ballistics.PostFacing therefore receives the replicated facing, not a computed one.
            P(pup, "FacingDirection", null, "Pup_FacingDirection", "Ai_FacingDirection_Post");
            P(pup, "Velocity", null, "Pup_Velocity", null);
            P(pup, "IsMoving", null, "Pup_IsMoving", null);
            P(pup, "OnGround", null, "Pup_OnGround", null);
            P(pup, "WantsToFire", null, "Pup_WantsToFire", null);
            P(pup, "ProjectToGround", null, "Pup_ProjectToGround", null);
            P(pup, "Aiming", null, "Pup_Aiming", null);
            P(pup, "Reload", null, "Pup_Reload", null);
            P(pup, "Crouch", null, "Pup_Crouch", null);
            P(pup, "Prone", null, "Pup_Prone", null);
            P(pup, "IsAirborne", null, "Pup_IsAirborne", null);
            // The shared prefix writes a ref bool __result, so each listed target must return
            // bool.
            foreach (String m in new[] { "IsSprinting", "HoldingSprint", "UseSprintingAnimation" })
                P(pup, m, null, "Pup_Sprint", null);
            // Every name here gets the same bool-writing prefix. For a puppet, each of these
            // questions and actions answers false.
            foreach (String m in new[] { "UseMuzzleDirection", "Jump", "SwitchFireMode", "NextSightMode", "PreviousSightMode",
                    "DeployParachute", "Countermeasures", "IdlePose", "ForceStopVehicle", "UseEyeMuzzle", "IsTakingFire", "HasSpottedTarget",
                    "HasPath", "IsInCover", "IsReadyToPickUpPassengers", "FindCover", "EnterCover", "FindCoverAtPoint", "FindCoverAwayFrom", "FindCoverTowards" })
                P(pup, m, null, "Pup_False", null);
            P(pup, "IsAlert", null, "Pup_True", null);
            // Float-returning inputs that are forced to 0 for puppets, so the brain produces no
            // lean, ladder or range input.
            foreach (String m in new[] { "Lean", "LadderInput", "RangeInput" })
                P(pup, m, null, "Pup_ZeroF", null);
            foreach (String m in new[] { "AimInput", "BoatInput", "CarInput", "ParachuteInput" })
                P(pup, m, null, "Pup_ZeroV2", null);
            foreach (String m in new[] { "HelicopterInput", "AirplaneInput" })
                P(pup, m, null, "Pup_ZeroV4", null);
            P(pup, "SwimInput", null, "Pup_ZeroV3", null);
            P(pup, "GetLoadout", null, "Pup_GetLoadout", null);
            P(pup, "GetTarget", null, "Pup_NullActor", null);
            P(pup, "SelectedSpawnPoint", null, "Pup_NullSpawn", null);
            // Pup_Skip writes no __result, so any of these methods that it skips leaves its result
            // at the default value.
            foreach (String m in new[] { "TickAiCoroutines", "Update", "FixedUpdate", "ReceivedDamage",
                    "OnVehicleWasDamaged", "LookAt", "FillDriverSeat", "MarkReachedWaypoint",
                    "OnAssignedToSquad", "ChangeToSquad", "OnDroppedFromSquad", "LeaveCover", "OnChangeCarGear" })
                P(pup, m, null, "Pup_Skip", null);
        }

        /// <summary>
        /// Re-read from NetSession.I on every access. The hooks check it for null before use, and
        /// with no session they fall back to the game's own behaviour.
        /// </summary>
        private static Net.NetSession S => Net.NetSession.I;
        /// <summary>
        /// True while a session's level is running or still loading. ClientSkip and the vehicle
        /// spawner prefix test the same pair of conditions.
        /// </summary>
        private static bool OnlineLevel => S != null && (S.InGame || S.Phase == Net.Phase.Loading);

        private static void FpsActorController_IsCursorFree(ref bool __result)
        {
            if (UI.InGameUi.ChatWantsCursor) __result = true;   // cursor freed while Enter-chat is open
        }

        // Menu
        private static void MainMenu_Awake(MainMenu __instance)
        {
            // The online menu is installed only when the config switch is on. Otherwise the main
            // menu is left untouched.
            if (Cfg.EnableValsaVan.Value) UI.OnlineMenu.Install(__instance);
        }
        private static bool MainMenu_GoBack(MainMenu __instance)
        {
            // Returning true lets the game's GoBack run whenever the online page is not the one
            // showing.
            if (!UI.OnlineMenu.IsOnPage(__instance)) return true;
            UI.OnlineMenu.HandleBack();
            return false;
        }

        // Flow
        private static void GameManager_StartGame()
        {
            // Postfix: runs after the local StartGame has finished.
            if (S != null) S.OnLocalGameStarted();
        }
        private static bool GameManager_PauseGame()
        {
            // Outside an online level the game pauses normally.
            if (!OnlineLevel) return true;
            MouseLook.paused = true;   // only drop the cursor; pausing the game would freeze the whole lobby
            return false;
        }
        private static bool GameManager_RestartLevel()
        {
            // Offline the original restart runs. Online it is always skipped: the host sends
            // everyone back to the lobby, and a client only sees a four-second toast.
            if (S == null || !S.Online) return true;
            if (S.IsHost) S.HostReturnToLobby();
            else UI.InGameUi.Toast("Only the host can restart - it returns everyone to the lobby.", 4f);
            return false;
        }
        private static bool GameManager_ReturnToMenu()
        {
            if (S == null) return true;
            // ExpectMenu marks a return to the menu that is already expected, so no Leave is
            // issued for it. The flag is cleared on every pass that has a session, so it covers a
            // single return only.
            if (S.Online && !S.ExpectMenu)
            {
                // Leaving a running online level tears the session down first.
                if (S.InGame || S.Phase == Net.Phase.Loading) S.Leave(false);
            }
            S.ExpectMenu = false;
            return true;
        }

        /// <summary>Lets the original run everywhere except on a client in an online level.</summary>
        private static bool ClientSkip() => S == null || !S.IsClient || !(S.InGame || S.Phase == Net.Phase.Loading);

        private static bool ActorManager_CreateDefaultAiActors(ActorManager __instance)
        {
            // Online the default bot creation is always skipped. Only the host creates bots, with
            // team counts clamped to 0..255; for example, Bots0 = 300 becomes 255 and Bots1 = -2
            // becomes 0. Clients create none.
            if (S == null || !S.Online) return true;
            if (S.IsHost) __instance.InitializeAiActors(Mathf.Clamp(S.Settings.Bots0, 0, 255), Mathf.Clamp(S.Settings.Bots1, 0, 255));
            return false;
        }
        /// <summary>
        /// Postfixes: newly registered actors and vehicles are handed to the sync code only while
        /// the session is in game.
        /// </summary>
        private static void ActorManager_Register(Actor actor) { if (S != null && S.InGame) Sync.NetActors.OnActorRegistered(actor); }
        private static void ActorManager_RegisterVehicle(Vehicle vehicle) { if (S != null && S.InGame) Sync.NetVehicles.OnVehicleRegistered(vehicle); }

        /// <summary>
        /// Non-puppets always spawn normally. Puppets spawn only while NetGuard.Active is set.
        /// </summary>
        private static bool Actor_SpawnAt_Pre(Actor __instance) => NetGuard.Active || !Sync.NetActors.IsPuppet(__instance);
        private static void Actor_SpawnAt_Post(Actor __instance)
        {
            // Runs for every spawn that went through, puppets included, and before the in-game
            // check.
            Security.AntiCheat.OnLegitHealthChange(__instance);
            if (S != null && S.InGame) Sync.NetActors.OnOwnedActorSpawned(__instance);
        }
        // Legit damage passes through the combat validator before anything can alter state.
        private static bool Actor_Damage_Pre(Actor __instance, ref DamageInfo info, ref bool __result)
            => Combat.HitValidation.OnActorDamage(__instance, ref info, ref __result);

        private static bool Actor_Die_Pre(Actor __instance) => NetGuard.Active || !Sync.NetActors.IsPuppet(__instance);
        private static void Actor_Die_Post(Actor __instance, DamageInfo info, bool isSilentKill)
        {
            // The killcam is fed before NetActors, and both calls happen only in game.
            if (S != null && S.InGame) Sync.Killcam.OnActorDied(__instance, info);
            if (S != null && S.InGame) Sync.NetActors.OnOwnedActorDied(__instance, info, isSilentKill);
        }
        private static void Actor_IsReadyToSpawn(Actor __instance, ref bool __result)
        {
            // Puppets never report themselves ready to spawn.
            if (__result && Sync.NetActors.IsPuppet(__instance)) __result = false;
        }
        /// <summary>
        /// For a blocked puppet, the caller sees EnterSeat report failure.
        /// </summary>
        private static bool Actor_EnterSeat_Pre(Actor __instance, ref bool __result)
        {
            if (NetGuard.Active || !Sync.NetActors.IsPuppet(__instance)) return true;
            __result = false;   // puppets cannot enter seats locally
            return false;
        }
        private static void Actor_EnterSeat_Post(Actor __instance, Seat seat, bool __result)
        {
            // Only a seat entry that succeeded is reported.
            if (__result && S != null && S.InGame) Sync.NetVehicles.OnOwnedEnteredSeat(__instance, seat);
        }
        private static bool Actor_LeaveSeat_Pre(Actor __instance, out bool __state)
        {
            // Harmony passes __state from prefix to postfix. It records whether the actor was
            // seated before LeaveSeat ran.
            __state = __instance.seat != null;
            return NetGuard.Active || !Sync.NetActors.IsPuppet(__instance);
        }
        private static void Actor_LeaveSeat_Post(Actor __instance, bool __state)
        {
            // Only a real seated-to-unseated change is reported. A puppet whose LeaveSeat was
            // skipped keeps its seat, and an actor that was not seated had nothing to leave, so
            // neither sends anything.
            if (__state && __instance.seat == null && S != null && S.InGame) Sync.NetVehicles.OnOwnedLeftSeat(__instance);
        }
        private static void Actor_LegitHealth(Actor __instance)
        {
            // Records legit health-state transitions.
            Security.AntiCheat.OnLegitHealthChange(__instance);
        }

        /// <summary>
        /// The parameter name actor must match the original's parameter for Harmony to bind it.
        /// </summary>
        private static bool GameModeBase_SpawnBotActor(Actor actor) => NetGuard.Active || !Sync.NetActors.IsPuppet(actor);

        private static bool GameModeBase_SpawnDeadActorsOfTeam_Pre(GameModeBase __instance, int team, bool ignoreDeadTime)
        {
            // On a client in an online level, respawn waves are handled by PlayerSpawn.ClientWave
            // instead of the game's own routine.
            if (ClientSkip()) return true;
            Sync.PlayerSpawn.ClientWave(__instance, team, ignoreDeadTime);
            return false;
        }
        private static bool GameModeBase_ForceSpawnDeadActors_Pre(GameModeBase __instance)
        {
            if (ClientSkip()) return true;
            // A forced spawn becomes two client waves, one for team 0 and one for team 1, both
            // ignoring dead time.
            Sync.PlayerSpawn.ClientWave(__instance, 0, true);
            Sync.PlayerSpawn.ClientWave(__instance, 1, true);
            return false;
        }
        /// <summary>
        /// A client in game runs Win only while NetGuard.Active is set. Everywhere else Win runs as
        /// usual.
        /// </summary>
        private static bool GameModeBase_Win_Pre() => S == null || !S.IsClient || !S.InGame || NetGuard.Active;
        private static void GameModeBase_Win_Post(int winningTeam)
        {
            // The host forwards the winning team. VictoryUi_EndGame_Post below makes the same
            // OnHostWin call with its winner.
            if (S != null && S.IsHost && S.InGame) Sync.NetGameState.OnHostWin(winningTeam);
        }
        private static bool VictoryUi_EndGame_Pre() => S == null || !S.IsClient || !S.InGame || NetGuard.Active;
        private static void VictoryUi_EndGame_Post(int winner)
        {
            if (S != null && S.IsHost && S.InGame) Sync.NetGameState.OnHostWin(winner);
        }

        /// <summary>
        /// Shots are reported to the killcam only in game.
        /// </summary>
        private static void Weapon_SpawnProjectile_Post(Weapon __instance, Vector3 direction, Vector3 muzzlePosition) { if (S != null && S.InGame) Sync.Killcam.OnShot(__instance, direction, muzzlePosition); }
        private static bool Killcam_Shot_Pre() => true;
        /// <summary>
        /// Whether SpookOpsMode's EndGame and the player's spawn-point selection run is decided
        /// entirely by LastStand.
        /// </summary>
        private static bool SpookOpsMode_EndGame_Pre(SpookOpsMode __instance) => Sync.LastStand.SpookEndGame(__instance);
        private static bool FpsActorController_SelectedSpawnPoint_Pre(ref SpawnPoint __result) => Sync.LastStand.BlockRespawn(ref __result);

        /// <summary>
        /// A client in an online level gets null back from SpawnVehicle unless NetGuard.Active is
        /// set.
        /// </summary>
        private static bool VehicleSpawner_SpawnVehicle_Pre(ref Vehicle __result)
        {
            if (S == null || !S.IsClient) return true;
            if (!(S.InGame || S.Phase == Net.Phase.Loading)) return true;   // spawners run during loading
            if (NetGuard.Active) return true;
            __result = null; return false;
        }
        private static void VehicleSpawner_SpawnVehicle_Post(VehicleSpawner __instance, GameObject prefab, Vehicle __result)
        {
            // Gated on Online rather than InGame, so vehicles that the host's spawners create
            // while the level is loading are reported too.
            if (S != null && S.IsHost && S.Online && __result != null) Sync.NetVehicles.OnSpawnerSpawned(__instance, prefab, __result);
        }

        // Legit damage passes through the combat validator before anything can alter state.
        private static bool Vehicle_Damage_Pre(Vehicle __instance, ref DamageInfo info)
            => Combat.HitValidation.OnVehicleDamage(__instance, ref info);
        /// <summary>
        /// Clients in game let vehicles die only while NetGuard.Active is set. The host reports
        /// each death after it happens.
        /// </summary>
        private static bool Vehicle_Die_Pre() => S == null || !S.IsClient || !S.InGame || NetGuard.Active;
        private static void Vehicle_Die_Post(Vehicle __instance) { if (S != null && S.IsHost && S.InGame) Sync.NetVehicles.OnHostVehicleDied(__instance); }

        /// <summary>
        /// A void prefix never skips the original. It only runs Ballistics code before each
        /// position update.
        /// </summary>
        private static void Projectile_UpdatePosition(Projectile __instance) => Combat.Ballistics.PreUpdatePosition(__instance);

        private static void Ai_FacingDirection_Post(AiActorController __instance, ref Vector3 __result) => Combat.Ballistics.PostFacing(__instance, ref __result);

        // ------------------------------------------------------------- AI controller puppetry
        /// <summary>The puppet behind a brain, if that brain's actor is a remote one.</summary>
        private static Sync.NetActor Pup(AiActorController c) =>
            c != null ? Sync.NetActors.PuppetOf(c.actor) : null;

        // Hot getters: all read from the puppet's replicated state.
        private static bool Pup_FacingDirection(AiActorController __instance, ref Vector3 __result)
        { var p = Pup(__instance); if (p == null) return true; __result = p.Facing; return false; }
        /// <summary>
        /// Velocity comes from the puppet's CorrVel.
        /// </summary>
        private static bool Pup_Velocity(AiActorController __instance, ref Vector3 __result)
        { var p = Pup(__instance); if (p == null) return true; __result = p.CorrVel; return false; }
        /// <summary>
        /// Moving means a speed above 0.2, since 0.04 is compared with the squared magnitude. For
        /// example, CorrVel (0.1, 0, 0.15) gives 0.0325, which is not moving.
        /// </summary>
        private static bool Pup_IsMoving(AiActorController __instance, ref bool __result)
        { var p = Pup(__instance); if (p == null) return true; __result = p.CorrVel.sqrMagnitude > 0.04f; return false; }
        private static bool Pup_OnGround(AiActorController __instance, ref bool __result)
        { var p = Pup(__instance); if (p == null) return true; __result = p.OnGround; return false; }
        /// <summary>
        /// A dead puppet never reports wanting to fire, whatever its replicated Fire flag says.
        /// </summary>
        private static bool Pup_WantsToFire(AiActorController __instance, ref bool __result)
        { var p = Pup(__instance); if (p == null) return true; __result = p.Fire && !p.Actor.dead; return false; }
        /// <summary>
        /// Ground projection applies only while on the ground and not parachuting.
        /// </summary>
        private static bool Pup_ProjectToGround(AiActorController __instance, ref bool __result)
        { var p = Pup(__instance); if (p == null) return true; __result = p.OnGround && !p.Parachute; return false; }
        private static bool Pup_Aiming(AiActorController __instance, ref bool __result)
        { var p = Pup(__instance); if (p == null) return true; __result = p.Aim; return false; }
        /// <summary>
        /// ReloadEdge is consumed on read. The first call returns it and clears it, so one
        /// replicated reload triggers a single reload request.
        /// </summary>
        private static bool Pup_Reload(AiActorController __instance, ref bool __result)
        { var p = Pup(__instance); if (p == null) return true; __result = p.ReloadEdge; p.ReloadEdge = false; return false; }
        /// <summary>
        /// Stance 1 means crouching and 2 means prone; any other value reports neither.
        /// </summary>
        private static bool Pup_Crouch(AiActorController __instance, ref bool __result)
        { var p = Pup(__instance); if (p == null) return true; __result = p.Stance == 1; return false; }
        private static bool Pup_Prone(AiActorController __instance, ref bool __result)
        { var p = Pup(__instance); if (p == null) return true; __result = p.Stance == 2; return false; }
        /// <summary>
        /// Airborne is simply the inverse of the replicated OnGround.
        /// </summary>
        private static bool Pup_IsAirborne(AiActorController __instance, ref bool __result)
        { var p = Pup(__instance); if (p == null) return true; __result = !p.OnGround; return false; }
        private static bool Pup_Sprint(AiActorController __instance, ref bool __result)
        { var p = Pup(__instance); if (p == null) return true; __result = p.Sprint; return false; }
        /// <summary>
        /// The constant-answer prefixes below all hand control back to the original for
        /// non-puppets. For puppets they return the fixed value.
        /// </summary>
        private static bool Pup_False(AiActorController __instance, ref bool __result)
        { if (Pup(__instance) == null) return true; __result = false; return false; }
        private static bool Pup_True(AiActorController __instance, ref bool __result)
        { if (Pup(__instance) == null) return true; __result = true; return false; }
        private static bool Pup_ZeroF(AiActorController __instance, ref float __result)
        { if (Pup(__instance) == null) return true; __result = 0f; return false; }
        private static bool Pup_ZeroV2(AiActorController __instance, ref Vector2 __result)
        { if (Pup(__instance) == null) return true; __result = Vector2.zero; return false; }
        private static bool Pup_ZeroV3(AiActorController __instance, ref Vector3 __result)
        { if (Pup(__instance) == null) return true; __result = Vector3.zero; return false; }
        private static bool Pup_ZeroV4(AiActorController __instance, ref Vector4 __result)
        { if (Pup(__instance) == null) return true; __result = Vector4.zero; return false; }
        /// <summary>
        /// When the puppet has no replicated loadout yet, the original GetLoadout answers.
        /// </summary>
        private static bool Pup_GetLoadout(AiActorController __instance, ref WeaponManager.LoadoutSet __result)
        { var p = Pup(__instance); if (p == null || p.Loadout == null) return true; __result = p.Loadout; return false; }
        /// <summary>
        /// A puppet brain reports no target and no selected spawn point.
        /// </summary>
        private static bool Pup_NullActor(AiActorController __instance, ref Actor __result)
        { if (Pup(__instance) == null) return true; __result = null; return false; }
        private static bool Pup_NullSpawn(AiActorController __instance, ref SpawnPoint __result)
        { if (Pup(__instance) == null) return true; __result = null; return false; }
        // Brain updates that would overwrite the puppet actor.
        private static bool Pup_Skip(AiActorController __instance) => Pup(__instance) == null;
    }
}
