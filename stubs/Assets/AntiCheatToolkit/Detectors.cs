// Stand-in for Anti-Cheat Toolkit (CodeStage.AntiCheat.Detectors): the speed-hack detector and the
// obscured-value cheating detector, each a MonoBehaviour on its own GameObject; destroying the
// component stops it and removes its GameObject.
using System;
using System.Diagnostics;
using UnityEngine;

namespace CodeStage.AntiCheat.Detectors
{
    public sealed class SpeedHackDetector : MonoBehaviour
    {
        private Action m_Callback;
        private float m_Interval;
        private byte m_MaxFalsePositives;
        private readonly Stopwatch m_Wall = new Stopwatch();
        private double m_WallMark;
        private float m_GameMark;
        private int m_Strikes;

        public static SpeedHackDetector StartDetection(Action callback, float interval, byte maxFalsePositives)
        {
            var go = new GameObject("Speed Hack Detector");
            DontDestroyOnLoad(go);
            var d = go.AddComponent<SpeedHackDetector>();
            d.m_Callback = callback;
            d.m_Interval = interval;
            d.m_MaxFalsePositives = maxFalsePositives;
            d.m_GameMark = Time.unscaledTime;
            d.m_Wall.Start();
            return d;
        }

        // Every interval of wall time: a game clock more than 10% ahead of the wall clock is one strike;
        // more than maxFalsePositives strikes in a row is a detection.
        void Update()
        {
            double wall = m_Wall.Elapsed.TotalSeconds;
            double wallStep = wall - m_WallMark;
            if (wallStep < m_Interval) return;
            float gameStep = Time.unscaledTime - m_GameMark;
            m_WallMark = wall;
            m_GameMark = Time.unscaledTime;
            if (gameStep <= wallStep * 1.1)
            {
                m_Strikes = 0;
                return;
            }
            if (++m_Strikes <= m_MaxFalsePositives) return;
            m_Strikes = 0;
            m_Callback?.Invoke();
        }

        void OnDestroy() => Destroy(gameObject);
    }

    public sealed class ObscuredCheatingDetector : MonoBehaviour
    {
        private static ObscuredCheatingDetector s_Running;
        private Action m_Callback;

        public static ObscuredCheatingDetector StartDetection(Action callback)
        {
            var go = new GameObject("Obscured Cheating Detector");
            DontDestroyOnLoad(go);
            var d = go.AddComponent<ObscuredCheatingDetector>();
            d.m_Callback = callback;
            s_Running = d;
            return d;
        }

        // Called by the obscured types when a stored value fails its check.
        internal static void OnTamperFound()
        {
            if (s_Running != null) s_Running.m_Callback?.Invoke();
        }

        void OnDestroy()
        {
            if (ReferenceEquals(s_Running, this)) s_Running = null;
            Destroy(gameObject);
        }
    }
}
