using System;
using UnityEngine;

namespace ValsaVan.Net;

/// <summary>
/// Sums all voice/music streams into the main output. Runs on the audio
/// thread; everything it touches is preallocated volatile state.
/// </summary>
public sealed class VoiceMixer : MonoBehaviour
{
    internal static volatile VoiceStream[] Streams = new VoiceStream[0];
    internal static volatile float Master = 1f;
    internal static volatile int OutRate = 48000;

    /// <summary>
    /// Streams are read once into a local so a swap of the array on another thread cannot change it
    /// mid-mix.
    /// </summary>
    private void OnAudioFilterRead(float[] data, int channels)
    {
        var streams = Streams;
        if (streams.Length == 0) return;
        int frames = data.Length / Math.Max(1, channels);
        int outRate = OutRate;
        float master = Master;
        for (int i = 0; i < streams.Length; i++)
            streams[i].Render(data, channels, frames, outRate, master);
        // Summing several streams can exceed the [-1, 1] range, so each sample is limited after
        // all are mixed.
        for (int i = 0; i < data.Length; i++)
            data[i] = VoiceCore.SoftLimit(data[i]);
    }
}
