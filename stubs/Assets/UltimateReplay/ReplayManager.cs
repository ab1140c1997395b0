// Stand-in for Ultimate Replay (UltimateReplay.ReplayManager and its operations): a record operation
// samples every replay object of its scene at the record rate into its storage; a playback operation
// plays the stored frames back over their time, feeding each object of its scene the frames recorded
// under its identity, and signals its end. A hidden driver object runs both once a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateReplay.Storage;
using UnityEngine;
using UnityEngine.Events;

namespace UltimateReplay
{
    public enum PlaybackEndBehaviour
    {
        EndPlayback = 0,
    }

    // Callers pass only the default; ghosts keep their last played state either way.
    public enum RestoreSceneMode
    {
    }

    public sealed class ReplayRecordOptions
    {
        public float RecordFPS { get; set; } = 30f;
    }

    public sealed class ReplayPlaybackOptions
    {
        internal readonly float PlaybackFPS;

        // EndPlayback is the only end behaviour. playbackFPS <= 0: a playback step every frame.
        public ReplayPlaybackOptions(PlaybackEndBehaviour playbackEndBehaviour, float playbackFPS)
        {
            PlaybackFPS = playbackFPS;
        }
    }

    public static class ReplayManager
    {
        internal static readonly List<ReplayRecordOperation> s_Recording = new List<ReplayRecordOperation>();
        internal static readonly List<ReplayPlaybackOperation> s_Playing = new List<ReplayPlaybackOperation>();
        private static ReplayDriver s_Driver;

        public static ReplayRecordOperation BeginRecording(ReplayStorage storage, ReplayScene recordScene,
            bool cleanRecording, ReplayRecordOptions recordOptions)
        {
            if (cleanRecording) storage.Clear();
            var op = new ReplayRecordOperation(storage, recordScene, recordOptions ?? new ReplayRecordOptions());
            s_Recording.Add(op);
            EnsureDriver();
            return op;
        }

        public static ReplayPlaybackOperation BeginPlayback(ReplayStorage storage, ReplayScene playbackScene,
            ReplayPlaybackOptions playbackOptions, RestoreSceneMode restoreSceneMode)
        {
            var op = new ReplayPlaybackOperation(storage, playbackScene, playbackOptions);
            s_Playing.Add(op);
            EnsureDriver();
            op.Start();
            return op;
        }

        private static void EnsureDriver()
        {
            if (s_Driver != null) return;
            var go = new GameObject("Replay Manager");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_Driver = go.AddComponent<ReplayDriver>();
        }
    }

    // Playback steps in Update, so ghosts are placed before LateUpdate camera work; recording samples
    // in LateUpdate, after the frame's movement.
    internal sealed class ReplayDriver : MonoBehaviour
    {
        void Update()
        {
            foreach (var op in ReplayManager.s_Playing.ToArray()) op.Step(Time.deltaTime);
        }

        void LateUpdate()
        {
            foreach (var op in ReplayManager.s_Recording.ToArray()) op.Tick();
        }
    }

    public sealed class ReplayRecordOperation
    {
        private readonly ReplayStorage m_Storage;
        private readonly ReplayScene m_Scene;
        private readonly float m_Interval;
        private float m_Next = float.NegativeInfinity;

        internal ReplayRecordOperation(ReplayStorage storage, ReplayScene scene, ReplayRecordOptions options)
        {
            m_Storage = storage;
            m_Scene = scene;
            m_Interval = options.RecordFPS > 0f ? 1f / options.RecordFPS : 0f;
        }

        public bool IsRecordingOrPaused { get; private set; } = true;

        public void StopRecording()
        {
            IsRecordingOrPaused = false;
            ReplayManager.s_Recording.Remove(this);
        }

        internal void Tick()
        {
            float now = Time.time;
            if (now < m_Next) return;
            // Keep the rate steady, but never try to catch up after a stall.
            m_Next = now - m_Next < 2f * m_Interval ? m_Next + m_Interval : now + m_Interval;

            var frame = new ReplaySnapshot { Time = now };
            foreach (ReplayObject obj in m_Scene.Objects)
            {
                if (obj == null) continue;
                ReplayRecordableBehaviour[] behaviours = obj.Behaviours;
                var states = new byte[behaviours.Length][];
                for (int i = 0; i < behaviours.Length; i++)
                {
                    var state = new ReplayState();
                    try { behaviours[i].OnReplaySerialize(state); }
                    catch (Exception e) { Debug.LogException(e); }
                    states[i] = state.ToArray();
                }
                frame.States[obj.m_Id] = states;
            }
            m_Storage.Store(frame);
        }
    }

    public sealed class ReplayPlaybackOperation
    {
        private readonly ReplaySnapshot[] m_Frames;
        private readonly ReplayScene m_Scene;
        private readonly ReplayPlaybackOptions m_Options;
        private int m_Applied = -1;     // index of the last frame deserialized
        private float m_Pending;        // time gathered until the next step when a playback rate is set

        internal ReplayPlaybackOperation(ReplayStorage storage, ReplayScene scene, ReplayPlaybackOptions options)
        {
            m_Frames = storage.Frames.ToArray();
            m_Scene = scene;
            m_Options = options;
            Duration = storage.Duration;
        }

        public float Duration { get; }
        public float PlaybackTime { get; private set; }
        public float PlaybackTimeScale { get; set; } = 1f;
        public bool IsReplayingOrPaused { get; private set; } = true;
        public UnityEvent OnPlaybackEnd { get; } = new UnityEvent();

        public void StopPlayback()
        {
            if (!IsReplayingOrPaused) return;
            IsReplayingOrPaused = false;
            ReplayManager.s_Playing.Remove(this);
            OnPlaybackEnd.Invoke();
        }

        // Resets the objects and shows the first frame at once.
        internal void Start()
        {
            foreach (ReplayRecordableBehaviour b in Behaviours()) b.ReplayReset();
            Apply();
            if (m_Frames.Length == 0) StopPlayback();
        }

        internal void Step(float dt)
        {
            if (m_Options != null && m_Options.PlaybackFPS > 0f)
            {
                m_Pending += dt;
                if (m_Pending < 1f / m_Options.PlaybackFPS) return;
                dt = m_Pending;
                m_Pending = 0f;
            }
            PlaybackTime = Mathf.Min(Duration, PlaybackTime + dt * Mathf.Max(0f, PlaybackTimeScale));
            Apply();
            // EndPlayback: stop at the last frame.
            if (PlaybackTime >= Duration) StopPlayback();
        }

        // Deserializes every frame up to the one after the playback time, then interpolates between
        // the frame at or before it and that one.
        private void Apply()
        {
            if (m_Frames.Length == 0) return;
            float now = m_Frames[0].Time + PlaybackTime;
            int from = 0;
            while (from + 1 < m_Frames.Length && m_Frames[from + 1].Time <= now) from++;
            int to = Math.Min(from + 1, m_Frames.Length - 1);
            while (m_Applied < to) Deserialize(m_Frames[++m_Applied]);

            float span = m_Frames[to].Time - m_Frames[from].Time;
            float blend = span > 0f ? Mathf.Clamp01((now - m_Frames[from].Time) / span) : 1f;
            foreach (ReplayRecordableBehaviour b in Behaviours())
            {
                try { b.ReplayUpdate(blend); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        private void Deserialize(ReplaySnapshot frame)
        {
            foreach (ReplayObject obj in m_Scene.Objects.ToArray())
            {
                if (obj == null || !frame.States.TryGetValue(obj.m_Id, out byte[][] states)) continue;
                ReplayRecordableBehaviour[] behaviours = obj.Behaviours;
                for (int i = 0; i < behaviours.Length && i < states.Length; i++)
                {
                    try { behaviours[i].OnReplayDeserialize(new ReplayState(states[i])); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }

        private IEnumerable<ReplayRecordableBehaviour> Behaviours()
        {
            foreach (ReplayObject obj in m_Scene.Objects.ToArray())
                if (obj != null)
                    foreach (ReplayRecordableBehaviour b in obj.Behaviours) yield return b;
        }
    }
}
