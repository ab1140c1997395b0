using System;
using HarmonyLib;
using UnityEngine;
using ValsaVan.Net;
using ValsaVan.Steam;

namespace ValsaVan
{
    /// <summary>
    /// Bit flags that can be combined; CurrentMap and CycleMap sit above the content bits.
    /// </summary>
    [Flags]
    public enum WsKind : byte
    {
        None = 0,
        Map = 1,
        Weapons = 2,
        Vehicles = 4,
        Skins = 8,
        Mutators = 16,
        Campaign = 32,

        CurrentMap = 64,
        CycleMap = 128,
    }

    /// <summary>
    /// Download and subscription state of a workshop item.
    /// </summary>
    public enum WsState : byte
    {
        Ready,
        NotSubscribed,
        Queued,
        Downloading,
        NeedsUpdate,
        Downloaded,
        Disabled,
        NotOnWorkshop
    }
}
