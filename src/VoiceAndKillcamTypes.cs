/*
 * Value types for voice chat and the killcam. VoicePeer holds one connection's match, alive,
 * muted, team, position and vehicle state. VoiceListenPrefs and VoiceRules hold listener choices
 * and session voice options, including range and how dead players are heard. The byte enums name
 * channels, dead-voice modes, routes, talk modes, cues and killcam views. VoiceMix holds one float
 * level per route.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValsaVan.Net;
using ValsaVan.Sync;

namespace ValsaVan
{
    public struct VoicePeer
    {
        public int Conn;
        public bool InMatch;
        public bool Alive;
        public bool Muted;
        public byte Team;
        public Vector3 Pos;
        public int Vehicle;
    }

    public struct VoiceListenPrefs
    {
        public bool HearEnemies;
        public bool HearDead;
        public bool FriendsOnly;
        public bool MuteBlocked;
    }

    public struct VoiceRules
    {
        public bool On;
        public bool Radio;
        public bool EnemiesHear;
        public bool Lobby;
        public float Range;
        public DeadVoice Dead;
    }

    public enum VoiceChannel : byte { Proximity = 0, Radio = 1 }
    public enum DeadVoice : byte { Nearby = 0, DeadOnly = 1, Silent = 2 }
    public enum VoiceRoute : byte { None, Proximity, Radio, Intercom, Lobby, Dead, Self }
    public enum VoiceTalkMode : byte { Hold = 0, Toggle = 1, OpenMic = 2 }
    public enum VoiceCue : byte { Off = 0, Click = 1, Beep = 2 }

    public enum KillcamView : byte { KillersEyes = 0, Shoulder = 1, Cinematic = 2, PlayersChoice = 3 }

    public struct VoiceMix
    {
        public float Nearby, Radio, Intercom, Lobby;
    }
}

namespace ValsaVan.Sync
{
    /// <summary>
    /// A start point and a direction.
    /// </summary>
    internal struct KillcamShot
    {
        public Vector3 From;
        public Vector3 Dir;
    }
}
