using System;
using BepInEx.Configuration;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;
using ValsaVan.Net;

namespace ValsaVan
{
    // One block-rate snapshot of a listener voice's shape. The audio
    // thread eases between snapshots.
    public struct VoiceShape
    {
        public VoiceRoute Kind;
        public float GainL, GainR; // stereo gains, distance-falloff + pan
        public float HighPassHz;   // 0 = off
        public float LowPassHz;    // 16000 = off
        public float Drive;        // 0 = clean clamp, >= 1 = distorted radio
        public float Noise;        // squelch static amplitude
        public float SphereR;      // tower: volumetric wetness (m)
        public bool Self;          // your own voice talking back: natural, centred
    }

    // Playback ring: decode thread (network) appends PCM; the audio thread
    // resamples and pulls. Both sides take the lock, both sides are tiny.
    // Anti-jitter: hold JitterSamples before the first sample plays,
    // resync if the ring over- or under-runs.
    public sealed class VoiceStream
    {
        readonly float[] _ring;          // mono, source rate
        public readonly object Lock = new object();
        int _read, _count;
        public int JitterSamples;        // prebuffer target + resync floor
        public int MaxSamples;           // > this = consumer stalled: resync to floor
        public readonly int SourceRate;
        bool _playing;                   // primed: prebuffer reached once
        bool _wasRadio;                  // last primed burst was radio: squelch tail when it ends
        double _frac;
        public VoiceShape Target;        // written by the network thread

        public bool Playing { get { lock (Lock) return _playing; } }
        public int Buffered { get { lock (Lock) return _count; } }

        public VoiceStream(int sourceRate, int jitterMs)
        {
            SourceRate = Mathf.Max(1, sourceRate);
            _ring = new float[SourceRate * 2];   // 2 s
            SetJitter(jitterMs);
        }

        public void SetJitter(int ms)
        {
            // Floors at 2 samples because interpolation reads the current and the next sample. At
            // 48000 Hz and 80 ms: 48000 * 80 / 1000 = 3840 samples.
            JitterSamples = Mathf.Max(2, SourceRate * Mathf.Max(0, ms) / 1000);
            // Overrun ceiling sits 0.3 s of source audio above the floor, capped one below the
            // ring size. At 48000 Hz with 3840 jitter: min(95999, 3840 + 14400) = 18240.
            MaxSamples = Mathf.Min(_ring.Length - 1, JitterSamples + SourceRate * 3 / 10);
        }

        public void Push(byte[] pcm, int bytes)
        {
            lock (Lock)
            {
                int n = bytes / 2, cap = _ring.Length;
                for (int i = 0; i < n; i++)
                {
                    // Little-endian signed 16-bit PCM. An odd trailing byte is ignored because n
                    // rounds down.
                    short s = (short)(pcm[2 * i] | (pcm[2 * i + 1] << 8));
                    if (_count == cap) { _read = (_read + 1) % cap; _count--; } // ring full: drop oldest
                    _ring[(_read + _count) % cap] = s / 32768f;
                    _count++;
                }
                if (_count > MaxSamples) // stalled consumer: fast-forward to the floor
                {
                    // Drops the oldest samples so exactly JitterSamples remain, trading a skip for
                    // bounded latency.
                    int drop = _count - JitterSamples;
                    _read = (_read + drop) % cap;
                    _count -= drop;
                }
            }
        }

        public void Clear()
        {
            // Resetting the filters with the ring stops a stale filter tail from leaking into the
            // next burst.
            lock (Lock) { _read = _count = 0; _playing = false; _frac = 0; _hp.Clear(); _lp1.Clear(); _lp2.Clear(); }
        }

        // Shape state (audio thread): the gains glide across the block
        // toward the latest Target, and the 2 x LP12 filters keep their
        // state across retunes.
        VoiceShape _cur; bool _haveCur;
        Biquad _hp, _lp1, _lp2;
        float _fHp = -1, _fLp = -1;
        int _squelch;
        uint _rng = 2463534242u;

        // Mix this stream into the interleaved output buffer (additive).
        public void Render(float[] data, int channels, int frames, int outRate, float master)
        {
            lock (Lock)
            {
                bool radio = Target.Drive >= 1f;
                if (!_playing)
                {
                    if (_count < JitterSamples)
                    {
                        // A radio burst just ended: play the squelch tail.
                        if (_wasRadio && _squelch <= 0) { _squelch = -(outRate / 25); _wasRadio = false; }
                        if (_squelch >= 0) return;
                    }
                    else { _playing = true; if (radio) _squelch = outRate / 80; _wasRadio = radio; }
                }
                // The first render snaps to Target so gains do not glide in from zero.
                if (!_haveCur) { _cur = Target; _haveCur = true; }
                var from = _cur;
                var to = Target;                               // atomic copy from the network thread
                _cur = to;
                // Retunes only on a change over 1 Hz. This avoids recomputing coefficients every
                // block, and the 0.7071 Q gives a Butterworth response.
                if (Math.Abs(to.HighPassHz - _fHp) > 1f) { _fHp = to.HighPassHz; if (_fHp > 0) _hp.HighPass(_fHp, outRate, 0.70710677f); }
                if (Math.Abs(to.LowPassHz - _fLp) > 1f) { _fLp = to.LowPassHz; _lp1.LowPass(_fLp, outRate, 0.70710677f); _lp2.LowPass(_fLp, outRate, 0.70710677f); }
                // Source samples advanced per output frame. 16000 Hz into 48000 Hz gives 0.333, so
                // each source sample spans three frames.
                double step = (double)SourceRate / outRate;
                int cap = _ring.Length;
                for (int o = 0; o < frames; o++)
                {
                    float v = 0f;
                    if (_playing)
                    {
                        // Needs two samples to interpolate. Dropping to unprimed waits for a fresh
                        // prebuffer instead of playing a partial one.
                        if (_count < 2) { _playing = false; } // underrun: re-prime, no clicks
                        else
                        {
                            float a = _ring[_read], b = _ring[(_read + 1) % cap];
                            v = a + (b - a) * (float)_frac;
                            _frac += step;
                            // The _count > 1 guard never consumes the last sample. A leftover
                            // _frac carries over to the next block.
                            while (_frac >= 1.0 && _count > 1)
                            {
                                _frac -= 1.0;
                                _read = (_read + 1) % cap;
                                _count--;
                            }
                        }
                    }
                    if (_squelch != 0) // static burst over an opening or closing squelch: audio thread only
                    {
                        _rng ^= _rng << 13; _rng ^= _rng >> 17; _rng ^= _rng << 5;
                        // Maps the low 16 bits to roughly [-1, 1), then scales to 0.25 amplitude.
                        v += (((_rng & 0xffff) / 32768f) - 1f) * 0.25f;
                        _squelch += _squelch > 0 ? -1 : 1;
                    }
                    if (_fHp > 0) v = _hp.Process(v);
                    v = _lp2.Process(_lp1.Process(v));         // 24 dB/oct radio chop
                    if (to.Drive > 0) v = VoiceCore.Drive(v, to.Drive);
                    if (to.Noise > 0 && _playing)
                    {
                        _rng ^= _rng << 13; _rng ^= _rng >> 17; _rng ^= _rng << 5; // xorshift32: audio thread, no alloc
                        v += (((_rng & 0xffff) / 32768f) - 1f) * to.Noise;
                    }
                    // Interpolation weight runs 0 to 1 across the block so gain changes never step
                    // within a buffer. A one-frame block goes straight to the target.
                    float f = frames > 1 ? o / (float)(frames - 1) : 1f;
                    float gl = (from.GainL + (to.GainL - from.GainL) * f) * master;
                    float gr = (from.GainR + (to.GainR - from.GainR) * f) * master;
                    // Mono output averages the two gains, so panning becomes plain level.
                    if (channels == 1) data[o] += v * 0.5f * (gl + gr);
                    else { data[o * channels] += v * gl; data[o * channels + 1] += v * gr; }
                }
            }
        }

    }
}
