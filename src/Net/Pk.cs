/*
 * Packet kinds, numbered upward from 1 in declaration order, so Welcome is 2 and DamageReq is 17.
 * No member uses 0. Inserting or reordering members shifts every later value, so peers need the
 * same list.
 */
using HarmonyLib;
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;

namespace ValsaVan.Net
{
    public enum Pk : byte
    {
        Hello = 1,
        Welcome,
        Reject,
        LobbyState,
        LobbyCmd,
        Chat,
        StartMatch,
        Loaded,
        MatchGo,
        Roster,
        ActorAdded,
        ActorSnap,
        ActorSpawn,
        ActorDeath,
        SeatEvent,
        SeatDenied,
        DamageReq,
        DamageApply,
        VehicleBind,
        VehicleSnap,
        VehicleHealth,
        VehicleDeath,
        VehicleDamageReq,
        GameState,
        Win,
        Kick,
        CheatReport,
        ReturnToLobby,
        PlayerLeft,
        Notice,
        Clock,
        VoteState,
        VoteCmd,
        PlayerUpsert,
        PlayerRemove,
        PingBatch,
        HostMods,
        VoiceUp,
        VoiceDown,
    }
}
