/*
 * FishNet broadcast carrying one message: a one-byte kind and its raw payload as a segment of a
 * byte array.
 */
using System;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Timing;
using FishNet.Transporting;
using HarmonyLib;
using ValsaVan.Combat;
using ValsaVan.Security;
using ValsaVan.Sync;
using UnityEngine;

namespace ValsaVan.Net
{
    public struct RvPacket : IBroadcast
    {
        public byte Kind;
        public ArraySegment<byte> Data;
    }
}
