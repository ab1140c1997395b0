/*
 * Bit flags in one byte marking a candidate's traits. Values combine, so Nominated | Recent is 12.
 */
using System;
using UnityEngine;
using ValsaVan.Sync;

namespace ValsaVan.Net
{
    [Flags]
    public enum CandFlags : byte
    {
        None = 0,
        RandomPick = 1 << 0,
        PlayAgain = 1 << 1,
        Nominated = 1 << 2,
        Recent = 1 << 3,
        Blocked = 1 << 4,
        Workshop = 1 << 5,
        KeepPlaying = 1 << 6,
    }
}
