/*
 * Vote settings and state as byte enums: the kind of vote, how maps are picked, how ties are
 * broken, the vote's stage, what is voted on, and which pool maps come from. VoteMapInfo describes
 * one candidate map by name, with a Workshop number, mod title, and built-in, scripted and visible
 * flags.
 */
using System;
using System.IO.Compression;
using FishNet.Connection;
using HarmonyLib;
using UnityEngine;
using ValsaVan.Sync;

namespace ValsaVan.Net
{
    public enum VoteKind : byte
    {
        None = 0,
        Lobby = 1,
        EndOfMatch = 2,
        RockTheVote = 3,
    }

    public enum VotePick : byte
    {
        LeastPlayed = 0,
        Random = 1,
        CycleOrder = 2,
    }

    public enum VoteTie : byte
    {
        Runoff = 0,
        Random = 1,
        HostDecides = 2,
        FirstListed = 3,
    }

    public enum VoteStage : byte
    {
        Idle,
        Open,
        Runoff,
        HostPick,
        Decided,
    }

    public enum VoteWhat : byte
    {
        Off = 0,
        Map = 1,
        Mode = 2,
        MapAndMode = 3,
        Combined = 4,
    }

    public enum VotePool : byte
    {
        AllMaps = 0,
        BuiltIn = 1,
        Custom = 2,
        MapCycle = 3,
    }

    public struct VoteMapInfo
    {
        public string Name;
        public ulong Workshop;
        public string ModTitle;
        public bool BuiltIn;
        public bool Scripted;
        public bool Visible;
    }
}
