// Stand-in for the Unity engine (UnityEngine): audio. No sound is made; the audio step of EngineLoop.Frame
// calls OnAudioFilterRead with silent stereo buffers for the elapsed time and drops what it gets back.
using System;
using System.Reflection;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] m_Data;

        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            var clip = new AudioClip { samples = lengthSamples, channels = channels, frequency = frequency };
            clip.name = name;
            clip.m_Data = new float[lengthSamples * channels];
            return clip;
        }

        /// <summary>Writes interleaved samples from offsetSamples on, wrapping around the end as Unity does.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || m_Data.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length && i < m_Data.Length; i++) m_Data[(start + i) % m_Data.Length] = data[i];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }

    public sealed class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }

    public sealed class AudioSettings
    {
        public static int outputSampleRate => 48000;
    }

    public static partial class EngineLoop
    {
        const int AudioBlock = 1024;
        static double s_AudioFrames;
        static readonly float[] s_AudioBuffer = new float[AudioBlock * 2];
        static readonly Type[] s_FilterArgs = { typeof(float[]), typeof(int) };

        // Stereo blocks of 1024 frames at the output rate, for the unscaled time that has passed.
        static partial void AudioStep()
        {
            s_AudioFrames += s_UnscaledDeltaTime * (double)AudioSettings.outputSampleRate;
            while (s_AudioFrames >= AudioBlock)
            {
                s_AudioFrames -= AudioBlock;
                foreach (var b in s_Behaviours.ToArray())
                {
                    if (!b.m_Live || b.m_Destroyed) continue;
                    MethodInfo m = FindMessage(b.GetType(), "OnAudioFilterRead", s_FilterArgs);
                    if (m == null) continue;
                    // A filter on an AudioSource runs while it plays and the listener's pause does not hold it.
                    var src = b.GetComponent<AudioSource>();
                    if (src != null && (!src.enabled || !src.isPlaying || (AudioListener.pause && !src.ignoreListenerPause))) continue;
                    Array.Clear(s_AudioBuffer);
                    Invoke(b, m, new object[] { s_AudioBuffer, 2 });
                }
            }
        }
    }
}
