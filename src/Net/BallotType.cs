/*
 * Names three ballot kinds, stored as one byte: map, mode, or combined.
 */
using HarmonyLib;
using FishNet.Managing.Timing;
using FishNet.Transporting;
using UnityEngine;
using ValsaVan.Sync;
using ValsaVan.Combat;

namespace ValsaVan.Net
{
    public enum BallotType : byte { Map = 0, Mode = 1, Combined = 2 }
}
