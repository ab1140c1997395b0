// Stand-in for Ultimate Replay (UltimateReplay): the replay components. A ReplayObject marks a
// GameObject whose recordable behaviours are sampled while recording and fed back while playing;
// its identity ties the recorded data to the object that plays it back.
using System;
using UnityEngine;

namespace UltimateReplay
{
    public abstract class ReplayBehaviour : MonoBehaviour
    {
        // Playback (re)starts: interpolation must not sweep from stale values.
        protected virtual void OnReplayReset() { }

        // Every playback step, with the blend 0..1 between the two frames around the playback time.
        protected virtual void OnReplayUpdate(float replayTime) { }

        internal void ReplayReset() => OnReplayReset();
        internal void ReplayUpdate(float t) => OnReplayUpdate(t);
    }

    public abstract class ReplayRecordableBehaviour : ReplayBehaviour
    {
        public abstract void OnReplaySerialize(ReplayState state);
        public abstract void OnReplayDeserialize(ReplayState state);
    }

    public sealed class ReplayObject : MonoBehaviour
    {
        private static int s_NextId;

        internal int m_Id = ++s_NextId;

        // The recordable behaviours on this object, in component order; recorded data is matched by index.
        internal ReplayRecordableBehaviour[] Behaviours => GetComponents<ReplayRecordableBehaviour>();

        public static ReplayObject MakeReplayObject(GameObject go, Type[] recorderComponents)
        {
            ReplayObject obj = go.GetComponent<ReplayObject>();
            if (obj == null) obj = go.AddComponent<ReplayObject>();
            foreach (Type type in recorderComponents)
                if (go.GetComponent(type) == null) go.AddComponent(type);
            return obj;
        }

        // The destination then plays back what was recorded for the source.
        public static void CloneReplayObjectIdentity(ReplayObject source, ReplayObject destination)
        {
            destination.m_Id = source.m_Id;
        }
    }
}
