// Stand-in for Ultimate Replay (UltimateReplay.Storage): where recorded frames are kept. The memory
// storage is a rolling buffer holding the last reserveSeconds of frames.
using System.Collections.Generic;

namespace UltimateReplay
{
    // One sampled frame: game time, and per replay object id the bytes of each recordable behaviour.
    internal sealed class ReplaySnapshot
    {
        public float Time;
        public readonly Dictionary<int, byte[][]> States = new Dictionary<int, byte[][]>();
    }
}

namespace UltimateReplay.Storage
{
    public abstract class ReplayStorage
    {
        // Seconds between the first and the last stored frame.
        public abstract float Duration { get; }

        internal abstract IReadOnlyList<ReplaySnapshot> Frames { get; }
        internal abstract void Store(ReplaySnapshot frame);
        internal abstract void Clear();
    }

    public sealed class ReplayMemoryStorage : ReplayStorage
    {
        private readonly List<ReplaySnapshot> m_Frames = new List<ReplaySnapshot>();
        private readonly float m_ReserveSeconds;

        public ReplayMemoryStorage(string name, float reserveSeconds)
        {
            m_ReserveSeconds = reserveSeconds;
        }

        public override float Duration => m_Frames.Count < 2 ? 0f : m_Frames[m_Frames.Count - 1].Time - m_Frames[0].Time;

        internal override IReadOnlyList<ReplaySnapshot> Frames => m_Frames;

        internal override void Store(ReplaySnapshot frame)
        {
            m_Frames.Add(frame);
            int drop = 0;
            while (drop < m_Frames.Count - 1 && frame.Time - m_Frames[drop].Time > m_ReserveSeconds) drop++;
            if (drop > 0) m_Frames.RemoveRange(0, drop);
        }

        internal override void Clear() => m_Frames.Clear();
    }
}
