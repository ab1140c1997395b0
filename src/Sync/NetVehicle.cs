/*
 * Holds one synced vehicle's identity, physics handle, send bookkeeping and a 16-slot ring of pose
 * snapshots. Push adds snapshots, and At and Latest read them back oldest-first or newest.
 */
using System;
using UnityEngine;

namespace ValsaVan.Sync
{
    /// <summary>Every synced Vehicle: pose snapshots in a ring buffer the receiver interpolates from.</summary>
    public sealed class NetVehicle
    {
        public ushort Id;
        public Vehicle V;
        public Rigidbody Rb;
        public bool KinematicSet;
        public bool OrigKinematic;
        public int Count;
        public int Head;
        public float LastHealthTime;
        public float LastHealthSent = float.NaN;
        public Vector3 LastSentPos;
        public Quaternion LastSentRot;
        public float LastSentTime;
        public VSnap HostLatest;
        public int Version;
        public readonly VSnap[] Buf = new VSnap[16];
        /// <summary>
        /// When full, the oldest slot is overwritten and Count stays at 16.
        /// </summary>
        public void Push(VSnap s) { Buf[Head] = s; Head = (Head + 1) % Buf.Length; if (Count < Buf.Length) Count++; }
        /// <summary>
        /// Index 0 is the oldest snapshot. With Head 3 and Count 5, At(0) reads slot (3-5+0+32)%16
        /// = 14.
        /// </summary>
        public VSnap At(int i) => Buf[(Head - Count + i + Buf.Length * 2) % Buf.Length];
        /// <summary>
        /// Reads the slot just before Head. With Count 0 this is an unwritten default slot.
        /// </summary>
        public VSnap Latest { get { return Buf[(Head - 1 + Buf.Length) % Buf.Length]; } }
    }
}
