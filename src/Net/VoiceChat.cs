using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using ValsaVan.UI;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValsaVan.Net
{
    /// <summary>
    /// Production glue for the voice system: Steam capture/decode, the host's relay and
    /// local playback, around VoiceCore and VoiceStream.
    /// </summary>
    public static class VoiceChat
    {
        // Pseudo connection ids for the local streams (mic test and talk sounds).
        private const int SelfConn = -2147483641;
        private const int CueConn = -2147483640;

        private static bool _activePrev;
        private static bool _recording;
        private static bool _stopping;
        private static bool _sentLast;
        private static int _occCursor;

        public static bool Transmitting;
        public static VoiceChannel TxChannel;
        public static bool MicTest;
        public static long BytesOut;
        public static long BytesIn;
        public static long BytesRelayed;
        public static int Dropped;
        public static float OutKBps;
        public static float InKBps;
        public static float RelayKBps;
        public static float MicLevelDb = -120f;

        private static readonly VoiceKeys _keys = new VoiceKeys();
        private static readonly Dictionary<int, Speaker> _speakers = new Dictionary<int, Speaker>();
        private static readonly Dictionary<int, VoicePeer> _peers = new Dictionary<int, VoicePeer>();
        private static int _peerFrame = -1;

        public static bool On => Cfg.VoiceChat.Value;

        /// <summary>The one entry point, called each frame.</summary>
        public static void Tick()
        {
            try
            {
                EnsureMixer();
                Capture();
                UpdateSpeakers();
                Stats();
            }
            catch (Exception e) { ValsaVanPlugin.V("voice: " + e.Message); }
        }

        // -------------------------------------------------------------- mixer host
        private static GameObject _go;

        private static void EnsureMixer()
        {
            int sr = AudioSettings.outputSampleRate > 0 ? AudioSettings.outputSampleRate : 48000;
            VoiceMixer.OutRate = sr;
            VoiceMixer.Master = Mathf.Clamp(Cfg.VoiceVolume.Value, 0f, 3f);
            if (_go != null) return;
            _go = new GameObject("ValsaVan Voice");
            UnityEngine.Object.DontDestroyOnLoad(_go);
            var src = _go.AddComponent<AudioSource>();
            src.ignoreListenerPause = true; // carries on while the chat box is open (game pauses it then)
            var clip = AudioClip.Create("ValsaVan voice carrier", sr, 1, sr, false);
            clip.SetData(new float[sr], 0);
            src.clip = clip; src.loop = true; src.spatialBlend = 0f; src.playOnAwake = false;
            src.ignoreListenerPause = true; src.priority = 0; src.volume = 1f;
            _go.AddComponent<VoiceMixer>();
            src.Play();
            ValsaVanPlugin.V("voice mixer started at " + sr + " Hz (voices decoded at " + VoiceCore.DecodeRate(sr) + " Hz)");
        }

        private static void Capture()
        {
            var ns = NetSession.I;
            bool want = NetSession.SteamReady && On;

            // The mic test belongs to the lobby preview screen; nothing should be recorded in a
            // match unless the player switches it on again.
            if (MicTest && ns.Phase == Phase.InGame) MicTest = false;

            var me = ns.Online ? ns.Me : null;
            bool typing = InGameUi.Typing || InputFocused();
            // Radio is only offered in a match whose host enabled it; in the lobby or with radio
            // off, the radio key cannot select it.
            bool radioIn = ns.Online && ns.Phase == Phase.InGame && ns.Settings.VoiceRadio;
            var mode = Mode;
            bool openMic = mode == VoiceTalkMode.OpenMic;
            var k1 = Cfg.VoicePushToTalkKey.Value; var k2 = Cfg.VoiceRadioKey.Value;

            // Release delay is clamped to 0..1000 ms and passed in seconds, so a hold key keeps
            // the channel open briefly after release (e.g. 250 ms -> 0.25).
            bool active = _keys.Update(mode, Input.GetKey(k1), Input.GetKey(k2),
                Input.GetKeyDown(k1), Input.GetKeyDown(k2), typing, radioIn,
                Mathf.Clamp(Cfg.VoiceReleaseDelayMs.Value, 0, 1000) / 1000f, Time.unscaledTime, out VoiceChannel miked);

            // In open mic an idle key falls back to the nearby channel.
            _latch = active || !openMic ? miked : VoiceChannel.Proximity;
            TxChannel = _latch;

            bool gated = want && ns.Online && ns.Settings.VoiceOn && me != null && !me.VoiceMuted;
            bool intent = gated && active;
            // The on/off cue fires only on a change of intent, so holding the key plays one blip,
            // not one per frame.
            if (intent != _activePrev) { _activePrev = intent; Cue(intent); }

            // One Steam recording serves the mic test, a running calibration and talking.
            bool calibrating = want && Time.unscaledTime < _calibUntil;
            // _calibUntil is set back to -1 inside FinishCalibration, so this runs once per
            // calibration when its window ends.
            if (!calibrating && _calibUntil > 0) FinishCalibration();
            bool wantMic = want && (MicTest || calibrating || (gated && (openMic || intent)));
            if (wantMic)
            {
                // A stop still flushing is overridden by a fresh start, so speaking again right
                // after release is not lost while Steam drains.
                if (!_recording || _stopping)
                {
                    SteamUser.StartVoiceRecording();
                    _recording = true; _stopping = false;
                }
            }
            else if (!wantMic && _recording && !_stopping)
            {
                SteamUser.StopVoiceRecording();
                _stopping = true;
            }
            // Nothing to read: clear the meter and the gate so the next recording opens the gate
            // from scratch.
            if (!_recording) { Transmitting = false; MicLevelDb = -120f; _gate.Reset(); return; }

            // _cap holds 8192 bytes; frames over 1100 bytes are dropped in Send anyway.
            var r = SteamUser.GetVoice(true, _cap, (uint)_cap.Length, out uint written);
            if (r == EVoiceResult.k_EVoiceResultNotRecording)
            {
                // Steam finished flushing the utterance - the recorder is free again.
                _recording = _stopping = false; Transmitting = false;
                _gate.Reset(); // and every utterance must open through the threshold afresh
                return;
            }
            if (r != EVoiceResult.k_EVoiceResultOK || written == 0)
            {
                // k_EVoiceResultNoData ("no new data yet") is a normal transient and clears on
                // the next tick, so it is not logged. Real failures stay visible in the verbose log.
                if (r != EVoiceResult.k_EVoiceResultNoData) { Transmitting = false; ValsaVanPlugin.V("GetVoice: " + r); }
                return;
            }

            // From here on, captured is the compressed byte count GetVoice wrote into _cap.
            int captured = (int)written;
            // Decoded at 16000 Hz only to measure loudness; playback decodes again at the mixer's
            // rate.
            MicLevelDb = Decode(_cap, captured, 16000, out int nSelf) ? VoiceCore.RmsDb(_dec, nSelf) : -120f;
            if (calibrating) _calib.Add(MicLevelDb);
            if (MicTest) PlayLocal(_cap, captured);

            // The mic is read continuously (above), but a frame is only transmitted while the
            // player may speak and is on a channel, or the open-mic gate is open.
            bool open = !openMic || active || _stopping || _gate.Update(MicLevelDb, Cfg.VoiceOpenMicDb.Value, Time.unscaledTime);
            // No frame goes out during calibration, so measuring the room never broadcasts it.
            bool send = gated && !calibrating && open && (openMic || active || _stopping);
            if (send)
            {
                // On the first frame after the open-mic gate opens, the previous held-back frame
                // is sent first, so the start of a word is not clipped.
                if (openMic && !active && !_sentLast && _preLen > 0) Send(_pre, _preLen, _preCh);
                Send(_cap, captured, _latch);
            }
            else { Buffer.BlockCopy(_cap, 0, _pre, 0, captured); _preLen = captured; _preCh = _latch; }
            _sentLast = send;
            // TRUE only while a frame actually goes out right now.
            Transmitting = send;
        }

        private static VoiceChannel _latch;
        private static int _preLen;
        private static VoiceChannel _preCh;

        /// <summary>The user's chosen talk mode, for any caller that wants to show or act on it.</summary>
        public static VoiceTalkMode Mode => Cfg.VoiceMode.Value == "OpenMic" ? VoiceTalkMode.OpenMic
            : Cfg.VoiceMode.Value == "ToggleToTalk" ? VoiceTalkMode.Toggle : VoiceTalkMode.Hold;

        /// <summary>True while a toggle channel is latched on, independent of whether you are
        /// currently transmitting - for the indicator, which must not vanish between words.</summary>
        public static bool ToggledOn => _keys.ProxOn || _keys.RadioOn;

        /// <summary>
        /// A short blip when the player goes on and off the air, so over a choppy line they
        /// can hear exactly which moment they are live. Played through the same mixer as
        /// everyone else's voice.
        /// </summary>
        private static void Cue(bool start)
        {
            string style = Cfg.VoiceTalkSounds.Value;
            VoiceCue cue = style == "Click" ? VoiceCue.Click : style == "Beep" ? VoiceCue.Beep : VoiceCue.Off;
            if (cue == VoiceCue.Off) return;
            // Jitter 0 so a cue plays at once instead of waiting for a jitter buffer to fill.
            var talker = GetSpeaker(CueConn, null, 0);
            talker.Name = "talk sound"; talker.Route = VoiceRoute.Self; talker.LastHeard = Time.unscaledTime;
            var cueSamples = VoiceCore.Cue(cue, start, talker.Stream.SourceRate);
            talker.Stream.Push(cueSamples, cueSamples.Length);
        }

        // ----------------------------------------------------------------- calibration
        private static float _calibUntil = -1f;
        private static readonly List<float> _calib = new List<float>();
        public static string CalibStatus = "";

        /// <summary>Measures YOUR room and mic for a few seconds; the answer becomes the open-mic level.</summary>
        public static void StartCalibration()
        {
            // Calibration needs Steam and voice chat switched on; say which is missing
            // rather than silently ignoring the button.
            if (!NetSession.SteamReady || !On)
            {
                CalibStatus = On ? "Steam is not running." : "Turn VOICE CHAT on first.";
                return;
            }
            // The mic test is turned off so the operator's own loopback doesn't feed into the
            // measurement; the window lasts 4 seconds of unscaled time.
            _calib.Clear(); MicTest = false; _calibUntil = Time.unscaledTime + 4f; CalibStatus = "";
        }

        public static float CalibSecondsLeft => Mathf.Max(0f, _calibUntil - Time.unscaledTime);

        private static void FinishCalibration()
        {
            _calibUntil = -1f;
            // CalibrateOpenMic returns NaN when too little speech was gathered; the stored level
            // then stays as it was.
            float db = VoiceCore.CalibrateOpenMic(_calib);
            if (float.IsNaN(db)) CalibStatus = "Not enough speech heard (" + _calib.Count + " chunks) - check Steam > Settings > Voice, then try again.";
            else
            {
                Cfg.VoiceOpenMicDb.Value = db;
                CalibStatus = "OPEN MIC LEVEL set to " + db.ToString("0") + " dB from " + _calib.Count + " chunks of your speech.";
            }
            _calib.Clear();
        }

        private static bool InputFocused()
        {
            // Unity's overloaded bool operator is used so a destroyed EventSystem counts as
            // absent.
            var f = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            if (f == null) return false;
            // Unity and TMP fields, in game or in our own box: any focused field means "typing".
            var field = f.GetComponent<InputField>();
            if (field != null && field.isFocused) return true;
            var tmpField = f.GetComponent<TMPro.TMP_InputField>();
            return tmpField != null && tmpField.isFocused;
        }

        private static readonly byte[] _cap = new byte[8192];
        private static readonly byte[] _pre = new byte[8192]; // pre-open buffer for OpenMic
        private static readonly byte[] _in = new byte[8192];
        /// <summary>
        /// Not readonly: Decode replaces it with a larger array when Steam asks for more room.
        /// </summary>
        private static byte[] _dec = new byte[20 * 1024];
        private static readonly VoiceGate _gate = new VoiceGate();

        // ---------------------------------------------------------------- sending
        // Every frame sent gets the next sequence number.
        private static ushort _seq;
        private static readonly PWriter _w = new PWriter();
        private static readonly VoiceSlots _slots = new VoiceSlots();
        private static readonly VoiceBudget _budget = new VoiceBudget();

        private static void Send(byte[] buf, int len, VoiceChannel ch)
        {
            // Frames larger than 1100 bytes are counted as dropped and not sent, which bounds the
            // size of one voice packet.
            if (len > 1100) { Dropped++; return; }
            var ns = NetSession.I;
            // The sequence wraps at 65535 back to 0.
            ushort seq = _seq++;
            BytesOut += len;
            // The host sends nothing over the network for its own voice; it routes straight to
            // listeners, including a local Play where needed.
            if (ns.IsHost) { HostRoute(ns.Me, ch, seq, new ArraySegment<byte>(buf, 0, len)); return; }
            var w = _w.Reset();
            VoiceCore.WriteUp(w, ch, seq, buf, len);
            // Sent with false as the last argument, the same as every voice packet in this file.
            ns.SendToServer(Pk.VoiceUp, w, false);
        }

        /// <summary>Host: one client's voice. Cap it, then relay.</summary>
        public static void HostReceive(RvPlayer from, ref PReader r)
        {
            if (from == null || !VoiceCore.ReadUp(ref r, out var ch, out var seq, out var data))
            { Dropped++; return; }
            // The per-sender byte budget is checked before routing, so a flooding client costs the
            // host no relay traffic.
            if (!_budget.Take(from.Conn, data.Count, Time.unscaledTime)) { Dropped++; return; }
            HostRoute(from, ch, seq, data);
        }

        /// <summary>Host: decide who hears this, then forward or (for the host) play locally.</summary>
        private static void HostRoute(RvPlayer from, VoiceChannel ch, ushort seq, ArraySegment<byte> data)
        {
            var ns = NetSession.I;
            if (from == null || !ns.IsHost) return;
            var rules = Rules(ns.Settings);
            // Outside a match everyone is treated as dead for routing purposes.
            bool dead = ns.Phase != Phase.InGame;
            var a = Peer(from, ns);
            float now = Time.unscaledTime;
            for (int i = 0; i < ns.Players.Count; i++)
            {
                var to = ns.Players[i];
                // A talker is never routed back to itself.
                if (to.Conn == from.Conn) continue;
                var b = Peer(to, ns);
                var route = VoiceCore.Route(ch, a, b, rules, dead);
                if (route == VoiceRoute.None) continue;
                // Distance only matters for those hearing you directly; radio/intercom reach anyone by definition.
                float d = route == VoiceRoute.Proximity ? (b.Pos - a.Pos).magnitude : 0f;
                // Each listener admits at most 10 talkers; the distance passed in lets Admit rank
                // nearby talkers, and is 0 on non-proximity routes.
                if (!_slots.Admit(to.Conn, from.Conn, d, now, VoiceCore.HostVoicesPerListener)) continue;
                // Conn -1 is the host itself, so its audio is played locally instead of being
                // sent.
                if (to.Conn == -1) { Play(from.Conn, route, data); continue; }
                var w = _w.Reset();
                VoiceCore.WriteDown(w, from.Conn, route, seq, data);
                ns.SendTo(to.Conn, Pk.VoiceDown, w, false);
                BytesRelayed += data.Count;
            }
        }

        public static VoiceRules Rules(MatchSettings m) => new VoiceRules
        {
            On = m.VoiceOn, Radio = m.VoiceRadio, EnemiesHear = m.VoiceEnemies, Lobby = m.VoiceLobby,
            Range = Mathf.Clamp(m.VoiceRange, 10, 1000), Dead = (DeadVoice)Mathf.Clamp(m.VoiceDead, 0, 2),
        };

        /// <summary>Snapshot for routing and shaping, cached per frame.</summary>
        private static VoicePeer Peer(RvPlayer p, NetSession s)
        {
            // The cache is cleared on the first call in each new frame, so positions are at most
            // one frame old and reused across all listener pairs.
            if (_peerFrame != Time.frameCount) { _peers.Clear(); _peerFrame = Time.frameCount; }
            if (_peers.TryGetValue(p.Conn, out var hit)) return hit;

            var v = new VoicePeer { Conn = p.Conn, Team = p.Team, Muted = p.VoiceMuted };
            // The host (conn -1) is looked up even when it is not flagged Loaded.
            if (s.Phase == Phase.InGame && (p.Loaded || p.Conn == -1))
            {
                // Phase can flip to InGame before someone's NetActor exists (their cutscene
                // finishes a moment later), so a missing actor simply means "no position yet" -
                // never an exception.
                var a = Sync.NetActors.Get(p.ActorId)?.Actor;
                if (a != null)
                {
                    v.InMatch = true;
                    v.Alive   = !a.dead;
                    // A team outside 0..255 is clamped so it fits in a byte.
                    v.Team    = (byte)Mathf.Clamp(a.team, 0, 255);
                    v.Pos     = HeadOf(a);
                    // Any failure reading the seat leaves the peer with no vehicle (0) instead of
                    // aborting routing.
                    try { if (a.IsSeated() && a.seat != null && a.seat.vehicle != null) v.Vehicle = a.seat.vehicle.GetInstanceID(); }
                    catch { v.Vehicle = 0; }
                }
            }
            _peers[p.Conn] = v;
            return v;
        }

        private static Vector3 HeadOf(Actor a)
        {
            try
            {
                if (a.ragdoll != null)
                {
                    // The head bone is read from the ragdoll or the animated skeleton, depending
                    // on which one is currently driving the body.
                    var head = a.ragdoll.IsRagdoll() ? a.ragdoll.HumanBoneTransformRagdoll(HumanBodyBones.Head)
                                                     : a.ragdoll.HumanBoneTransformAnimated(HumanBodyBones.Head);
                    if (head != null) return head.position;
                }
                return a.CenterPosition();
            }
            catch { return a.Position() + Vector3.up * 1.5f; }
        }

        // ---------------------------------------------------------------- receiving
        /// <summary>Client: the host relayed someone else's voice.</summary>
        public static void ClientReceive(ref PReader r)
        {
            if (!VoiceCore.ReadDown(ref r, out int talker, out var route, out _, out var data))
            { Dropped++; return; }
            BytesIn += data.Count;
            Play(talker, route, data);
        }

        /// <summary>Decode one Steam chunk and hand it to that talker's playback path.</summary>
        private static void Play(int conn, VoiceRoute route, ArraySegment<byte> data)
        {
            // Packets larger than _in (8192) are rejected before the copy into it.
            if (!On || !NetSession.SteamReady || data.Count <= 0 || data.Count > _in.Length) return;
            var from = NetSession.I.Find(conn);
            // Muted: drop the packet before decode. Re-checked per packet so a mute takes
            // effect mid-sentence; the stale stream then just drains and is reaped.
            if (from != null && Mutes.Contains(from.Steam)) return;
            // The listener's own filters (enemies, dead, friends-only, blocked) are applied after
            // the host's routing, on the receiving side.
            if (!Accepted(from, route)) return;

            var p = GetSpeaker(conn, from);
            p.Route = route; p.LastHeard = Time.unscaledTime;
            // Copied into _in because DecompressVoice takes a plain array starting at offset 0.
            Buffer.BlockCopy(data.Array, data.Offset, _in, 0, data.Count);
            if (Decode(_in, data.Count, p.Stream.SourceRate, out int bytes)) p.Stream.Push(_dec, bytes);
        }

        /// <summary>Mic test: hear yourself through the SAME mixer path the others use, so it
        /// previews output volume too. Not a raw speakers loopback.</summary>
        private static void PlayLocal(byte[] buf, int len)
        {
            var p = GetSpeaker(SelfConn, null);
            p.Name = "You (mic test)"; p.Route = VoiceRoute.Self; p.LastHeard = Time.unscaledTime;
            if (Decode(buf, len, p.Stream.SourceRate, out int bytes)) p.Stream.Push(_dec, bytes);
        }

        private static bool Decode(byte[] src, int len, int rate, out int bytes)
        {
            bytes = 0;
            var r = SteamUser.DecompressVoice(src, (uint)len, _dec, (uint)_dec.Length, out uint written, (uint)rate);
            // The buffer grows at most once per call and only up to 4 MiB, so a bogus size request
            // can't allocate without bound.
            if (r == EVoiceResult.k_EVoiceResultBufferTooSmall && written > _dec.Length && written <= 4u * 1024 * 1024) // grow once
            {
                _dec = new byte[(int)written];
                r = SteamUser.DecompressVoice(src, (uint)len, _dec, (uint)_dec.Length, out written, (uint)rate);
            }
            if (r != EVoiceResult.k_EVoiceResultOK) return false;
            bytes = (int)written;
            return true;
        }

        /// <summary>Whether THIS player should hear this route at all.</summary>
        private static bool Accepted(RvPlayer p, VoiceRoute route)
        {
            var ns = NetSession.I;
            var me = ns.Me;
            bool inGame = ns.Phase == Phase.InGame;
            var far = p != null && inGame
                      ? Sync.NetActors.Get(p.ActorId)?.Actor : null;
            // A null player (unknown conn) gets team 255 and no relationship.
            var rel = p != null ? Relationship(p.Steam) : EFriendRelationship.k_EFriendRelationshipNone;
            return VoiceCore.Accept(route, inGame, p != null ? p.Team : (byte)255, me != null ? me.Team : (byte)255,
                                    far != null && far.dead, rel == EFriendRelationship.k_EFriendRelationshipFriend,
                                    rel == EFriendRelationship.k_EFriendRelationshipIgnored,
                                    new VoiceListenPrefs { HearEnemies = Cfg.VoiceHearEnemies.Value, HearDead = Cfg.VoiceHearDead.Value,
                                                           FriendsOnly = Cfg.VoiceFriendsOnly.Value, MuteBlocked = Cfg.VoiceMuteSteamBlocked.Value });
        }

        private static readonly Dictionary<ulong, KeyValuePair<float, EFriendRelationship>> _rel =
            new Dictionary<ulong, KeyValuePair<float, EFriendRelationship>>();
        private static EFriendRelationship Relationship(ulong steam)
        {
            if (steam == 0 || !NetSession.SteamReady) return EFriendRelationship.k_EFriendRelationshipNone;
            // Steam treats this as a local lookup, but the voice path runs per packet per talker,
            // so it is still worth not asking twice in the same half minute.
            float now = Time.unscaledTime;
            // Relationships are cached per SteamID for 30 seconds; a change made in Steam shows up
            // within that time.
            if (_rel.TryGetValue(steam, out var hit) && now - hit.Key < 30f) return hit.Value;
            var r = SteamFriends.GetFriendRelationship(new CSteamID(steam));
            _rel[steam] = new KeyValuePair<float, EFriendRelationship>(now, r);
            return r;
        }

        private static Speaker GetSpeaker(int conn, RvPlayer p, int jitterMs = -1)
        {
            if (!_speakers.TryGetValue(conn, out var s))
            {
                // A jitterMs of -1 means use the configured jitter clamped to 20..400 ms; any
                // value from 0 up is used as given.
                s = new Speaker { Conn = conn,
                    Stream = new VoiceStream(VoiceCore.DecodeRate(VoiceMixer.OutRate),
                                             jitterMs >= 0 ? jitterMs : Mathf.Clamp(Cfg.VoiceJitterMs.Value, 20, 400)) };
                _speakers[conn] = s;
                // The mixer reads a fresh array built here, so the collection it holds is never
                // changed while in use.
                Rebuild();
            }
            if (p != null)
            {
                // Name and team refresh with every played packet.
                s.Name = p.Name;
                s.Team = p.Team;
            }
            return s;
        }

        private static void Rebuild() =>
            VoiceMixer.Streams = _speakers.Values.Select(x => x.Stream).ToArray();

        // ----------------------------------------------------------- neighbour pass
        private static void UpdateSpeakers()
        {
            if (_speakers.Count == 0) return;
            float now = Time.unscaledTime;

            // Reap streams nobody has heard from for eight seconds, once they have drained.
            var stale = _speakers.Values.Where(x => now - x.LastHeard > 8f && !x.Stream.Playing).ToList();
            if (stale.Count > 0) { foreach (var gone in stale) _speakers.Remove(gone.Conn); Rebuild(); }
            if (_speakers.Count == 0) return;

            var s = NetSession.I;
            var listener = Listener();
            float range = Mathf.Clamp(s.Settings.VoiceRange, 10, 1000);
            bool radioFx = Cfg.VoiceRadioEffects.Value;
            bool occlusion = Cfg.VoiceOcclusion.Value;
            bool direction = Cfg.VoiceDirection3D.Value;
            var mix = new VoiceMix
            {
                Nearby = Mathf.Clamp(Cfg.VoiceNearbyVolume.Value, 0f, 2f),
                Radio = Mathf.Clamp(Cfg.VoiceRadioVolume.Value, 0f, 2f),
                Intercom = Mathf.Clamp(Cfg.VoiceIntercomVolume.Value, 0f, 2f),
                Lobby = Mathf.Clamp(Cfg.VoiceLobbyVolume.Value, 0f, 2f),
            };

            var all = _speakers.Values.ToList(); // stable snapshot for the caps below

            // At most four linecasts per frame, spread across talkers by a rotating start.
            int casts = 0;
            // The starting index rotates each frame, so with more than four talkers each gets its
            // occlusion linecast in turn.
            int phase = _occCursor++ % all.Count;
            for (int step = 0; step < all.Count; step++)
            {
                var p = all[(phase + step) % all.Count];
                // Dist is reset each frame; anyone not heard nearby sorts as distance 0.
                p.Dist = 0;

                // Effects follow the channel the packet was sent on, never a guess about
                // where the talker is standing.
                var a = p.Conn == SelfConn ? null : NetSession.I.Find(p.Conn);
                var actor = a != null ? Sync.NetActors.Get(a.ActorId)?.Actor : null;

                VoiceShape shape;
                if (p.Route == VoiceRoute.Proximity && listener != null && actor != null)
                {
                    var there = HeadOf(actor);
                    var to = there - listener.position; p.Dist = to.magnitude;
                    if (occlusion)
                    {
                        // The linecast layer mask is taken as given. A talker without a cast this
                        // frame keeps its last OccTarget.
                        if (casts < 4) { casts++; p.OccTarget = Physics.Linecast(listener.position, there, VoiceCore.OcclusionMask) ? 1f : 0f; }
                    }
                    else p.OccTarget = 0f;
                    // Occlusion moves toward its target at 4 units per second, so it takes 0.25 s
                    // to fade fully and never snaps.
                    p.Occ = Mathf.MoveTowards(p.Occ, p.OccTarget, Time.unscaledDeltaTime * 4f);
                    shape = VoiceCore.Shape(VoiceRoute.Proximity, listener.InverseTransformDirection(to),
                                            range, p.Occ, radioFx, direction);
                }
                else
                    shape = VoiceCore.Shape(p.Route == VoiceRoute.Proximity ? VoiceRoute.Lobby : p.Route,
                                            Vector3.forward, range, 0, radioFx, true);

                // Per-player volume: 1.0 unless you have changed it - still one multiply.
                float heard = p.Route == VoiceRoute.Self ? 1f : VoiceCore.RouteVolume(p.Route, mix) * PlayerVolume(a);
                shape.GainL *= heard; shape.GainR *= heard;
                // Target is written under the stream lock because the audio thread reads it; this
                // keeps the audio thread from seeing a half-written shape.
                lock (p.Stream.Lock) p.Stream.Target = shape; // published whole, read by the audio thread
            }

            // Only so many voices are heard at once: radio and other channels first, then
            // nearby talkers by distance; the rest are silenced this frame.
            int cap = Mathf.Clamp(Cfg.VoiceMaxHeard.Value, 1, 32);
            // Only talkers heard in the last 0.5 s are ranked; the self and cue streams are never
            // silenced by the cap.
            var ranked = all.Where(x => now - x.LastHeard < 0.5f && x.Route != VoiceRoute.Self)
                            .OrderBy(x => x.Route == VoiceRoute.Proximity ? 1 : 0).ThenBy(x => x.Dist).ToList();
            for (int i = cap; i < ranked.Count; i++)
                lock (ranked[i].Stream.Lock) { ranked[i].Stream.Target.GainL = 0; ranked[i].Stream.Target.GainR = 0; }
        }

        private static Transform _listener;
        private static float _listenerScan;

        /// <summary>Where we hear from: the active AudioListener. The cached one is kept while it
        /// is alive and active; otherwise a new one is searched for at most once a second.</summary>
        private static Transform Listener()
        {
            if (_listener != null && _listener.gameObject.activeInHierarchy) return _listener;
            // While the scan is on cooldown this may return a destroyed or inactive cached
            // transform.
            if (Time.unscaledTime < _listenerScan) return _listener;
            _listenerScan = Time.unscaledTime + 1f; // the scan below happens at most once a second

            // Any active listener, not only the one on the camera tagged MainCamera.
            var listener = UnityEngine.Object.FindObjectOfType<AudioListener>();
            _listener = listener != null && listener.enabled ? listener.transform : null;
            return _listener;
        }

        private static float _statT; private static long _lastOut, _lastIn, _lastRelayed;
        private static void Stats()
        {
            float now = Time.unscaledTime;
            if (now - _statT < 1f) return;
            // dt is the real time elapsed, usually just over 1 s, so the rate is not inflated by a
            // late tick.
            float dt = now - _statT; _statT = now;
            OutKBps = (BytesOut - _lastOut) / 1024f / dt; InKBps = (BytesIn - _lastIn) / 1024f / dt; RelayKBps = (BytesRelayed - _lastRelayed) / 1024f / dt;
            _lastOut = BytesOut; _lastIn = BytesIn; _lastRelayed = BytesRelayed;
        }

        // ------------------------------------------------------------ status bar API
        /// <summary>Is this player actually carrying voice right now? Who is TALKING and which
        /// channel he chose are two different facts - show both.</summary>
        public static bool IsSpeaking(int conn)
        {
            // The local player is shown from what is actually being sent, since there is no
            // speaker entry for them.
            if (conn == NetSession.I.LocalConn) return Transmitting;
            return _speakers.TryGetValue(conn, out var s) && Time.unscaledTime - s.LastHeard < 0.30f;
        }

        public static VoiceRoute RouteOf(int conn) =>
            _speakers.TryGetValue(conn, out var s) ? s.Route : VoiceRoute.None;

        public static int ActiveSpeakers =>
            _speakers.Values.Count(x => Time.unscaledTime - x.LastHeard < 0.30f && x.Route != VoiceRoute.Self);

        public static List<KeyValuePair<Talker, VoiceRoute>> Talking()
        {
            float now = Time.unscaledTime;
            return _speakers.Values
                .Where(x => now - x.LastHeard < 0.30f && x.Route != VoiceRoute.Self)
                .OrderBy(x => x.Route == VoiceRoute.Radio ? 0 : 1).ThenBy(x => x.Dist)
                .Select(x => new KeyValuePair<Talker, VoiceRoute>(new Talker { Name = x.Name, Team = x.Team }, x.Route))
                .ToList();
        }
        public struct Talker { public string Name; public byte Team; }

        private sealed class Speaker
        {
            public int Conn;
            public VoiceStream Stream;
            public float LastHeard;
            public float Occ;
            public float OccTarget;
            public float Dist;
            public VoiceRoute Route;
            public byte Team;
            public string Name = "";
        }

        // ------------------------------------------------------------ per-player lists
        // LOCAL ACTION, deliberately: muting saves you from one line of audio and never changes
        // anyone else's match, so it needs no host and no rule. Stored as SteamIDs because
        // names change and repeat.
        private static string MutesPath => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "ValsaVan_VoiceMutes.txt");
        private static HashSet<ulong> _muted;
        private static HashSet<ulong> Mutes
        {
            get
            {
                if (_muted != null) return _muted;
                _muted = new HashSet<ulong>();
                try
                {
                    if (System.IO.File.Exists(MutesPath))
                        foreach (var line in System.IO.File.ReadAllLines(MutesPath))
                            if (ulong.TryParse(line.Split('\t')[0], out ulong id) && id != 0) _muted.Add(id);
                }
                catch (Exception e) { ValsaVanPlugin.Log.LogWarning("[ValsaVan] voice mutes: " + e.Message); }
                return _muted;
            }
        }

        private static void SaveMutes(string lastName)
        {
            // Written as bare IDs; a name is only used in the warning text.
            try { System.IO.File.WriteAllLines(MutesPath, Mutes.Select(x => x.ToString()).ToArray()); }
            catch (Exception e) { ValsaVanPlugin.Log.LogWarning("[ValsaVan] voice mutes (" + lastName + "): " + e.Message); }
        }

        public static void UnmuteAll() { Mutes.Clear(); SaveMutes("everyone"); }

        // PER-PLAYER VOLUME, deliberately local like mute: only YOUR playback gain changes,
        // so nobody else's match is affected and no authority is needed. Stored per SteamID
        // because names change; 100 (% ) is the default and is never stored.
        private static string VolsPath => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "ValsaVan_VoiceVolumes.txt");
        private static readonly Dictionary<ulong, string> _volNames = new Dictionary<ulong, string>();
        private static Dictionary<ulong, float> _vols;
        private static Dictionary<ulong, float> Vols
        {
            get
            {
                if (_vols != null) return _vols;
                _vols = new Dictionary<ulong, float>();
                try
                {
                    if (System.IO.File.Exists(VolsPath))
                        foreach (var line in System.IO.File.ReadAllLines(VolsPath))
                            if (VoiceCore.ParseVolumeLine(line, out ulong steam, out float v))
                            {
                                _vols[steam] = v;
                                var cols = line.Split('\t');
                                // The third column is the last known name, kept so a rewrite
                                // preserves it.
                                if (cols.Length > 2) _volNames[steam] = cols[2];
                            }
                }
                catch (Exception e) { ValsaVanPlugin.Log.LogWarning("[ValsaVan] voice volumes: " + e.Message); }
                return _vols;
            }
        }

        public static float PlayerVolume(RvPlayer p)
            => p != null && p.Steam != 0 && Vols.TryGetValue(p.Steam, out float v) ? v : 1f;

        public static void SetPlayerVolume(RvPlayer p, float v)
        {
            if (p == null || p.Steam == 0) return;
            // Rounded to 5% steps, then clamped: e.g. 1.37 -> 27.4 -> 27 -> 1.35, and 3.0 -> 2.0.
            v = Mathf.Clamp(Mathf.Round(v * 20f) / 20f, 0f, 2f); // 0-200% in 5% steps, like the slider
            // 100% is stored as the absence of an entry, so the file only lists changed players.
            if (Mathf.Abs(v - 1f) < 0.001f) Vols.Remove(p.Steam); else Vols[p.Steam] = v;
            // Tabs are swapped for spaces so the name cannot break the tab-separated columns.
            _volNames[p.Steam] = (p.Name ?? "").Replace('\t', ' ');
            SaveVols();
        }

        public static void ResetPlayerVolumes() { Vols.Clear(); SaveVols(); }

        private static void SaveVols()
        {
            try
            {
                var lines = new List<string> { "# ValsaVan per-player voice volumes (only for you): SteamID <tab> percent <tab> last known name" };
                foreach (var kv in Vols) lines.Add(kv.Key + "\t" + Mathf.RoundToInt(kv.Value * 100f) + "\t"
                    + (_volNames.TryGetValue(kv.Key, out var n) ? n : ""));
                System.IO.File.WriteAllLines(VolsPath, lines.ToArray());
            }
            catch (Exception e) { ValsaVanPlugin.Log.LogWarning("[ValsaVan] voice volumes: " + e.Message); }
        }

        public static bool IsMuted(RvPlayer p) => p != null && p.Steam != 0 && Mutes.Contains(p.Steam);

        public static void SetMuted(RvPlayer p, bool mute)
        {
            if (p == null || p.Steam == 0) return;
            // If nothing changed (already muted, or not muted), the file is not rewritten.
            if (!(mute ? Mutes.Add(p.Steam) : Mutes.Remove(p.Steam))) return;
            SaveMutes(p.Name);
            // Kill the stream at once: re-enabling must not snap in a half-buffered sentence.
            if (mute && _speakers.TryGetValue(p.Conn, out var s)) s.Stream.Clear();
        }

        /// <summary>HOST-ENFORCED: the player is refused speaking on every channel, not merely
        /// unheard. Rides the existing lobby roster.</summary>
        public static void SetSilenced(RvPlayer p, bool on)
        {
            var ns = NetSession.I;
            // Host-only; the host itself (conn -1) cannot be silenced, and a call that changes
            // nothing broadcasts nothing.
            if (!ns.IsHost || p == null || p.Conn == -1 || p.VoiceMuted == on) return;
            p.VoiceMuted = on;
            ns.BroadcastPlayer(p);
            ns.Announce(p.Name + (on ? "'s voice was muted by the host." : " may use voice chat again."));
        }

        /// <summary>Voice chat commands, answered with a local chat notice. Returns true = the
        /// line was a voice COMMAND and must NOT be shown to everyone as chat. A name that
        /// fails to resolve still returns true, so a mistyped name never leaks into public chat.
        /// Host-only actions refuse clearly for clients.</summary>
        public static bool TryCommand(string text)
        {
            if (!VoiceCore.ParseCommand(text, out string cmd, out string arg)) return false;
            var ns = NetSession.I;
            if (cmd == "mutes")
            {
                var names = ns.Players.Where(IsMuted).Select(x => x.Name).ToList();
                InGameUi.SystemChat(names.Count == 0 ? "You have muted nobody in this lobby."
                    : "Muted (only for you): " + string.Join(", ", names.ToArray()));
                return true;
            }
            if ((cmd == "silence" || cmd == "unsilence") && !ns.IsHost)
            {
                InGameUi.SystemChat("Only the host can /silence players for everyone. /mute works for you.");
                return true;
            }

            // The local player is excluded, so name matching can never pick yourself.
            var others = ns.Players.Where(x => x.Conn != ns.LocalConn).ToList();
            string vname = arg; int pct = -1;
            if (cmd == "volume") VoiceCore.ParseVolumeArg(arg, out vname, out pct);
            int i = VoiceCore.FindPlayer(others.Select(x => x.Name).ToList(), vname, out string why);
            // FindPlayer supplies the message for no match or an ambiguous match; it is still
            // consumed as a command.
            if (i < 0) { InGameUi.SystemChat(why); return true; }
            var p = others[i];

            switch (cmd)
            {
                case "mute": SetMuted(p, true); InGameUi.SystemChat("Muted " + p.Name + " for you (remembered). /unmute " + p.Name + " to undo."); break;
                case "unmute": SetMuted(p, false); InGameUi.SystemChat("Unmuted " + p.Name + "."); break;
                case "silence": SetSilenced(p, true); break;
                case "unsilence": SetSilenced(p, false); break;
                case "volume":
                    // A negative percentage means no number was given, so the current value is
                    // reported instead of set.
                    if (pct < 0) InGameUi.SystemChat(p.Name + "'s voice is at " + Mathf.RoundToInt(PlayerVolume(p) * 100f)
                        + " % for you. /volume " + p.Name + " 150 changes it (0-200).");
                    else { SetPlayerVolume(p, pct / 100f); InGameUi.SystemChat(p.Name + "'s voice set to "
                        + Mathf.RoundToInt(PlayerVolume(p) * 100f) + " % (only for you, remembered)."); }
                    break;
            }
            return true;
        }

        public static void OnPlayerLeft(int conn)
        {
            _slots.Forget(conn);
            _budget.Forget(conn);
            if (_speakers.Remove(conn)) Rebuild();
        }

        public static void Reset()
        {
            // Steam may already be shut down here, so stopping is best-effort.
            try { if (_recording) SteamUser.StopVoiceRecording(); } catch { }
            _recording = _stopping = false; Transmitting = false; MicTest = false;
            _gate.Reset(); _preLen = 0;
            _keys.Reset(); _activePrev = false;
            _calibUntil = -1f; _calib.Clear();
            _speakers.Clear(); Rebuild();
            // _budget is not cleared here; it is only forgotten per player in OnPlayerLeft.
            _slots.Clear(); _peers.Clear();
        }
    }
}
