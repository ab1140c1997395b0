// Stand-in for the Unity engine (UnityEngine): Time, Input, Debug, Application, Screen, Cursor.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// The clock starts when the Time class is first used, so realtimeSinceStartup counts from
        /// then; in Unity it counts from application start.
        /// </summary>
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static float s_TimeScale = 1f;

        /// <summary>Scaled time of this frame (of this fixed step inside FixedUpdate).</summary>
        public static float time => (float)(EngineLoop.s_InFixedUpdate ? EngineLoop.s_FixedTime : EngineLoop.s_Time);
        public static float deltaTime => EngineLoop.s_InFixedUpdate ? fixedDeltaTime : EngineLoop.s_DeltaTime;
        public static float unscaledTime => (float)EngineLoop.s_UnscaledTime;
        public static float unscaledDeltaTime => EngineLoop.s_UnscaledDeltaTime;
        public static float fixedTime => (float)EngineLoop.s_FixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale
        {
            get => s_TimeScale;
            set => s_TimeScale = Math.Max(0f, value);
        }
        public static int frameCount => EngineLoop.s_FrameCount;
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        static string s_InputString = "";

        // Applies the key changes made since the last frame.
        internal static void BeginFrame(List<(KeyCode, bool)> events, string typed)
        {
            s_Down.Clear();
            s_Up.Clear();
            foreach (var (key, down) in events)
            {
                if (down) { if (s_Held.Add(key)) s_Down.Add(key); }
                else if (s_Held.Remove(key)) s_Up.Add(key);
            }
            s_InputString = typed;
        }

        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static bool anyKey => s_Held.Count > 0;
        public static bool anyKeyDown => s_Down.Count > 0;
        public static string inputString => s_InputString;

        /// <summary>Pixels from the bottom left of the screen, as set by EngineLoop.SetMousePosition.</summary>
        public static Vector3 mousePosition => EngineLoop.s_MousePosition;
    }

    public static class Debug
    {
        // Everything goes to standard error, so the host program's standard output stays its own.
        static void Write(string level, object message) => Console.Error.WriteLine(level + (message ?? "Null"));

        public static void Log(object message) => Write("", message);
        public static void Log(object message, Object context) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogError(object message, Object context) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);
    }

    public static class Application
    {
        /// <summary>
        /// This is always true, unlike Unity, where it is false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying => true;

        /// <summary>Stand-in: sets EngineLoop.QuitRequested for the host program.</summary>
        public static void Quit() => EngineLoop.QuitRequested = true;

        /// <summary>Stand-in: no browser here; the address is written to the console.</summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 whatever the display, while Unity reports the real
        /// window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        /// <summary>
        /// This only stores the value and locks or hides no real cursor, as Unity would.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
