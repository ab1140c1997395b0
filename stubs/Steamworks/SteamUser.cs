// Stand-in for Steamworks.NET: SteamUser (own id, voice) and SteamFriends. The microphone records
// silence, 16-bit samples at 8000 Hz; GetVoice compresses them to 8-bit mu-law (8000 bytes a second),
// which DecompressVoice expands back to 16-bit PCM at the asked-for rate.
using System;
using System.Diagnostics;

namespace Steamworks
{
    public static class SteamUser
    {
        // The rate the stand-in microphone records at; mu-law makes one byte of each sample.
        private const int VoiceSampleRate = 8000;

        private static bool _recording;
        private static long _readUpTo;   // Stopwatch timestamp up to which the microphone has been read

        internal static void Reset() => _recording = false;

        public static CSteamID GetSteamID()
        {
            SteamAPI.Need();
            return new CSteamID(SteamStandIn.SteamId);
        }

        public static void StartVoiceRecording()
        {
            SteamAPI.Need();
            if (_recording) return;
            _recording = true;
            _readUpTo = Stopwatch.GetTimestamp();
        }

        public static void StopVoiceRecording()
        {
            SteamAPI.Need();
            _recording = false;
        }

        public static EVoiceResult GetVoice(bool bWantCompressed, byte[] pDestBuffer, uint cbDestBufferSize, out uint nBytesWritten)
        {
            SteamAPI.Need();
            nBytesWritten = 0;
            if (!_recording) return EVoiceResult.k_EVoiceResultNotRecording;
            long now = Stopwatch.GetTimestamp();
            long samples = (now - _readUpTo) * VoiceSampleRate / Stopwatch.Frequency;
            if (samples <= 0) return EVoiceResult.k_EVoiceResultNoData;
            long room = Math.Min(cbDestBufferSize, pDestBuffer?.Length ?? 0);
            if (room <= 0) return EVoiceResult.k_EVoiceResultBufferTooSmall;
            // What does not fit is dropped, so the microphone never falls behind the clock.
            if (samples > room) { samples = room; _readUpTo = now; }
            else _readUpTo += samples * Stopwatch.Frequency / VoiceSampleRate;
            var recorded = new short[samples];   // the microphone hears silence
            for (int i = 0; i < samples; i++) pDestBuffer[i] = MuLaw(recorded[i]);
            nBytesWritten = (uint)samples;
            return EVoiceResult.k_EVoiceResultOK;
        }

        public static EVoiceResult DecompressVoice(byte[] pCompressed, uint cbCompressed, byte[] pDestBuffer, uint cbDestBufferSize, out uint nBytesWritten, uint nDesiredSampleRate)
        {
            SteamAPI.Need();
            nBytesWritten = 0;
            int inSamples = (int)Math.Min(cbCompressed, (uint)(pCompressed?.Length ?? 0));
            if (inSamples == 0) return EVoiceResult.k_EVoiceResultNoData;
            int rate = nDesiredSampleRate > 0 ? (int)nDesiredSampleRate : VoiceSampleRate;
            int outSamples = (int)((long)inSamples * rate / VoiceSampleRate);
            nBytesWritten = (uint)outSamples * 2;
            if (nBytesWritten > Math.Min(cbDestBufferSize, (uint)(pDestBuffer?.Length ?? 0))) return EVoiceResult.k_EVoiceResultBufferTooSmall;
            // Expanded, then linearly resampled from the recording rate to the asked-for rate.
            double step = (double)VoiceSampleRate / rate;
            for (int i = 0; i < outSamples; i++)
            {
                double pos = i * step;
                int i0 = Math.Min((int)pos, inSamples - 1), i1 = Math.Min(i0 + 1, inSamples - 1);
                double frac = pos - i0;
                short s0 = Linear(pCompressed[i0]), s1 = Linear(pCompressed[i1]);
                short v = (short)Math.Round(s0 + (s1 - s0) * frac);
                pDestBuffer[i * 2] = (byte)v;
                pDestBuffer[i * 2 + 1] = (byte)(v >> 8);
            }
            return EVoiceResult.k_EVoiceResultOK;
        }

        // G.711 mu-law: sign, a 3-bit segment and a 4-bit step of the biased magnitude, inverted.
        private static byte MuLaw(short pcm)
        {
            int sign = pcm < 0 ? 0x80 : 0;
            int mag = Math.Min(Math.Abs((int)pcm), 32635) + 0x84;
            int seg = 7;
            for (int mask = 0x4000; (mag & mask) == 0 && seg > 0; mask >>= 1) seg--;
            return (byte)~(sign | (seg << 4) | ((mag >> (seg + 3)) & 0x0F));
        }

        private static short Linear(byte mu)
        {
            int b = ~mu & 0xFF;
            int mag = ((((b & 0x0F) << 3) + 0x84) << ((b >> 4) & 0x07)) - 0x84;
            return (short)((b & 0x80) != 0 ? -mag : mag);
        }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName()
        {
            SteamAPI.Need();
            return string.IsNullOrEmpty(SteamStandIn.PersonaName) ? SteamStandIn.SteamId.ToString() : SteamStandIn.PersonaName;
        }

        // The stand-in's user has no friends and has blocked nobody.
        public static EFriendRelationship GetFriendRelationship(CSteamID steamIDFriend)
        {
            SteamAPI.Need();
            return EFriendRelationship.k_EFriendRelationshipNone;
        }

        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
        {
            // There is no overlay to show and nobody to invite.
            SteamAPI.Need();
        }
    }

    public enum EVoiceResult
    {
        k_EVoiceResultOK = 0,
        k_EVoiceResultNotRecording = 2,
        k_EVoiceResultNoData = 3,
        k_EVoiceResultBufferTooSmall = 4,
    }

    public enum EFriendRelationship
    {
        k_EFriendRelationshipNone = 0,
        k_EFriendRelationshipFriend = 3,
        k_EFriendRelationshipIgnored = 5,
    }
}
