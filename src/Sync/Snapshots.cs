/*
 * Timestamped state samples. Snap holds a position, velocity, facing, packed flags, stance, slot
 * and byte health. VSnap holds a position, rotation, and linear and angular velocity.
 */
using System;
using UnityEngine;
using ValsaVan;
using ValsaVan.Sync;

namespace ValsaVan.Sync
{
    public struct Snap
    {
        public float T;
        public Vector3 Pos;
        public Vector3 Vel;
        public Vector3 Facing;
        public ushort Flags;
        public byte Stance;
        public byte Slot;
        public byte Health;
    }

    public struct VSnap
    {
        public float T;
        public Vector3 Pos;
        public Quaternion Rot;
        public Vector3 Vel;
        public Vector3 AngVel;
    }
}
