using UnityEngine;

namespace ValsaVan.Sync
{
    // A networked actor with its snapshot buffer and position history.
    public sealed class NetActor
    {
        public ushort Id;
        public string Name = "";
        public Actor Actor;
        public bool Puppet;
        public int OwnerConn;
        public bool IsPlayer;
        public byte Team;

        public bool Retired;

        // Snapshot ring buffer. Fixed length, allocated once, never resized.
        public const int Slots = 24;
        public readonly Snap[] Buf = new Snap[Slots];
        public int Count;                 // snapshots stored
        public int Head;                  // next write position

        public Vector3 Facing = Vector3.forward;
        public bool OnGround = true;
        public float Health01 = 1f;

        public Vector3 CorrVel;

        public bool Fire;
        public bool Aim;
        public bool Sprint;
        public bool Reloading;
        public bool WasReloading;
        public bool ReloadEdge;

        public bool Seated;
        public bool Parachute;
        public byte Stance;

        public byte Slot;                 // weapon index
        public WeaponManager.LoadoutSet Loadout;

        public Vector3 LastPos;
        public float LastPosT;
        public bool HasLast;

        // Push one network snapshot into the ring, overwriting the oldest once full.
        public void Push(Snap s)
        {
            Buf[Head] = s;
            Head = (Head + 1) % Slots;
            if (Count < Slots) { Count++; }
        }

        /// <summary>
        /// Clears only the counters; old entries stay in Buf but are unreachable through At.
        /// </summary>
        public void ClearBuf() { Count = 0; Head = 0; }

        // The snapshot i steps on from the oldest one still held (0 = oldest, Count-1 = newest).
        public Snap At(int i) { return Buf[(Head - Count + i + Slots * 2) % Slots]; }

        public Snap TickSnap;

        /// <summary>
        /// Meaningless when Count is 0: it returns whatever slot sits just before Head.
        /// </summary>
        public Snap Latest { get { return Buf[(Head - 1 + Slots) % Slots]; } }

        // Recent positions, for looking up where the actor was at a past time.
        public const int Hist = 64;
        public readonly Vector3[] HistPos = new Vector3[Hist];
        public readonly float[] HistT = new float[Hist];
        public int HistHead = 0, HistCount = 0;
        public void Record(float t, Vector3 p)
        {
            HistPos[HistHead] = p; HistT[HistHead] = t;
            HistHead = (HistHead + 1) % Hist;
            if (HistCount < Hist) { HistCount++; }
        }
        public Vector3 PositionAt(float t)
        {
            if (HistCount == 0) { return Actor != null ? Actor.Position() : Vector3.zero; }
            // Double modulo keeps the index in 0..Hist-1 when HistHead is 0, giving 63.
            int newest = ((HistHead - 1) % Hist + Hist) % Hist;
            // Newer than the history: the newest fix.
            if (t > HistT[newest]) return HistPos[newest];
            Vector3 oldest = HistPos[newest];
            for (int i = 0; i < HistCount - 1; i++)
            {
                int a = ((HistHead - 1 - i) % Hist + Hist) % Hist;
                int b = ((HistHead - 2 - i) % Hist + Hist) % Hist;
                // Entries are walked newest to oldest, pairing each with the one recorded just
                // before it; this assumes times were recorded in increasing order.
                if (HistT[b] <= t && t <= HistT[a])
                {
                    float span = HistT[a] - HistT[b];
                    // Spans of 0.0001s or less return the newer fix instead of dividing by almost
                    // zero.
                    return span > 0.0001f ? Vector3.Lerp(HistPos[b], HistPos[a], (t - HistT[b]) / span) : HistPos[a];
                }
                oldest = HistPos[b];
            }
            // Older than the history: fall back to the oldest fix.
            return oldest;
        }
    }
}
