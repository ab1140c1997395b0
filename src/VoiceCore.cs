/*
 * Holds the voice-chat rules that need no game objects, plus small stateful helpers for host and
 * client. Route decides, for one speaker and one listener, which route a voice chunk takes; the
 * host can then limit concurrent speakers per listener with VoiceSlots and relayed bytes with
 * VoiceBudget before framing chunks with WriteDown. Clients read chunks with ReadDown, filter them
 * with Accept, scale them by RouteVolume and colour them with Shape, Biquad, Drive and SoftLimit.
 * On the sending side VoiceKeys and VoiceGate decide when capture is on, using levels from RmsDb.
 * The command and volume-line parsers turn chat text and saved lines into values.
 */
using System;
using System.Collections.Generic;
using ValsaVan.Net;
using UnityEngine;

namespace ValsaVan
{
    // Voice rules free of game objects: routing, wire format, metering, shaping,
    // commands and per-player volume lines.
    public static class VoiceCore
    {
        public const int CaptureBuffer = 8192;
        public const int DecodeBuffer = 20480;
        public const int MinDecodeRate = 11025;
        public const int MaxDecodeRate = 48000;
        public const int MaxChunkBytes = 1100;
        public const int OcclusionMask = 1 << 23 | 1;
        public const float FullVolumeMeters = 3f;
        public const int HostVoicesPerListener = 10;

        // Decode rate for a device output rate, clamped to 11025..48000.
        public static int DecodeRate(int outputRate)
        {
            // An 8000 Hz device decodes at 11025 and a 96000 Hz device at 48000.
            return Math.Max(MinDecodeRate, Math.Min(MaxDecodeRate, outputRate));
        }

        /// <summary>
        /// Checks run in priority order: rules off, a muted speaker or a self-send gives None; the
        /// lobby phase decides on its own; a dead speaker is handled by the Dead setting; a live
        /// radio speaker reaches teammates only; everyone else falls through to intercom, team and
        /// range checks.
        /// </summary>
        public static VoiceRoute Route(VoiceChannel ch, VoicePeer s, VoicePeer l, VoiceRules r, bool lobbyPhase)
        {
            if (!r.On || s.Muted || l.Conn == s.Conn) return VoiceRoute.None;
            if (lobbyPhase) return r.Lobby ? VoiceRoute.Lobby : VoiceRoute.None;
            if (!s.InMatch || !l.InMatch) return VoiceRoute.None;
            if (!s.Alive)
            {
                if (r.Dead == DeadVoice.Silent) return VoiceRoute.None;
                // Under DeadOnly the dead hear the dead and nobody else does; under any other
                // setting a dead speaker on Proximity falls through to the checks below.
                if (r.Dead == DeadVoice.DeadOnly) return (!l.Alive) ? VoiceRoute.Dead : VoiceRoute.None;
                if (ch == VoiceChannel.Radio)                                                   // dead: radio stays dark
                    return VoiceRoute.None;
            }
            else if (ch == VoiceChannel.Radio)
            {
                if (!r.Radio || l.Team != s.Team) return VoiceRoute.None;
                return VoiceRoute.Radio;
            }
            // Vehicle 0 means none, so two players on foot never share an intercom; intercom also
            // skips the team and range checks.
            if (s.Alive && l.Alive && s.Vehicle != 0 && s.Vehicle == l.Vehicle)               // same vehicle pre-empts team
                return VoiceRoute.Intercom;
            if (!r.EnemiesHear && l.Team != s.Team) return VoiceRoute.None;
            // Range is a straight-line distance between the two positions, with no height or
            // occlusion taken into account.
            if ((l.Pos - s.Pos).magnitude > r.Range) return VoiceRoute.None;
            return VoiceRoute.Proximity;
        }

        // Upstream: u8 channel, u16 seq, Opus bytes. Downstream: i32 speaker conn,
        // u8 route, u16 seq, Opus bytes.
        public static void WriteUp(PWriter w, VoiceChannel ch, ushort seq, byte[] data, int count)
        {
            w.U8((byte)ch);
            w.U16(seq);
            w.Raw(new ArraySegment<byte>(data, 0, count));
        }

        public static bool ReadUp(ref PReader r, out VoiceChannel ch, out ushort seq, out ArraySegment<byte> data)
        {
            ch = 0; seq = 0; data = default(ArraySegment<byte>);
            // Three header bytes plus at least one payload byte make 4 the minimum; a channel
            // above 1, or an empty or oversized payload, fails.
            if (r.Remaining < 4) return false;
            byte c = r.U8();
            seq = r.U16();
            data = r.Rest();
            if (c > 1 || data.Count == 0 || data.Count > MaxChunkBytes) return false;
            ch = (VoiceChannel)c;
            return true;
        }

        public static void WriteDown(PWriter w, int speaker, VoiceRoute route, ushort seq, ArraySegment<byte> data)
        {
            w.I32(speaker);
            w.U8((byte)route);
            w.U16(seq);
            w.Raw(data);
        }

        // A route outside Self..Lobby is dropped.
        public static bool ReadDown(ref PReader r, out int speaker, out VoiceRoute route, out ushort seq, out ArraySegment<byte> data)
        {
            speaker = 0; route = VoiceRoute.None; seq = 0; data = default(ArraySegment<byte>);
            // Seven header bytes plus one payload byte make 8; route byte 0 is None and above 6 is
            // out of range, and both are refused.
            if (r.Remaining < 8) return false;
            speaker = r.I32();
            byte c = r.U8();
            seq = r.U16();
            data = r.Rest();
            if (c == 0 || c > 6 || data.Count == 0 || data.Count > MaxChunkBytes) return false;
            route = (VoiceRoute)c;
            return true;
        }

        // Level in dBFS of little-endian 16-bit mono PCM, floored at -120.
        public static float RmsDb(byte[] pcm, int bytes)
        {
            int n = bytes / 2;                                              // int16 mono
            if (n <= 0) return -120f;
            double sum = 0;
            for (int i = 0; i < n; i++)
            {
                // Two bytes form one little-endian sample, low byte first; an odd trailing byte is
                // ignored because n rounds down.
                short s = (short)(pcm[i * 2] | pcm[i * 2 + 1] << 8);
                sum += (double)s * s;
            }
            double rms = Math.Sqrt(sum / n);
            // A full-scale square wave has rms 32768 and gives 0 dB, half scale gives about -6 dB,
            // and digital silence returns -120.
            return rms < 1e-9 ? -120f : (float)Math.Max(-120, 20 * Math.Log10(rms / 32768));
        }

        // Equal-power pan: local is the speaker's head in listener-local space
        // (x = right, z = forward). Returns gains with gl*gl+gr*gr = 1.
        public static void Pan(Vector3 local, out float gl, out float gr)
        {
            float h = (float)Math.Sqrt(local.x * local.x + local.z * local.z);
            // Only the horizontal direction counts: a speaker straight ahead gives az = pi/4 and
            // both gains about 0.707, one to the right gives gl 0 and gr 1, and one directly above
            // or below is treated as centred.
            double az = ((h < 1e-4f ? 0f : Mathf.Clamp(local.x / h, -1f, 1f)) + 1) * Math.PI / 4;
            gl = (float)Math.Cos(az); gr = (float)Math.Sin(az);
        }

        // Falloff after distance: full inside `full`, silent at/after `range`,
        // eased power between. Silent beyond `full` when range<=full.
        public static float DistanceGain(float d, float full, float range)
        {
            if (d <= full) return 1;
            if (d >= range || range <= full) return 0;
            // With full 3 and range 33, a speaker at 18 m gives (1 - 0.5)^1.6, about 0.33.
            return (float)Math.Pow(1 - (d - full) / (range - full), 1.6);
        }

        // How a source is shaped per route. Proximity: pan (when direction3D), distance
        // roll-off and lowpass, darkening from behind, and occlusion (0 open .. 1 blocked)
        // taking up to 55% of the gain and pulling the lowpass toward 700 Hz.
        // Radio and Intercom: band-limited with drive when radioFx, Radio with added noise.
        // Dead: fixed gain with a 120-9000 Hz band. Other routes stay flat.
        public static VoiceShape Shape(VoiceRoute route, Vector3 local, float range, float occlusion,
                                       bool radioFx, bool direction3D = true)
        {
            // Defaults are centred equal-power gains with a wide-open filter, which routes without
            // their own case, or without effects, keep.
            var v = new VoiceShape { GainL = 0.70710677f, GainR = 0.70710677f, LowPassHz = 20000, HighPassHz = 0 };
            switch (route)
            {
                case VoiceRoute.Proximity:
                {
                    float d = local.magnitude;
                    if (direction3D) Pan(local, out v.GainL, out v.GainR);
                    float g = DistanceGain(d, FullVolumeMeters, range);
                    // The lowpass falls linearly from 18 kHz at full volume to 6 kHz at the range
                    // edge; with range 33, 18 m gives 12 kHz.
                    float f = (range <= FullVolumeMeters) ? 18000f
                        : 18000f - 12000f * Mathf.Clamp01((d - FullVolumeMeters) / (range - FullVolumeMeters));
                    // rear is 0 for a speaker level or ahead and 1 directly behind, where gain is
                    // cut to 75% and the lowpass to 55%.
                    float rear = (direction3D && d > 1e-3f && local.z < 0) ? Math.Min(1f, -local.z / d) : 0f;
                    g *= 1 - 0.25f * rear;
                    f *= 1 - 0.45f * rear;
                    float shadow = Math.Max(0f, Math.Min(1f, occlusion));
                    g *= 1 - 0.55f * shadow;
                    // Fully occluded (1) leaves 45% of the gain and moves the lowpass all the way
                    // to 700 Hz; 0.5 leaves 72.5% and goes halfway.
                    f += (700f - f) * shadow;
                    v.GainL *= g; v.GainR *= g;
                    v.LowPassHz = f; v.HighPassHz = 80;
                    break;
                }
                case VoiceRoute.Radio:
                    if (radioFx) { v.HighPassHz = 350; v.LowPassHz = 3200; v.Drive = 1.8f; v.Noise = 0.012f; }
                    break;
                case VoiceRoute.Intercom:
                    if (radioFx) { v.HighPassHz = 180; v.LowPassHz = 6500; v.Drive = 0.6f; }
                    break;
                case VoiceRoute.Dead:
                    v.GainL = v.GainR = 0.6010408f;                         // 20 log10(.6010408) = -4.42 dB
                    v.HighPassHz = 120; v.LowPassHz = 9000;
                    break;
            }
            return v;
        }

        // Soft limiter: identity through |x| = 0.8, tanh-shaped shoulder approaching
        // +/-1.0 asymptotically.
        public static float SoftLimit(float x)
        {
            float a = Math.Abs(x);
            if (a <= 0.8f) return x;
            // An input of 1.0 comes out at about 0.952, and even very large inputs stay below 1.0.
            float y = 0.8f + 0.2f * (float)Math.Tanh((a - 0.8f) / 0.2f);
            return x < 0 ? -y : y;
        }

        // Drive by proportional tanh pre-gain and division by the saturation ceiling so
        // the result never exceeds the input amplitude (no loudness jump) and silence
        // stays silence; drive 0 is identity.
        public static float Drive(float x, float drive)
        {
            // The divisor fixes full scale: inputs of 1 and -1 map to exactly 1 and -1 for any
            // positive drive.
            return drive <= 0 ? x : (float)Math.Tanh(x * (1 + drive)) / (float)Math.Tanh(1 + drive);
        }

        // /mute /unmute /mutes /silence /unsilence /volume [name] [0-200].
        // Case-insensitive, leading '/' or '!'; false for everything else including
        // unknown commands, which pass through to chat.
        public static bool ParseCommand(string text, out string cmd, out string arg)
        {
            cmd = arg = "";
            if (string.IsNullOrEmpty(text)) return false;
            string t = text.Trim();
            if (t.Length < 2 || (t[0] != '/' && t[0] != '!')) return false;
            int sp = t.IndexOf(' ');
            // "/Mute Alex" yields head "mute" and arg "Alex"; "!vol" becomes "volume" with an
            // empty arg.
            string head = (sp < 0 ? t.Substring(1) : t.Substring(1, sp - 1)).ToLowerInvariant();
            if (head == "vol") head = "volume";
            switch (head)
            {
                case "mute": case "unmute": case "mutes":
                case "silence": case "unsilence": case "volume":
                    cmd = head;
                    arg = sp < 0 ? "" : t.Substring(sp + 1).Trim();
                    return true;
                default:
                    return false;
            }
        }

        // /volume argument: "[name] [0-200]", the percent optional (-1 when absent).
        // A trailing '%' is accepted.
        public static void ParseVolumeArg(string arg, out string name, out int percent)
        {
            name = (arg ?? "").Trim();
            percent = -1;
            int sp = name.LastIndexOf(' ');
            int v;
            // "Alex 150%" gives name Alex and 150, "Alex 300" gives 200, while "Alex" or a lone
            // "150" keeps the whole text as the name with percent -1.
            if (sp <= 0) return;
            if (!int.TryParse(name.Substring(sp + 1).TrimEnd('%'), out v)) return;
            percent = Math.Max(0, Math.Min(200, v));
            name = name.Substring(0, sp).Trim();
        }

        // Per-player lines, "steamid64<TAB>percent", skipping empty, comment and invalid
        // lines; zero ids and bad percents are ignored.
        public static bool ParseVolumeLine(string line, out ulong id, out float volume)
        {
            id = 0; volume = 1f;
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#")) return false;
            string[] parts = line.Split('\t');
            ulong sid;
            int pct;
            if (parts.Length < 2 || !ulong.TryParse(parts[0].Trim(), out sid) || sid == 0) return false;
            if (!int.TryParse(parts[1].Trim().TrimEnd('%'), out pct)) return false;
            id = sid;
            // The percent is clamped to 0..200 and stored as a factor, so a line with 50 after the
            // tab gives 0.5 and 250 gives 2.0.
            volume = Math.Max(0, Math.Min(200, pct)) / 100f;
            return true;
        }

        // Local receive gate, evaluated in order: Self always passes; mute-blocked kills
        // blocked speakers; friends-only kills non-friends; hear-dead off kills Dead and
        // any dead speaker in the match; hear-enemies off kills Proximity and Dead from
        // other-team speakers in the match. Everything else passes.
        public static bool Accept(VoiceRoute route, bool inMatch, byte speakerTeam,
            byte myTeam, bool speakerDead, bool friend, bool blocked, VoiceListenPrefs p)
        {
            // Self skips every preference, so a player's own loopback is never filtered.
            if (route == VoiceRoute.Self) return true;
            if (p.MuteBlocked && blocked) return false;
            if (p.FriendsOnly && !friend) return false;
            // inMatch matters here: outside a match, a dead flag alone does not silence a speaker.
            if (!p.HearDead && (route == VoiceRoute.Dead || (inMatch && speakerDead))) return false;
            if (!p.HearEnemies && inMatch && speakerTeam != myTeam &&
                (route == VoiceRoute.Proximity || route == VoiceRoute.Dead)) return false;
            return true;
        }

        // Per-route volume multiplier.
        public static float RouteVolume(VoiceRoute r, VoiceMix m)
        {
            switch (r)
            {
                case VoiceRoute.Lobby: return m.Lobby;
                case VoiceRoute.Intercom: return m.Intercom;
                case VoiceRoute.Radio: return m.Radio;
                case VoiceRoute.Proximity: case VoiceRoute.Dead: return m.Nearby;
                default: return 1f;                                          // Self is never multiplied
            }
        }

        // PCM for a talk cue: a decaying 8 ms click (2 kHz on start, 1.5 kHz on stop) or a
        // 70 ms tone (1.2 kHz on start, 800 Hz on stop), with 3 ms fades.
        public static byte[] Cue(VoiceCue kind, bool start, int rate)
        {
            if (kind == VoiceCue.Off || rate <= 0) return new byte[0];
            bool click = kind == VoiceCue.Click;
            double durMs = click ? 8 : 70;
            double firstF = click ? (start ? 2000 : 1500) : (start ? 1200 : 800);
            // At 48000 Hz a tone is 3360 samples with a 144-sample fade and a click is 384
            // samples; each sample takes two bytes.
            int n = (int)(rate * durMs / 1000), fade = Math.Max(1, rate * 3 / 1000);
            var pcm = new byte[n * 2];
            for (int i = 0; i < n; i++)
            {
                // The envelope ramps over the first and last fade samples; a click also decays
                // linearly across its length.
                double env = Math.Min(1, Math.Min((double)(i + 1) / fade, (double)(n - i) / fade));
                if (click) env *= 1 - (double)i / n;
                short v = (short)Math.Round(9830.1 * env * Math.Sin(2 * Math.PI * firstF * i / rate));
                pcm[i * 2] = (byte)v; pcm[i * 2 + 1] = (byte)(v >> 8);
            }
            return pcm;
        }

        // Open-mic suggestion: 20th percentile of local samples, minus 6 dB headroom,
        // clamped to -70..-10 dB. NaN for fewer than 10 samples above -90 dB.
        public static float CalibrateOpenMic(IList<float> levelsDb)
        {
            var v = new List<float>();
            foreach (float db in levelsDb) if (db > -90) v.Add(db);
            if (v.Count < 10) return float.NaN;
            v.Sort();
            // With 20 usable samples the index is floor(0.2 * 19) = 3, the fourth quietest; a
            // value of -48 suggests -54 dB.
            float p = v[(int)Math.Floor(0.2 * (v.Count - 1))];
            return (float)Math.Round(Math.Max(-70, Math.Min(-10, p - 6)));
        }

        // Exact case-insensitive match wins; otherwise prefix, then substring-contains,
        // each only when unique; ambiguous or empty is an error the chat output names.
        public static int FindPlayer(IList<string> names, string query, out string error)
        {
            error = null;
            string q = (query ?? "").Trim();
            if (q.Length == 0) { error = "Name a player, for example /mute Alex."; return -1; }
            for (int i = 0; i < names.Count; i++)
                if (string.Equals(names[i], q, StringComparison.OrdinalIgnoreCase)) return i;
            Func<string, bool>[] crit = new Func<string, bool>[] {
                delegate (string n) { return n.StartsWith(q, StringComparison.OrdinalIgnoreCase); },
                delegate (string n) { return n.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0; } };
            // Prefix is tried before contains, so for "Alexa" and "Alex B" the query "alex" is
            // ambiguous at prefix level, while "ex b" misses prefix and then matches only "Alex
            // B".
            for (int c = 0; c < crit.Length; c++)
            {
                var hits = new List<int>();
                for (int i = 0; i < names.Count; i++) if (crit[c](names[i] ?? "")) hits.Add(i);
                if (hits.Count == 1) return hits[0];
                if (hits.Count > 1)
                {
                    var shown = hits.ConvertAll<string>(delegate (int i) { return names[i]; });
                    error = "'" + q + "' matches " + hits.Count + " players: " +
                        string.Join(", ", shown.GetRange(0, Math.Min(5, hits.Count)).ToArray()) + ". Type more of the name.";
                    return -1;
                }
            }
            error = "No player named '" + q + "'.";
            return -1;
        }
    }

    // Host-side voice slots: each listener hears at most `max` speakers at once, nearer
    // speakers taking the place of the farthest; a slot lapses after Hold seconds unused.
    public sealed class VoiceSlots
    {
        public const float Hold = 0.6f;
        private readonly Dictionary<int, List<Slot>> _byListener = new Dictionary<int, List<Slot>>();

        private sealed class Slot
        {
            public int Speaker;
            public float Dist;
            public float Last;
        }

        /// <summary>
        /// Returns whether this speaker may reach this listener now; a speaker already holding a
        /// slot always passes and refreshes its distance and time.
        /// </summary>
        public bool Admit(int listener, int speaker, float dist, float now, int max)
        {
            List<Slot> slots;
            if (!_byListener.TryGetValue(listener, out slots)) _byListener[listener] = slots = new List<Slot>();
            // Lapsed slots are dropped before any decision, so a speaker silent for over 0.6 s
            // must compete again.
            slots.RemoveAll(delegate (Slot x) { return now - x.Last > Hold; });
            foreach (var s in slots)
                if (s.Speaker == speaker) { s.Dist = dist; s.Last = now; return true; }
            // A max of 0 or less still allows one slot.
            if (slots.Count < Math.Max(1, max))
            {
                slots.Add(new Slot { Speaker = speaker, Dist = dist, Last = now });
                return true;
            }
            Slot farthest = null;
            foreach (var s in slots)
                if (farthest == null || s.Dist > farthest.Dist) farthest = s;
            // A newcomer wins only when strictly nearer than the farthest holder; with 10 slots
            // full and the farthest at 40 m, a speaker at 5 m takes that slot and one at 40 m is
            // refused.
            if (farthest != null && dist < farthest.Dist)
            {
                farthest.Speaker = speaker; farthest.Dist = dist; farthest.Last = now;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the connection both as a listener and from every other listener's slots, so a
        /// leaving player frees its places at once.
        /// </summary>
        public void Forget(int conn)
        {
            _byListener.Remove(conn);
            foreach (var slots in _byListener.Values)
                slots.RemoveAll(delegate (Slot x) { return x.Speaker == conn; });
        }

        public void Clear() { _byListener.Clear(); }
    }

    // Token bucket per connection for relayed voice bytes: refills at BytesPerSecond
    // up to Burst.
    public sealed class VoiceBudget
    {
        public const float BytesPerSecond = 12288f;
        public const float Burst = 16384f;
        /// <summary>
        /// Each entry holds the current tokens at index 0 and the time of the last refill at index
        /// 1.
        /// </summary>
        private readonly Dictionary<int, float[]> _buckets = new Dictionary<int, float[]>();
        public bool Take(int conn, int bytes, float now)
        {
            float[] s;
            // A new connection starts with a full Burst of 16384 bytes.
            if (!_buckets.TryGetValue(conn, out s)) _buckets[conn] = s = new float[] { Burst, now };
            // Refill is elapsed time times the rate, capped at Burst; an empty bucket regains
            // 1228.8 bytes after 0.1 s, enough for one 1100-byte chunk, and a clock that goes
            // backwards adds nothing.
            s[0] = Math.Min(Burst, s[0] + Math.Max(0f, now - s[1]) * BytesPerSecond);
            s[1] = now;
            // A refused chunk takes nothing, so the tokens stay for a smaller chunk.
            if (s[0] < bytes) return false;
            s[0] -= bytes;
            return true;
        }
        public void Forget(int conn) { _buckets.Remove(conn); }
    }

    // Push-to-talk and toggle-mode state machine: channel keys, hangover and mode flips.
    // No game, Steam or audio references.
    public sealed class VoiceKeys
    {
        public bool ProxOn, RadioOn;
        private VoiceChannel _last = VoiceChannel.Proximity;
        /// <summary>
        /// Time until which capture stays on after the last active frame; -1 means no hold is
        /// pending.
        /// </summary>
        private float _holdUntil = -1f;

        // One tick of the key state machine. proxHeld/radioHeld are the held bindings,
        // the *Down flags their press edges, typing suppresses every key, radioAllowed
        // is the server's Radio right. Returns the capture on-state with the channel
        // this frame would transmit on.
        public bool Update(VoiceTalkMode mode, bool proxHeld, bool radioHeld,
            bool proxDown, bool radioDown, bool typing, bool radioAllowed,
            float releaseDelay, float now, out VoiceChannel ch)
        {
            // Typing clears held and pressed state alike, so a chat key never starts or holds a
            // transmission.
            if (typing) radioDown = proxDown = radioHeld = proxHeld = false;
            // Losing radio rights also turns off a toggled radio, so it does not resume when the
            // rights return.
            if (!radioAllowed) { radioHeld = radioDown = false; RadioOn = false; }
            bool on;
            VoiceChannel want;
            if (mode == VoiceTalkMode.Toggle)
            {
                // Toggles are exclusive: switching one on switches the other off, and pressing
                // both in one tick leaves only radio on.
                if (proxDown) { ProxOn = !ProxOn; if (ProxOn) RadioOn = false; }
                if (radioDown) { RadioOn = !RadioOn; if (RadioOn) ProxOn = false; }
                on = ProxOn || RadioOn;
                want = RadioOn ? VoiceChannel.Radio : VoiceChannel.Proximity;
            }
            else
            {
                // Hold mode clears any toggle state, so switching back to toggle mode starts with
                // both off.
                ProxOn = RadioOn = false;
                on = proxHeld || radioHeld;
                want = radioHeld ? VoiceChannel.Radio : VoiceChannel.Proximity;
            }
            // A live mode keeps its channel; release (either mode) holds the last one
            // for releaseDelay seconds.
            if (on) { _last = want; _holdUntil = now + Math.Max(0f, releaseDelay); }
            else if (now < _holdUntil) on = true;
            // During the hold ch is the channel used last, so a release on radio finishes on
            // radio.
            ch = _last;
            return on;
        }

        public void Reset()
        {
            ProxOn = RadioOn = false;
            _holdUntil = -1f;
            _last = VoiceChannel.Proximity;
        }
    }

    // Noise gate: opens when the level reaches the threshold and stays open for
    // Hangover seconds after the last such frame.
    public sealed class VoiceGate
    {
        public float Hangover = 0.40f;
        private float _openUntil = -1f;
        /// <summary>
        /// With a threshold of -40 dB, a frame at -35 at t = 1.0 keeps the gate open until 1.4
        /// however quiet the frames in between are.
        /// </summary>
        public bool Update(float db, float thresholdDb, float now)
        {
            if (db >= thresholdDb) _openUntil = now + Hangover;
            return now <= _openUntil;
        }
        public void Reset() { _openUntil = -1f; }
    }

    // RBJ low/high-pass biquad: double coefficient derivation for fc clamped to
    // [10, 0.45*fs], default Q 0.7071, transposed direct form II with float state.
    public struct Biquad
    {
        /// <summary>
        /// Being a struct, a copy carries its own coefficients and state, so Process must run on
        /// the stored instance for the state to persist.
        /// </summary>
        private float _b0, _b1, _b2, _a1, _a2, _z1, _z2;
        public void LowPass(float fc, float fs, float q = 0.70710677f) { Set(fc, fs, q, true); }
        public void HighPass(float fc, float fs, float q = 0.70710677f) { Set(fc, fs, q, false); }
        private void Set(float fc, float fs, float q, bool low)
        {
            // The cutoff stays between 10 Hz and 0.45 of the sample rate; at 48000 Hz a 30 kHz
            // request becomes 21600 Hz.
            double f = Math.Max(10, Math.Min(fc, 0.45 * fs));
            double w = 2 * Math.PI * f / fs, cw = Math.Cos(w), al = Math.Sin(w) / (2 * q), a0 = 1 + al;
            double b0 = (low ? (1 - cw) / 2 : (1 + cw) / 2) / a0;
            double b1 = (low ? (1 - cw) : -(1 + cw)) / a0;
            // In these low and high-pass forms b2 always equals b0, and every coefficient is
            // already divided by a0.
            _b0 = (float)b0; _b1 = (float)b1; _b2 = (float)b0;
            _a1 = (float)(-2 * cw / a0); _a2 = (float)((1 - al) / a0);
        }
        /// <summary>
        /// Transposed direct form II: the two state values carry past input and output terms
        /// between calls, so samples must arrive in order.
        /// </summary>
        public float Process(float x)
        {
            float y = _b0 * x + _z1;
            _z1 = _b1 * x - _a1 * y + _z2;
            _z2 = _b2 * x - _a2 * y;
            return y;
        }
        /// <summary>
        /// Zeroes only the state, leaving the coefficients, so a new stream starts without the
        /// previous tail.
        /// </summary>
        public void Clear() { _z1 = _z2 = 0; }
    }
}
