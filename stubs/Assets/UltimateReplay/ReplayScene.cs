// Stand-in for Ultimate Replay (UltimateReplay.ReplayScene, UltimateReplay.StatePreparation): the set of
// replay objects an operation records or plays back.
using System.Collections.Generic;
using UltimateReplay.StatePreparation;

namespace UltimateReplay.StatePreparation
{
    // Callers only pass null; no preparation step is modelled.
    public interface IReplayPreparer
    {
    }
}

namespace UltimateReplay
{
    public sealed class ReplayScene
    {
        internal readonly List<ReplayObject> Objects = new List<ReplayObject>();

        public ReplayScene(IReplayPreparer preparer)
        {
        }

        public void AddReplayObject(ReplayObject replayObject)
        {
            if (replayObject != null && !Objects.Contains(replayObject)) Objects.Add(replayObject);
        }

        public void RemoveReplayObject(ReplayObject replayObject) => Objects.Remove(replayObject);

        public void Clear() => Objects.Clear();
    }
}
