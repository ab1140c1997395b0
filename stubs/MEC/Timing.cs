// Stand-in for More Effective Coroutines (namespace MEC): Timing runs IEnumerator<float> coroutines
// from its Update, once a frame. A yielded value is the Timing.LocalTime to resume at (WaitForSeconds
// returns now + seconds); 0, less, or a time already past resumes on the next frame. A coroutine runs
// its first step at once, inside RunCoroutine, and after that at most one step a frame. One that
// throws is logged and stopped; a destroyed Timing stops its coroutines.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MEC
{
    public class Timing : MonoBehaviour
    {
        // No SlowUpdate segment runs here (nothing uses one); the period is kept as set.
        public float TimeBetweenSlowUpdateCalls = 1f / 7f;

        sealed class Routine
        {
            public int Id;
            public Timing Owner;
            public IEnumerator<float> Body;
            public float ResumeAt;
            public int LastFrame;
        }

        static Timing s_Main;   // the instance the static RunCoroutine uses
        static int s_NextId;
        static readonly Dictionary<int, Routine> s_Running = new Dictionary<int, Routine>();
        readonly List<Routine> _routines = new List<Routine>();

        static float LocalTime => Time.time;

        public static float WaitForOneFrame => float.NegativeInfinity;

        public static float WaitForSeconds(float waitTime) => LocalTime + waitTime;

        public static CoroutineHandle RunCoroutine(IEnumerator<float> coroutine)
        {
            if (s_Main == null)
            {
                var go = new GameObject("Timing Controller");
                DontDestroyOnLoad(go);
                s_Main = go.AddComponent<Timing>();
            }
            return s_Main.RunCoroutineOnInstance(coroutine);
        }

        public CoroutineHandle RunCoroutineOnInstance(IEnumerator<float> coroutine)
        {
            if (coroutine == null) return default;
            var r = new Routine { Id = ++s_NextId, Owner = this, Body = coroutine };
            s_Running.Add(r.Id, r);
            _routines.Add(r);
            Step(r);
            return new CoroutineHandle(r.Id);
        }

        public static bool IsRunning(CoroutineHandle handle) => s_Running.ContainsKey(handle.Id);

        public static int KillCoroutines(CoroutineHandle handle)
        {
            if (!s_Running.TryGetValue(handle.Id, out var r)) return 0;
            Stop(r);
            return 1;
        }

        void Awake()
        {
            if (s_Main == null) s_Main = this;
        }

        void Update()
        {
            float now = LocalTime;
            int frame = Time.frameCount;
            foreach (var r in _routines.ToArray())
                if (s_Running.ContainsKey(r.Id) && r.LastFrame != frame && now >= r.ResumeAt) Step(r);
        }

        void OnDestroy()
        {
            foreach (var r in _routines.ToArray()) Stop(r);
            if (ReferenceEquals(s_Main, this)) s_Main = null;
        }

        static void Step(Routine r)
        {
            r.LastFrame = Time.frameCount;
            bool more;
            try { more = r.Body.MoveNext(); }
            catch (Exception e)
            {
                Debug.LogException(e);
                more = false;
            }
            if (!more) Stop(r);
            else r.ResumeAt = r.Body.Current;
        }

        static void Stop(Routine r)
        {
            s_Running.Remove(r.Id);
            r.Owner._routines.Remove(r);
        }
    }

    public struct CoroutineHandle : IEquatable<CoroutineHandle>
    {
        internal readonly int Id;

        internal CoroutineHandle(int id) { Id = id; }

        public bool IsValid => Id != 0;

        public bool Equals(CoroutineHandle other) => Id == other.Id;
        public override bool Equals(object obj) => obj is CoroutineHandle h && Equals(h);
        public override int GetHashCode() => Id;
        public static bool operator ==(CoroutineHandle a, CoroutineHandle b) => a.Id == b.Id;
        public static bool operator !=(CoroutineHandle a, CoroutineHandle b) => a.Id != b.Id;
    }
}
