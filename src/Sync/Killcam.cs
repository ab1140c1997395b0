using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ValsaVan.Net;
using UltimateReplay;
using UltimateReplay.Storage;
using UltimateReplay.StatePreparation;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValsaVan.Sync
{
    public static class Killcam
    {
        /// <summary>
        /// One recorder record per live actor; Sync rebuilds an entry when the actor's animated
        /// bone array is replaced.
        /// </summary>
        private static readonly Dictionary<Actor, ARec> _actors = new Dictionary<Actor, ARec>();
        /// <summary>
        /// One recorder record per vehicle; Sync only adds and removes these, never rebuilds them.
        /// </summary>
        private static readonly Dictionary<Vehicle, VRec> _vehicles = new Dictionary<Vehicle, VRec>();
        /// <summary>
        /// Latest muzzle position and direction per actor since that actor's recorder last wrote a
        /// sample. A newer shot overwrites an older one, and TakeShot consumes it.
        /// </summary>
        private static readonly Dictionary<Actor, KillcamShot> _shots = new Dictionary<Actor, KillcamShot>();

        // Two recording buffers: one keeps recording while the other is being played back.
        private static readonly ReplayMemoryStorage[] _store = new ReplayMemoryStorage[2];
        /// <summary>
        /// Index of the buffer playback is reading, or -1 when none is; _cur, the buffer being
        /// recorded into, is moved off this index before a new recording starts.
        /// </summary>
        private static int _playStore = -1;

        private static UltimateReplay.ReplayScene _recScene;
        private static ReplayRecordOperation _rec;
        private static int _cur;
        /// <summary>
        /// Buffer length and rate the running recording was started with; EnsureRecording restarts
        /// the recording when either setting changes.
        /// </summary>
        private static float _bufSecs;
        private static float _recFps;
        private static GameObject _root;
        private static GameObject _driver;
        /// <summary>
        /// Squared record range, so distance tests compare squared magnitudes without a square
        /// root; UpdateEye overwrites it from config each frame.
        /// </summary>
        private static float _recordRange2 = 800f * 800f;

        /// <summary>
        /// Unscaled time of the next actor and vehicle reconciliation.
        /// </summary>
        private static float _nextSync;

        /// <summary>
        /// Killcam camera, created once, kept disabled and handed to the player controller as its
        /// override camera during playback.
        /// </summary>
        private static Camera _cam;

        /// <summary>
        /// Bookkeeping for one actor's recorder. BonesRef is the actor's animatedBones array at
        /// build time, compared by reference to detect a rebuilt skeleton. Forced and Orig remember
        /// whether the animator never-cull flag was forced on and what it was before.
        /// </summary>
        private sealed class ARec
        {
            public Actor Actor;
            public GameObject Go;
            public ReplayObject Obj;
            public KillcamActorRecorder R;
            public Transform[] BonesRef;
            public bool Forced;
            public bool Orig;
        }

        /// <summary>
        /// Bookkeeping for one vehicle's recorder object and its replay identity.
        /// </summary>
        private sealed class VRec
        {
            public Vehicle Vehicle;
            public GameObject Go;
            public ReplayObject Obj;
            public KillcamVehicleRecorder R;
        }

        /// <summary>
        /// Active playback operation; null when no killcam is showing, which is what Playing
        /// reports.
        /// </summary>
        private static ReplayPlaybackOperation _play;
        /// <summary>
        /// Scene of ghost copies the playback drives, and their common parent object; both exist
        /// only during playback.
        /// </summary>
        private static UltimateReplay.ReplayScene _ghostScene;
        private static GameObject _ghostRoot;

        /// <summary>
        /// Killcam rules, refreshed from the current match options on every Update.
        /// </summary>
        private static KillcamRules _rules = new KillcamRules();
        /// <summary>
        /// Game time that corresponds to playback time 0, so effect timelines can be sampled at the
        /// recorded world time.
        /// </summary>
        private static float _winStart;
        /// <summary>
        /// The most recent death of a player actor; the _last* fields further down hold the most
        /// recent kill of anyone, and OnMatchEnded picks between the two.
        /// </summary>
        private static Actor _lpKiller, _lpVictim;
        private static float _lpAt = -1000f, _lpDistance, _lpHealth = -1f;
        private static string _lpWeapon = "";
        private static Material _tracerMat;
        /// <summary>
        /// Tracers and the unscaled time each was spawned, kept as parallel lists with matching
        /// indices.
        /// </summary>
        private static readonly List<LineRenderer> _tracers = new List<LineRenderer>();
        private static readonly List<float> _tracerAt = new List<float>();

        /// <summary>
        /// Ghost recorders of the killer and victim, used by LateUpdate to aim the camera.
        /// </summary>
        private static KillcamActorRecorder _gKiller, _gVictim;
        private static KillcamVehicleRecorder _gKillerVehicle;
        private static Transform _gKillerHead;
        /// <summary>
        /// Playback time at which the kill happens, fed to KillcamCore.TimeScale.
        /// </summary>
        private static float _killMoment;
        /// <summary>
        /// View chosen at Begin; _viewNow is the one last applied, which can differ when
        /// EffectiveView overrides it mid-replay.
        /// </summary>
        private static KillcamView _view;
        private static KillcamView _viewNow;
        /// <summary>
        /// _endRequested is set by the playback-end event and acted on in UpdatePlayback; _ending
        /// guards EndPlayback against nested calls.
        /// </summary>
        private static bool _endRequested, _ending;

        /// <summary>
        /// Smoothed camera pose; _camInit false makes the next LateUpdate snap to the target pose
        /// instead of blending toward it.
        /// </summary>
        private static bool _camInit;
        private static Vector3 _camPos;
        private static Quaternion _camRot;
        private static float _nextFx;
        /// <summary>
        /// _prevPause holds AudioListener.pause from before muting so unmuting can restore it.
        /// </summary>
        private static bool _muted, _prevPause;

        // Looping particle systems seen in the world, each with the times it was visible.
        private static readonly Dictionary<ParticleSystem, Killcam.FxEntry> _fx
                = new Dictionary<ParticleSystem, Killcam.FxEntry>();

        /// <summary>
        /// Renderer of a tracked looping particle system, with the game-time intervals during which
        /// it was visible.
        /// </summary>
        private sealed class FxEntry
        {
            public ParticleSystemRenderer R;
            public readonly PresenceTimeline T = new PresenceTimeline();
        }
        /// <summary>
        /// Effect renderers hidden by ApplyEffectTimeline. They are kept apart from _hidden so they
        /// can be shown again mid-playback when their timeline says present.
        /// </summary>
        private static readonly HashSet<Renderer> _fxHidden = new HashSet<Renderer>();
        private static float _nextFxScan;
        /// <summary>
        /// Game time of the previous ScanEffects, -1 before the first. _fxFirst marks the first
        /// scan, whose already-running effects get an open start.
        /// </summary>
        private static float _lastFxScan = -1f;
        private static bool _fxFirst = true;
        /// <summary>
        /// Renderers switched off for playback by Hide or HideFx; EndPlayback turns exactly these
        /// back on.
        /// </summary>
        private static readonly List<Renderer> _hidden = new List<Renderer>();
        /// <summary>
        /// Near clip for third-person views, copied from the active camera at Begin.
        /// </summary>
        private static float _tpNear = 0.3f;

        /// <summary>
        /// Private-field accessors resolved once by Refs; each stays null when its field is not
        /// found, and the features that use it are then skipped.
        /// </summary>
        private static AccessTools.FieldRef<Actor, bool> _neverCull;
        private static AccessTools.FieldRef<ActiveRaggy, Dictionary<Transform, Transform>> _a2r;
        private static bool _refsTried;
        /// <summary>
        /// Resolved at type initialisation; null if the field lookup throws.
        /// </summary>
        private static AccessTools.FieldRef<PlayerFpParent, float> _normalFov = TryNormalFov();

        /// <summary>
        /// HUD values filled by Begin. A HudHealth of -1 means killer health is not shown.
        /// </summary>
        public static string HudKiller = "";
        public static int HudKillerTeam;
        public static string HudVictim = "";
        public static string HudWeapon = "";
        public static float HudDistance;
        public static float HudHealth = -1f;

        /// <summary>
        /// Maps the player's configured view string to a view. Any value other than Shoulder or
        /// Cinematic yields KillersEyes.
        /// </summary>
        private static KillcamView Personal()
        {
            string v = Cfg.KillcamView.Value;
            if (v == "Shoulder") return KillcamView.Shoulder;
            if (v == "Cinematic") return KillcamView.Cinematic;
            return KillcamView.KillersEyes;
        }

        /// <summary>
        /// Recording rate from config, clamped to 10–30 samples per second; for example, 60 becomes
        /// 30.
        /// </summary>
        private static float RecFps { get { return Mathf.Clamp(Cfg.KillcamRecordFps.Value, 10, 30); } }

        /// <summary>
        /// Position of the local camera, the centre for record-range and animate-range checks.
        /// </summary>
        private static Vector3 _eye;

        /// <summary>
        /// A scheduled killcam. Update calls Begin once Time.time reaches _pendAt, and -1 means
        /// nothing is pending.
        /// </summary>
        private static Actor _pendKiller, _pendVictim;
        private static float _pendDeath;
        private static float _pendAt = -1f;
        private static bool _pendFinal;
        private static string _pendWeapon = "";
        private static float _pendDistance;
        private static float _pendHealth = -1f;

        private static Actor _lastKiller, _lastVictim;
        private static float _lastKillAt = -1000f;
        private static string _lastWeapon = "";
        private static float _lastDistance;
        private static float _lastHealth = -1f;

        /// <summary>
        /// First-person near clip and field of view used in eye views, read at Begin.
        /// </summary>
        private static float _fpNear = 0.2f, _fpFov = 60f;

        /// <summary>
        /// True while the killcam playing is the end-of-match one.
        /// </summary>
        public static bool Final { get; private set; }

        public static float Progress
        {
            get
            {
                // Fraction of the playback elapsed, or 0 when idle or the duration is zero; for
                // example, 3 s into a 12 s replay gives 0.25.
                return _play != null && _play.Duration > 0f ? Mathf.Clamp01(_play.PlaybackTime / _play.Duration) : 0f;
            }
        }

        public static bool CanSkip { get { return _rules.Skip; } }

        public static bool SlowMotion
        {
            // Reported as slow motion whenever the playback time scale is below 0.99.
            get { return _play != null && _play.PlaybackTimeScale < 0.99f; }
        }
        /// <summary>
        /// Indexes the name table by the enum value of the view currently applied.
        /// </summary>
        public static string ViewName { get { return ModeOptionsCore.ViewNames[(int)_viewNow]; } }
        public static bool Playing { get { return _play != null; } }

        /// <summary>
        /// Looks up the private normalFov field. A failed lookup yields null, so FirstPersonCamera
        /// keeps its default of 60.
        /// </summary>
        private static AccessTools.FieldRef<PlayerFpParent, float> TryNormalFov()
        {
            try { return AccessTools.FieldRefAccess<PlayerFpParent, float>("normalFov"); }
            catch { return null; }
        }

        /// <summary>
        /// Creates the persistent driver object once. Its KillcamDriver component forwards Unity's
        /// Update and LateUpdate here, and repeated calls do nothing while the object exists.
        /// </summary>
        public static void Ensure()
        {
            if (_driver != null) return;
            _driver = new GameObject("ValsaVan Killcam");
            UnityEngine.Object.DontDestroyOnLoad(_driver);
            _driver.AddComponent<KillcamDriver>();
        }

        /// <summary>
        /// Resolves both private-field accessors on the first call only, even when resolution
        /// fails, and logs one warning for each missing field.
        /// </summary>
        private static void Refs()
        {
            if (_refsTried) return;
            _refsTried = true;
            try
            {
                _neverCull = AccessTools.FieldRefAccess<Actor, bool>("forceAnimatorNeverCull");
            }
            catch (Exception e)
            {
                ValsaVanPlugin.Log.LogWarning("[ValsaVan] killcam: Actor.forceAnimatorNeverCull not found (" + e.Message + ") - off-screen soldiers may freeze in killcams");
            }
            try
            {
                _a2r = AccessTools.FieldRefAccess<ActiveRaggy, Dictionary<Transform, Transform>>("a2rTransforms");
            }
            catch (Exception e)
            {
                ValsaVanPlugin.Log.LogWarning("[ValsaVan] killcam: ActiveRaggy.a2rTransforms not found (" + e.Message + ") - ragdolls replay their last animated pose");
            }
        }

        /// <summary>
        /// Per-frame entry point. Outside a running match, anything left over is torn down. In a
        /// match with killcams enabled, it keeps the eye position, the recorder set (every 0.5 s),
        /// the recording and the effect scan (every 1 s) current. Either way it then starts a due
        /// pending killcam and advances playback and tracers. Exceptions are caught and reported
        /// through ValsaVanPlugin.V, so one failure does not stop later frames.
        /// </summary>
        internal static void Update()
        {
            try { AutoSpawn.Tick(); }
            catch (Exception e) { ValsaVanPlugin.V("auto spawn: " + e.Message); }
            try { LastStand.Tick(); }
            catch (Exception e) { ValsaVanPlugin.V("last stand: " + e.Message); }
            try
            {
                NetSession session = NetSession.I;
                bool inMatch = session != null && session.Phase == Phase.InGame && session.MatchGo && ActorManager.instance != null;
                if (!inMatch)
                {
                    // Reset runs only when something exists, so idle frames outside a match do no
                    // work.
                    if (_play != null || _rec != null || _actors.Count > 0 || _root != null)
                        Reset();
                    return;
                }
                _rules = ModeOptionsCore.Killcam(session.Current != null ? session.Current.Options : null);
                if (!Cfg.KillcamShow.Value || !(_rules.On || _rules.Final))
                {
                    // A killcam that is already playing is left to finish; recording is torn down
                    // only when nothing plays.
                    if (_play == null && (_rec != null || _actors.Count > 0))
                        StopAndClear();
                }
                else
                {
                    Refs();
                    UpdateEye();
                    if (Time.unscaledTime >= _nextSync)
                    {
                        _nextSync = Time.unscaledTime + 0.5f;
                        Sync();
                    }
                    EnsureRecording();
                    if (Time.unscaledTime >= _nextFxScan)
                    {
                        _nextFxScan = Time.unscaledTime + 1f;
                        ScanEffects();
                    }
                }
                // Pending times use game time, matching the death timestamps; a _pendAt above 0
                // marks a scheduled killcam.
                if (_pendAt > 0f && Time.time >= _pendAt)
                {
                    _pendAt = -1f;
                    Begin();
                }
                if (_play != null) UpdatePlayback();
                UpdateTracers();
            }
            catch (Exception e)
            {
                ValsaVanPlugin.V("killcam: " + e);
            }
        }

        /// <summary>
        /// Takes the eye from the player's active camera, or from Camera.main when there is no
        /// player controller, and squares the clamped record range; a range of 800 gives 640000.
        /// </summary>
        private static void UpdateEye()
        {
            FpsActorController fps = FpsActorController.instance;
            Camera cam = fps != null ? fps.GetActiveCamera() : Camera.main;
            if (cam != null) _eye = cam.transform.position;
            float range = Mathf.Clamp(Cfg.KillcamRecordRange.Value, 100, 5000);
            _recordRange2 = range * range;
        }

        /// <summary>
        /// True when the actor lies beyond the record range from the eye; the actor recorder then
        /// writes no pose for that sample.
        /// </summary>
        internal static bool IsFar(Actor a)
        {
            return (a.Position() - _eye).sqrMagnitude > _recordRange2;
        }

        /// <summary>
        /// Keeps one recording running. It returns early when a recording is active with the same
        /// buffer length and rate (within 0.01). Otherwise it stops the old recording and starts
        /// fresh storage, sized to the buffer seconds, on the buffer not being played, so a
        /// settings change discards what was recorded so far.
        /// </summary>
        private static void EnsureRecording()
        {
            float secs = KillcamCore.BufferSeconds(_rules);
            float fps = RecFps;
            if (_rec != null && _rec.IsRecordingOrPaused
                && Mathf.Abs(secs - _bufSecs) < 0.01f && Mathf.Abs(fps - _recFps) < 0.01f)
                return;

            if (_rec != null)
            {
                try { _rec.StopRecording(); }
                catch (Exception e) { ValsaVanPlugin.V("killcam stop: " + e.Message); }
                _rec = null;
            }
            if (_recScene == null) _recScene = new UltimateReplay.ReplayScene((IReplayPreparer)null);
            // Keeps recording off the buffer that playback is reading.
            if (_cur == _playStore) _cur ^= 1;
            _bufSecs = secs;
            _recFps = fps;
            _store[_cur] = new ReplayMemoryStorage("ValsaVan killcam " + _cur, secs);
            ReplayRecordOptions options = new ReplayRecordOptions();
            options.RecordFPS = fps;
            _rec = ReplayManager.BeginRecording(_store[_cur], _recScene, true, options);
        }

        /// <summary>
        /// Reconciles recorders with the game's actor and vehicle lists. New objects get a
        /// recorder, and actors whose animatedBones array was replaced are rebuilt. Other actors
        /// only refresh their animation culling. Records whose object is destroyed or no longer
        /// listed are removed.
        /// </summary>
        private static void Sync()
        {
            if (_root == null) _root = new GameObject("ValsaVan Killcam Recorders");
            if (_recScene == null) _recScene = new UltimateReplay.ReplayScene((IReplayPreparer)null);

            HashSet<Actor> seen = new HashSet<Actor>();
            foreach (Actor actor in ActorManager.instance.actors)
            {
                if (actor == null) continue;
                seen.Add(actor);
                ARec rec;
                if (_actors.TryGetValue(actor, out rec))
                {
                    if (rec.BonesRef != actor.animatedBones)
                    {
                        RemoveActor(rec);
                        AddActor(actor);
                    }
                    else
                    {
                        UpdateAnimate(rec);
                    }
                }
                else
                {
                    AddActor(actor);
                }
            }
            // Snapshotted with ToList because RemoveActor modifies the dictionary being
            // enumerated.
            foreach (ARec stale in _actors.Values.Where(x => x.Actor == null || !seen.Contains(x.Actor)).ToList())
                RemoveActor(stale);

            HashSet<Vehicle> vehiclesSeen = new HashSet<Vehicle>();
            foreach (Vehicle vehicle in ActorManager.instance.vehicles)
            {
                if (vehicle == null) continue;
                vehiclesSeen.Add(vehicle);
                if (!_vehicles.ContainsKey(vehicle)) AddVehicle(vehicle);
            }
            foreach (VRec stale in _vehicles.Values.Where(x => x.Vehicle == null || !vehiclesSeen.Contains(x.Vehicle)).ToList())
                RemoveVehicle(stale);
        }

        /// <summary>
        /// Builds a recorder for one actor. It indexes every transform under the animated root,
        /// inactive ones included, and records each one's parent index (-1 for the root). It also
        /// collects the indices of skinned-mesh bones and animated bones. KillcamCore.SkeletonSet
        /// turns these into the recorded bone set, and an empty set means the actor is not
        /// recorded. Actors missing a ragdoll, animated object or skinned renderer are skipped and
        /// retried on the next Sync.
        /// </summary>
        private static void AddActor(Actor actor)
        {
            if (actor.ragdoll == null || actor.ragdoll.animatedObject == null || actor.skinnedRenderer == null) return;

            Transform animRoot = actor.ragdoll.animatedObject.transform;
            Transform[] all = animRoot.GetComponentsInChildren<Transform>(true);
            Dictionary<Transform, int> index = new Dictionary<Transform, int>(all.Length);
            for (int i = 0; i < all.Length; i++) index[all[i]] = i;

            int[] parents = new int[all.Length];
            for (int i = 0; i < all.Length; i++)
            {
                int parent;
                parents[i] = all[i].parent != null && index.TryGetValue(all[i].parent, out parent) ? parent : -1;
            }

            List<int> used = new List<int>();
            foreach (Transform bone in actor.skinnedRenderer.bones)
            {
                int at;
                if (bone != null && index.TryGetValue(bone, out at)) used.Add(at);
            }
            if (actor.animatedBones != null)
            {
                foreach (Transform bone in actor.animatedBones)
                {
                    int at;
                    if (bone != null && index.TryGetValue(bone, out at)) used.Add(at);
                }
            }

            int[] skeleton = KillcamCore.SkeletonSet(parents, index[animRoot], used);
            if (skeleton.Length == 0) return;

            Transform[] bones = skeleton.Select(k => all[k]).ToArray();
            Transform firstBone = actor.skinnedRenderer.bones.Length != 0 ? actor.skinnedRenderer.bones[0] : null;
            // Anchor is the slot of the first skinned bone, or slot 0 when that bone is absent
            // from the set (IndexOf gives -1).
            int anchor = Math.Max(0, Array.IndexOf(bones, firstBone));

            GameObject go = new GameObject("Rec " + actor.name);
            go.transform.SetParent(_root.transform, false);
            ReplayObject obj = ReplayObject.MakeReplayObject(go, new Type[] { typeof(KillcamActorRecorder) });
            KillcamActorRecorder recorder = go.GetComponent<KillcamActorRecorder>();
            recorder.Source = actor;
            recorder.Bones = bones;
            recorder.BoneCount = bones.Length;
            recorder.Anchor = anchor;
            recorder.RagMap = MapRagdoll(actor, bones, animRoot);
            // Ragdoll poses are recorded only when the anchor has a ragdoll counterpart, because
            // ragdoll offsets are written relative to it.
            recorder.RagReady = recorder.RagMap[anchor] != null;

            AiActorController ai = actor.controller as AiActorController;
            FpsActorController fps = actor.controller as FpsActorController;
            // Eye source order: the AI eye transform, then the first-person camera, then the
            // animated head bone.
            recorder.Eye = ai != null && ai.eyeTransform != null ? ai.eyeTransform
                : fps != null && fps.fpCamera != null ? fps.fpCamera.transform
                : null;
            if (recorder.Eye == null)
            {
                try { recorder.Eye = actor.ragdoll.HumanBoneTransformAnimated(HumanBodyBones.Head); }
                catch { recorder.Eye = null; }
            }

            // BonesRef keeps the array reference that Sync compares against to detect a rebuilt
            // skeleton.
            ARec rec = new ARec { Actor = actor, Go = go, Obj = obj, R = recorder, BonesRef = actor.animatedBones };
            _actors[actor] = rec;
            _recScene.AddReplayObject(obj);
            UpdateAnimate(rec);
        }

        /// <summary>
        /// Restores culling, detaches the recorder from the recording scene and destroys its
        /// object. When the actor reports null, the record is removed by matching its value instead
        /// of its key.
        /// </summary>
        private static void RemoveActor(ARec r)
        {
            RestoreAnimate(r);
            if (_recScene != null && r.Obj != null) _recScene.RemoveReplayObject(r.Obj);
            if (r.Go != null) UnityEngine.Object.Destroy(r.Go);
            if (r.Actor != null)
            {
                _actors.Remove(r.Actor);
                return;
            }
            foreach (Actor key in _actors.Where(kv => kv.Value == r).Select(kv => kv.Key).ToList())
                _actors.Remove(key);
        }

        /// <summary>
        /// Maps each recorded bone to its ragdoll counterpart. It first uses the ragdoll's private
        /// transform dictionary when that could be read. Otherwise it follows the bone's name path
        /// from the animated root down from the ragdoll root; a bone at Hips/Spine is found as
        /// ragRoot.Find("Hips").Find("Spine"). Slots with no match stay null and are skipped when
        /// ragdoll poses are recorded.
        /// </summary>
        private static Transform[] MapRagdoll(Actor actor, Transform[] bones, Transform animRoot)
        {
            Dictionary<Transform, Transform> animToRag = null;
            try
            {
                if (_a2r != null) animToRag = _a2r(actor.ragdoll);
            }
            catch
            {
                animToRag = null;
            }
            Transform ragRoot = actor.ragdoll.ragdollObject != null ? actor.ragdoll.ragdollObject.transform : null;
            Transform[] map = new Transform[bones.Length];
            List<string> path = new List<string>();
            for (int i = 0; i < bones.Length; i++)
            {
                Transform bone = bones[i];
                if (bone == null) continue;
                Transform rag;
                if (animToRag != null && animToRag.TryGetValue(bone, out rag) && rag != null)
                {
                    map[i] = rag;
                    continue;
                }
                if (ragRoot == null) continue;

                path.Clear();
                for (Transform t = bone; t != null && t != animRoot; t = t.parent)
                    path.Add(t.name);
                Transform found = ragRoot;
                for (int j = path.Count - 1; j >= 0 && found != null; j--)
                    found = found.Find(path[j]);
                map[i] = found;
            }
            return map;
        }

        /// <summary>
        /// For AI actors only, forces the animator never-cull flag on while the actor is within the
        /// animate range of the eye, saving the previous value, and restores it once the actor
        /// leaves. The range is clamped to 0–2000, and 0 disables forcing.
        /// </summary>
        private static void UpdateAnimate(ARec r)
        {
            if (_neverCull == null || r.Actor == null || !r.Actor.aiControlled) return;
            float range = Mathf.Clamp(Cfg.KillcamAnimateRange.Value, 0, 2000);
            bool near = range > 0f && (r.Actor.Position() - _eye).sqrMagnitude <= range * range;
            if (near && !r.Forced)
            {
                r.Orig = _neverCull(r.Actor);
                _neverCull(r.Actor) = true;
                r.Forced = true;
                return;
            }
            if (!near && r.Forced) RestoreAnimate(r);
        }

        private static void RestoreAnimate(ARec r)
        {
            if (r.Forced && _neverCull != null && r.Actor != null)
                _neverCull(r.Actor) = r.Orig;
            r.Forced = false;
        }

        /// <summary>
        /// Depth-first list of a vehicle's descendant transforms. Any object carrying an Actor is
        /// skipped together with its whole subtree, so seated soldiers are not recorded as vehicle
        /// parts.
        /// </summary>
        private static void CollectParts(Transform t, List<Transform> parts)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                if (child.GetComponent<Actor>() != null) continue;
                parts.Add(child);
                CollectParts(child, parts);
            }
        }

        /// <summary>
        /// Captures every part's spawn-local pose as its rest pose, collects the vehicle's animated
        /// UV materials, and registers a vehicle recorder in the recording scene.
        /// </summary>
        private static void AddVehicle(Vehicle v)
        {
            List<Transform> parts = new List<Transform>();
            CollectParts(v.transform, parts);
            // Part indices are written as 16-bit values, so at most 65535 parts are kept.
            if (parts.Count > 65535) parts.RemoveRange(65535, parts.Count - 65535);

            List<Material> uvMats = new List<Material>();
            List<Renderer> uvRenderers = new List<Renderer>();
            List<int> uvSlots = new List<int>();
            foreach (UvOffset uv in v.GetComponentsInChildren<UvOffset>(true))
            {
                // Keeps up to 255 UV materials because their count is written as one byte.
                // Materials under a seated actor, without a target, or that fail to be fetched are
                // skipped.
                if (uvMats.Count >= 255 || uv.GetComponentInParent<Actor>() != null
                    || uv.targetMaterial == null || !uv.targetMaterial.HasTarget())
                    continue;
                Material mat = null;
                try { mat = uv.targetMaterial.Get(); }
                catch { mat = null; }
                if (mat == null) continue;
                uvMats.Add(mat);
                uvRenderers.Add(uv.targetMaterial.targetRenderer);
                uvSlots.Add(uv.targetMaterial.materialSlot);
            }

            GameObject go = new GameObject("Rec " + v.name);
            go.transform.SetParent(_root.transform, false);
            ReplayObject obj = ReplayObject.MakeReplayObject(go, new Type[] { typeof(KillcamVehicleRecorder) });
            KillcamVehicleRecorder recorder = go.GetComponent<KillcamVehicleRecorder>();
            recorder.Source = v;
            recorder.Parts = parts.ToArray();
            recorder.RestPos = parts.Select(p => p.localPosition).ToArray();
            recorder.RestRot = parts.Select(p => p.localRotation).ToArray();
            recorder.UvMats = uvMats.ToArray();
            recorder.UvRenderers = uvRenderers.ToArray();
            recorder.UvSlots = uvSlots.ToArray();
            _vehicles[v] = new VRec { Vehicle = v, Go = go, Obj = obj, R = recorder };
            _recScene.AddReplayObject(obj);
        }

        /// <summary>
        /// Found by value, because the vehicle key may already report null.
        /// </summary>
        private static void RemoveVehicle(VRec r)
        {
            if (_recScene != null && r.Obj != null) _recScene.RemoveReplayObject(r.Obj);
            if (r.Go != null) UnityEngine.Object.Destroy(r.Go);
            foreach (Vehicle key in _vehicles.Where(kv => kv.Value == r).Select(kv => kv.Key).ToList())
                _vehicles.Remove(key);
        }

        /// <summary>
        /// Remembers a shot only while recording and only for tracked actors; the next recorder
        /// sample of that actor writes and clears it.
        /// </summary>
        public static void OnShot(Weapon w, Vector3 direction, Vector3 muzzle)
        {
            if (_rec == null || w == null) return;
            Actor user = w.user;
            if (user == null || !_actors.ContainsKey(user)) return;
            _shots[user] = new KillcamShot { From = muzzle, Dir = direction };
        }

        /// <summary>
        /// Hands over and removes the actor's pending shot, so each shot is written into at most
        /// one sample.
        /// </summary>
        internal static bool TakeShot(Actor a, out KillcamShot s)
        {
            if (_shots.TryGetValue(a, out s))
            {
                _shots.Remove(a);
                return true;
            }
            return false;
        }

        /// <summary>
        /// An actor counts as a player if any session player's network actor is it, or if it is the
        /// local first-person actor.
        /// </summary>
        private static bool IsPlayerActor(Actor a)
        {
            NetSession session = NetSession.I;
            if (session == null) return false;
            foreach (RvPlayer player in session.Players)
            {
                NetActor netActor = NetActors.Get(player.ActorId);
                if (netActor != null && netActor.Actor == a) return true;
            }
            if (FpsActorController.instance != null)
                return FpsActorController.instance.actor == a;
            return false;
        }

        /// <summary>
        /// Session player name for player actors, otherwise the actor object's name; empty for
        /// null.
        /// </summary>
        private static string NameOf(Actor a)
        {
            if (a == null) return "";
            NetSession session = NetSession.I;
            if (session != null)
            {
                foreach (RvPlayer player in session.Players)
                {
                    NetActor netActor = NetActors.Get(player.ActorId);
                    if (netActor != null && netActor.Actor == a) return player.Name;
                }
            }
            return a.name;
        }

        /// <summary>
        /// Weapon label for the HUD: the damage's source weapon, else the killer's active weapon. A
        /// seated killer using a mounted weapon, or no weapon at all, is credited with the
        /// vehicle's name. A weapon with an empty display name falls back to its object name.
        /// </summary>
        private static string WeaponOf(DamageInfo info, Actor killer)
        {
            Weapon weapon = info.sourceWeapon != null ? info.sourceWeapon
                : killer != null ? killer.activeWeapon
                : null;
            if (killer != null && killer.IsSeated() && killer.seat != null && killer.seat.vehicle != null
                && (weapon == null || weapon is MountedWeapon))
                return killer.seat.vehicle.name;
            if (weapon == null) return "";
            return string.IsNullOrEmpty(weapon.displayName) ? weapon.name : weapon.displayName;
        }

        /// <summary>
        /// Called on each death. A kill by another actor updates the last-kill record, and a player
        /// victim also updates the last-player-death record; both feed the end-of-match killcam.
        /// When the victim is the local player in a game and KillcamCore.ShouldShow allows it, a
        /// killcam is scheduled after the mode's delay, at least 0.05 s.
        /// </summary>
        public static void OnActorDied(Actor victim, DamageInfo info)
        {
            if (victim == null || !victim.dead) return;
            Actor killer = info.sourceActor;
            if (killer != null && killer != victim)
            {
                _lastKiller = killer;
                _lastVictim = victim;
                _lastKillAt = Time.time;
                _lastWeapon = WeaponOf(info, killer);
                _lastDistance = Vector3.Distance(killer.Position(), victim.Position());
                // Killer health as a fraction, with the divisor at least 1; 30 of 120 gives 0.25.
                _lastHealth = killer.health / Mathf.Max(1f, killer.maxHealth);
                if (IsPlayerActor(victim))
                {
                    _lpKiller = killer;
                    _lpVictim = victim;
                    _lpAt = _lastKillAt;
                    _lpWeapon = _lastWeapon;
                    _lpDistance = _lastDistance;
                    _lpHealth = _lastHealth;
                }
            }

            FpsActorController fps = FpsActorController.instance;
            if (fps != null && fps.actor == victim) LastStand.NoteLocalDeath();

            NetSession session = NetSession.I;
            if (fps == null || fps.actor != victim || session == null || !session.InGame) return;

            KillcamRules rules = ModeOptionsCore.Killcam(session.Current != null ? session.Current.Options : null);
            if (!KillcamCore.ShouldShow(rules, Cfg.KillcamShow.Value,
                    killer != null,
                    killer == victim,
                    killer != null && !IsPlayerActor(killer),
                    killer != null && killer.IsSeated(),
                    killer != null && _actors.ContainsKey(killer) && _rec != null))
                return;

            _pendKiller = killer;
            _pendVictim = victim;
            _pendDeath = Time.time;
            _pendAt = Time.time + Mathf.Max(0.05f, rules.Delay);
            _pendFinal = false;
            _pendWeapon = WeaponOf(info, killer);
            _pendDistance = _lastDistance;
            _pendHealth = _lastHealth;
        }

        /// <summary>
        /// Schedules the final killcam from the last player death when
        /// KillcamParts.UseLastPlayerDeath says so, otherwise from the last kill. It gives up
        /// unless final killcams are allowed and the killer is being recorded. The kill must also
        /// still be inside the buffer with 1.5 s to spare. With a 10 s buffer the kill may be at
        /// most 8.5 s old now, so it is at most 10 s old when Begin runs 1.5 s later.
        /// </summary>
        public static void OnMatchEnded()
        {
            try
            {
                NetSession session = NetSession.I;
                if (session == null) return;
                KillcamRules rules = ModeOptionsCore.Killcam(session.Current != null ? session.Current.Options : null);
                bool usePlayerDeath = KillcamParts.UseLastPlayerDeath(
                    LastStand.Applies(GameModeBase.activeGameMode),
                    LastStand.AllPlayersDown(),
                    _lpKiller != null && _lpVictim != null);
                Actor killer = usePlayerDeath ? _lpKiller : _lastKiller;
                Actor victim = usePlayerDeath ? _lpVictim : _lastVictim;
                float at = usePlayerDeath ? _lpAt : _lastKillAt;

                if (!rules.Final || !Cfg.KillcamShow.Value || killer == null || victim == null
                    || _rec == null || !_actors.ContainsKey(killer))
                    return;
                if (Time.time - at > KillcamCore.BufferSeconds(rules) - 1.5f) return;
                // A killcam that is already showing makes way for the final one.
                if (_play != null) EndPlayback();

                _pendKiller = killer;
                _pendVictim = victim;
                _pendDeath = at;
                _pendAt = Time.time + 1.5f;
                _pendFinal = true;
                _pendWeapon = usePlayerDeath ? _lpWeapon : _lastWeapon;
                _pendDistance = usePlayerDeath ? _lpDistance : _lastDistance;
                _pendHealth = usePlayerDeath ? _lpHealth : _lastHealth;
            }
            catch (Exception e)
            {
                ValsaVanPlugin.V("final killcam: " + e.Message);
            }
        }

        /// <summary>
        /// Starts a scheduled killcam. It rechecks that the killer, victim and recording still
        /// exist, and for a normal killcam that the local player is still the dead victim. The
        /// current buffer is then frozen: recording stops, that buffer becomes the playback buffer,
        /// and a new recording starts on the other one, so the world keeps being recorded while the
        /// replay plays.
        /// </summary>
        private static void Begin()
        {
            Actor killer = _pendKiller;
            Actor victim = _pendVictim;
            FpsActorController fps = FpsActorController.instance;
            if (killer == null || victim == null || fps == null || _rec == null || !_actors.ContainsKey(killer)) return;
            if (!_pendFinal && (fps.actor != victim || !victim.dead)) return;
            if (_play != null) EndPlayback();

            ReplayMemoryStorage store = _store[_cur];
            float now = Time.time;
            try { _rec.StopRecording(); }
            catch (Exception e) { ValsaVanPlugin.V("killcam stop: " + e.Message); }
            _rec = null;
            _playStore = _cur;
            _cur ^= 1;
            EnsureRecording();

            float duration = store.Duration;
            // KillcamCore.KillMoment places the death inside the buffer from how long ago it
            // happened. A buffer under 1 s, or a kill under 0.5 s into it, is dropped and the
            // buffer released.
            float killMoment = KillcamCore.KillMoment(duration, now - _pendDeath);
            if (duration < 1f || killMoment < 0.5f)
            {
                _playStore = -1;
                return;
            }

            // Playback time 0 corresponds to this game time, so _winStart + PlaybackTime is the
            // recorded world time used for effect timelines.
            _winStart = now - duration;
            Final = _pendFinal;
            _killMoment = killMoment;
            _endRequested = false;
            _view = KillcamCore.Resolve(_rules.View, Personal());
            BuildGhosts(killer, victim);
            // Playback reads the frozen buffer into the ghost scene, whose objects carry the
            // recorders' identities.
            _play = ReplayManager.BeginPlayback(store, _ghostScene,
                new ReplayPlaybackOptions(default(PlaybackEndBehaviour), -1), default(RestoreSceneMode));
            _play.OnPlaybackEnd.AddListener(OnPlaybackEnded);

            // Effects are rescanned and all live bodies, vehicles and effects are hidden before
            // the first replay frame, so only the ghosts show.
            ScanEffects();
            _nextFxScan = Time.unscaledTime + 1f;
            HideLive();
            HideEffects();
            MuteWorld(true);
            ApplyEffectTimeline(_winStart + _play.PlaybackTime);
            _nextFx = Time.unscaledTime + 0.1f;

            if (_cam == null)
            {
                // Kept disabled and handed to the player controller as its override camera.
                _cam = new GameObject("ValsaVan Killcam Camera").AddComponent<Camera>();
                _cam.enabled = false;
            }
            Camera active = fps.GetActiveCamera();
            // Copies the active camera's settings, then uses a fixed 60-degree field of view for
            // third-person views.
            if (active != null && active != _cam) _cam.CopyFrom(active);
            _cam.fieldOfView = 60f;
            _tpNear = _cam.nearClipPlane;
            _viewNow = _view;
            FirstPersonCamera(fps, out _fpNear, out _fpFov);
            fps.SetOverrideCamera(_cam, CameraRenderOptions.DefaultThirdPerson);
            _camInit = false;
            try { KillCamera.Hide(); }
            catch { }

            HudKiller = NameOf(killer);
            HudKillerTeam = killer.team;
            // A normal killcam's victim is always the local player, so it reads YOU.
            HudVictim = Final ? NameOf(victim) : "YOU";
            HudWeapon = _pendWeapon;
            HudDistance = _pendDistance;
            // Killer health is shown only when the rules enable it; -1 hides it.
            HudHealth = _rules.Health ? _pendHealth : -1f;
        }

        /// <summary>
        /// Reads the first-person near clip and the game's normal field of view, falling back to
        /// 0.2 and 60. A field of view outside 1–179 degrees is ignored.
        /// </summary>
        private static void FirstPersonCamera(FpsActorController fps, out float near, out float fov)
        {
            near = 0.2f;
            fov = 60f;
            if (fps != null && fps.fpCamera != null && fps.fpCamera.nearClipPlane > 0f)
                near = fps.fpCamera.nearClipPlane;
            try
            {
                float normal = _normalFov != null && PlayerFpParent.instance != null ? _normalFov(PlayerFpParent.instance) : 0f;
                if (normal > 1f && normal < 179f) fov = normal;
            }
            catch (Exception e)
            {
                ValsaVanPlugin.V("killcam fov: " + e.Message);
            }
        }

        /// <summary>
        /// Only flags the end; UpdatePlayback does the teardown on its next run.
        /// </summary>
        private static void OnPlaybackEnded()
        {
            _endRequested = true;
        }

        /// <summary>
        /// Per-frame playback step. It ends playback on request or when the operation stopped, and
        /// sets the time scale around the kill moment. It hides newly spawned effects every 0.1 s
        /// and applies effect presence each frame. It also handles the skip key and, for normal
        /// killcams, ends as soon as the local player is no longer dead.
        /// </summary>
        private static void UpdatePlayback()
        {
            if (_endRequested || !_play.IsReplayingOrPaused)
            {
                EndPlayback();
                return;
            }
            _play.PlaybackTimeScale = KillcamCore.TimeScale(_rules, _play.PlaybackTime, _killMoment);
            if (Time.unscaledTime >= _nextFx)
            {
                _nextFx = Time.unscaledTime + 0.1f;
                HideEffects();
            }
            ApplyEffectTimeline(_winStart + _play.PlaybackTime);
            if (_rules.Skip && Input.GetKeyDown(Cfg.KillcamSkipKey.Value))
            {
                EndPlayback();
                return;
            }
            if (!Final)
            {
                FpsActorController fps = FpsActorController.instance;
                if (fps == null || fps.actor == null || !fps.actor.dead)
                    EndPlayback();
            }
        }

        /// <summary>
        /// Undoes everything Begin set up. It stops playback and destroys the ghosts, including
        /// tracers, which are children of the ghost root. It then shows hidden renderers, restores
        /// audio and the player's camera, and releases the playback buffer. _play is cleared before
        /// stopping, so the operation already counts as finished. Calling it with nothing playing
        /// only resets state.
        /// </summary>
        public static void EndPlayback()
        {
            if (_ending) return;
            _ending = true;
            try
            {
                ReplayPlaybackOperation play = _play;
                _play = null;
                if (play != null)
                {
                    try
                    {
                        // Removed first so no end event from this operation reaches
                        // OnPlaybackEnded afterwards.
                        play.OnPlaybackEnd.RemoveListener(OnPlaybackEnded);
                        if (play.IsReplayingOrPaused) play.StopPlayback();
                    }
                    catch (Exception e)
                    {
                        ValsaVanPlugin.V("killcam playback stop: " + e.Message);
                    }
                }
                if (_ghostScene != null)
                {
                    _ghostScene.Clear();
                    _ghostScene = null;
                }
                if (_ghostRoot != null) UnityEngine.Object.Destroy(_ghostRoot);
                _ghostRoot = null;
                _gVictim = null;
                _gKiller = null;
                _gKillerVehicle = null;
                _gKillerHead = null;
                _tracers.Clear();
                _tracerAt.Clear();

                foreach (Renderer r in _hidden)
                    if (r != null) r.forceRenderingOff = false;
                _hidden.Clear();
                MuteWorld(false);
                foreach (Renderer r in _fxHidden)
                    if (r != null) r.forceRenderingOff = false;
                _fxHidden.Clear();

                FpsActorController fps = FpsActorController.instance;
                if (fps != null && _cam != null) fps.CancelOverrideCameraIfSetTo(_cam);
                // The buffer becomes free for recording again.
                _playStore = -1;
                Final = false;
                _endRequested = false;
            }
            finally
            {
                _ending = false;
            }
        }

        /// <summary>
        /// Creates ghost copies for the killer, the victim and any other actor or vehicle within
        /// the ghost range (clamped 25–2000) of either. The killer's vehicle is always included.
        /// Distances use present positions, not recorded ones. A failure on one object is logged
        /// and that object skipped.
        /// </summary>
        private static void BuildGhosts(Actor killer, Actor victim)
        {
            _ghostRoot = new GameObject("ValsaVan Killcam Ghosts");
            _ghostScene = new UltimateReplay.ReplayScene((IReplayPreparer)null);
            Vector3 killerPos = killer.Position();
            Vector3 victimPos = victim.Position();
            float range = Mathf.Clamp(Cfg.KillcamGhostRange.Value, 25, 2000);
            float range2 = range * range;

            foreach (ARec r in _actors.Values)
            {
                if (r.Actor == null) continue;
                bool key = r.Actor == killer || r.Actor == victim;
                Vector3 pos = r.Actor.Position();
                if (!key && (pos - killerPos).sqrMagnitude > range2 && (pos - victimPos).sqrMagnitude > range2)
                    continue;
                try
                {
                    KillcamActorRecorder ghost = BuildActorGhost(r, key, r.Actor == killer);
                    if (ghost == null) continue;
                    if (r.Actor == killer) _gKiller = ghost;
                    if (r.Actor == victim) _gVictim = ghost;
                }
                catch (Exception e)
                {
                    ValsaVanPlugin.V("killcam ghost " + r.Actor.name + ": " + e.Message);
                }
            }

            Vehicle killerVehicle = killer.IsSeated() && killer.seat != null ? killer.seat.vehicle : null;
            foreach (VRec r in _vehicles.Values)
            {
                if (r.Vehicle == null) continue;
                Vector3 pos = r.Vehicle.transform.position;
                if (r.Vehicle != killerVehicle && (pos - killerPos).sqrMagnitude > range2 && (pos - victimPos).sqrMagnitude > range2)
                    continue;
                try
                {
                    KillcamVehicleRecorder ghost = BuildVehicleGhost(r);
                    if (ghost != null && r.Vehicle == killerVehicle) _gKillerVehicle = ghost;
                }
                catch (Exception e)
                {
                    ValsaVanPlugin.V("killcam vehicle ghost: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Recursively copies a transform hierarchy with its local poses and layers. Mesh filter
        /// and renderer copies are added only where the source renderer is enabled and has a mesh.
        /// Inactive children are left out, and so are Actor children when skipActors is set. Every
        /// copy is entered in map for later bone and part lookups.
        /// </summary>
        private static Transform Mirror(Transform src, Transform parent, Dictionary<Transform, Transform> map, bool skipActors)
        {
            GameObject go = new GameObject(src.name);
            go.layer = src.gameObject.layer;
            Transform copy = go.transform;
            copy.SetParent(parent, false);
            copy.localPosition = src.localPosition;
            copy.localRotation = src.localRotation;
            copy.localScale = src.localScale;
            map[src] = copy;

            MeshFilter filter = src.GetComponent<MeshFilter>();
            MeshRenderer renderer = src.GetComponent<MeshRenderer>();
            if (filter != null && renderer != null && renderer.enabled && filter.sharedMesh != null)
            {
                go.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                MeshRenderer copyRenderer = go.AddComponent<MeshRenderer>();
                copyRenderer.sharedMaterials = renderer.sharedMaterials;
                copyRenderer.shadowCastingMode = ShadowCastingMode.On;
            }

            for (int i = 0; i < src.childCount; i++)
            {
                Transform child = src.GetChild(i);
                if (!child.gameObject.activeSelf) continue;
                if (skipActors && child.GetComponent<Actor>() != null) continue;
                Mirror(child, copy, map, skipActors);
            }
            return copy;
        }

        /// <summary>
        /// Adds a skinned renderer on each mirrored host, retargeting its bones and root bone
        /// through map; bones without a copy fall back to the host. Must run after Mirror has
        /// filled map. Update-when-offscreen keeps the bounds following the posed ghost bones.
        /// </summary>
        private static void RebindSkinned(Transform src, Dictionary<Transform, Transform> map)
        {
            foreach (SkinnedMeshRenderer skinned in src.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Transform host;
                if (!map.TryGetValue(skinned.transform, out host) || skinned.sharedMesh == null) continue;

                SkinnedMeshRenderer copy = host.gameObject.AddComponent<SkinnedMeshRenderer>();
                copy.sharedMesh = skinned.sharedMesh;
                copy.sharedMaterials = skinned.sharedMaterials;
                copy.bones = skinned.bones.Select(bone =>
                {
                    Transform mapped;
                    return bone != null && map.TryGetValue(bone, out mapped) ? mapped : host;
                }).ToArray();
                Transform root;
                copy.rootBone = skinned.rootBone != null && map.TryGetValue(skinned.rootBone, out root) ? root : host;
                copy.localBounds = skinned.localBounds;
                copy.updateWhenOffscreen = true;
                copy.shadowCastingMode = ShadowCastingMode.On;
            }
        }

        /// <summary>
        /// Places a mirror of src under a new holder beneath the ghost root. Its world pose and
        /// scale are then set from the source, because the copied local values were relative to the
        /// original parent, not the holder.
        /// </summary>
        private static GameObject Holder(string name, Transform src, Dictionary<Transform, Transform> map, bool skipActors, out Transform mirror)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(_ghostRoot.transform, false);
            mirror = Mirror(src, holder.transform, map, skipActors);
            mirror.SetPositionAndRotation(src.position, src.rotation);
            mirror.localScale = src.lossyScale;
            RebindSkinned(src, map);
            return holder;
        }

        /// <summary>
        /// Builds the ghost body for one recorded actor. It mirrors the animated object and maps
        /// each recorded bone slot to its copy. It then gives the copy a recorder sharing the
        /// recorded object's identity, so it receives that actor's samples. Returns null when the
        /// anchor has no copy.
        /// </summary>
        private static KillcamActorRecorder BuildActorGhost(ARec r, bool key, bool isKiller)
        {
            Actor actor = r.Actor;
            ActiveRaggy ragdoll = actor.ragdoll;
            if (ragdoll == null || ragdoll.animatedObject == null || r.R.BoneCount == 0) return null;
            // Calls Show on a distance-culled key actor's weapon before mirroring, since Mirror
            // copies only enabled renderers.
            if (key && actor.distanceCull && actor.activeWeapon != null) actor.activeWeapon.Show();

            Dictionary<Transform, Transform> map = new Dictionary<Transform, Transform>();
            Transform mirror;
            GameObject holder = Holder("Ghost " + actor.name, ragdoll.animatedObject.transform, map, false, out mirror);

            Transform[] bones = new Transform[r.R.BoneCount];
            int[] parents = new int[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                Transform mapped;
                bones[i] = r.R.Bones[i] != null && map.TryGetValue(r.R.Bones[i], out mapped) ? mapped : null;
            }
            if (bones[r.R.Anchor] == null)
            {
                UnityEngine.Object.Destroy(holder);
                return null;
            }

            // The first slot wins for a transform that appears twice; parent entries are indices
            // within the recorded set, or -1 when the parent was not recorded.
            Dictionary<Transform, int> index = new Dictionary<Transform, int>();
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] != null && !index.ContainsKey(bones[i])) index[bones[i]] = i;
            }
            for (int i = 0; i < bones.Length; i++)
            {
                int parent;
                parents[i] = bones[i] != null && bones[i].parent != null && index.TryGetValue(bones[i].parent, out parent) ? parent : -1;
            }

            ReplayObject obj = ReplayObject.MakeReplayObject(holder, new Type[] { typeof(KillcamActorRecorder) });
            ReplayObject.CloneReplayObjectIdentity(r.Obj, obj);
            KillcamActorRecorder ghost = holder.GetComponent<KillcamActorRecorder>();
            ghost.Ghost = true;
            ghost.BoneCount = r.R.BoneCount;
            ghost.Anchor = r.R.Anchor;
            // Slots without a ragdoll counterpart were not written in ragdoll samples, so the
            // ghost must skip them when reading.
            ghost.RagSkip = r.R.RagMap.Select(x => x == null).ToArray();
            ghost.GhostBones = bones;
            ghost.Order = KillcamCore.ParentFirstOrder(parents);
            ghost.GhostBody = holder.GetComponentsInChildren<Renderer>(true);

            if (isKiller)
            {
                Transform head = null;
                try { head = ragdoll.HumanBoneTransformAnimated(HumanBodyBones.Head); }
                catch { head = null; }
                Transform mappedHead;
                // Head point for the camera: the mirrored animated head, else the anchor's copy.
                _gKillerHead = head != null && map.TryGetValue(head, out mappedHead) ? mappedHead : bones[r.R.Anchor];
            }

            _ghostScene.AddReplayObject(obj);
            return ghost;
        }

        /// <summary>
        /// Mirrors a vehicle without its seated actors, resets mapped parts to their rest pose and
        /// prepares UV overrides. Each material's texture scale is stored because the _MainTex_ST
        /// override also carries the scale.
        /// </summary>
        private static KillcamVehicleRecorder BuildVehicleGhost(VRec r)
        {
            Vehicle vehicle = r.Vehicle;
            KillcamVehicleRecorder source = r.R;
            Dictionary<Transform, Transform> map = new Dictionary<Transform, Transform>();
            Transform mirror;
            GameObject holder = Holder("Ghost " + vehicle.name, vehicle.transform, map, true, out mirror);

            // Parts with no copy stay null and are skipped during playback.
            Transform[] parts = new Transform[source.Parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                Transform mapped;
                if (source.Parts[i] == null || !map.TryGetValue(source.Parts[i], out mapped)) continue;
                parts[i] = mapped;
                mapped.localPosition = source.RestPos[i];
                mapped.localRotation = source.RestRot[i];
            }

            ReplayObject obj = ReplayObject.MakeReplayObject(holder, new Type[] { typeof(KillcamVehicleRecorder) });
            ReplayObject.CloneReplayObjectIdentity(r.Obj, obj);
            KillcamVehicleRecorder ghost = holder.GetComponent<KillcamVehicleRecorder>();
            ghost.Ghost = true;
            // Source arrays are shared by reference, so the ghost uses the same slot numbering the
            // recorder wrote.
            ghost.Parts = source.Parts;
            ghost.RestPos = source.RestPos;
            ghost.RestRot = source.RestRot;
            ghost.UvSlots = source.UvSlots;
            ghost.GhostRoot = mirror;
            ghost.GhostParts = parts;
            ghost.GhostRenderers = holder.GetComponentsInChildren<Renderer>(true);
            ghost.GhostUvRenderers = new Renderer[source.UvRenderers.Length];
            ghost.UvScale = new Vector2[source.UvRenderers.Length];
            for (int i = 0; i < source.UvRenderers.Length; i++)
            {
                Material mat = source.UvMats[i];
                Renderer renderer = source.UvRenderers[i];
                Transform mapped;
                if (mat == null || renderer == null || !mat.HasProperty("_MainTex")
                    || !map.TryGetValue(renderer.transform, out mapped))
                    continue;
                ghost.GhostUvRenderers[i] = mapped.GetComponent<Renderer>();
                ghost.UvScale[i] = mat.mainTextureScale;
            }

            _ghostScene.AddReplayObject(obj);
            return ghost;
        }

        /// <summary>
        /// Turns off the renderers of every tracked actor (animated and ragdoll bodies) and every
        /// tracked vehicle for the replay.
        /// </summary>
        private static void HideLive()
        {
            foreach (ARec r in _actors.Values)
            {
                Actor actor = r.Actor;
                if (actor == null) continue;
                if (actor.ragdoll != null && actor.ragdoll.animatedObject != null)
                    Hide(actor.ragdoll.animatedObject.GetComponentsInChildren<Renderer>(true));
                if (actor.ragdoll != null && actor.ragdoll.ragdollObject != null)
                    Hide(actor.ragdoll.ragdollObject.GetComponentsInChildren<Renderer>(true));
            }
            foreach (VRec r in _vehicles.Values)
            {
                if (r.Vehicle != null) Hide(r.Vehicle.GetComponentsInChildren<Renderer>(true));
            }
        }

        /// <summary>
        /// Only renderers not already forced off are switched and remembered, so EndPlayback leaves
        /// ones that were already hidden hidden.
        /// </summary>
        private static void Hide(Renderer[] rs)
        {
            foreach (Renderer r in rs)
            {
                if (r != null && !r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                    _hidden.Add(r);
                }
            }
        }

        /// <summary>
        /// Hides particle, trail and projectile renderers outside the ghost hierarchy. Looping
        /// systems tracked in _fx are left to ApplyEffectTimeline unless they belong to a
        /// projectile. Repeated every 0.1 s during playback to catch newly spawned effects.
        /// </summary>
        private static void HideEffects()
        {
            Transform ghostRoot = _ghostRoot != null ? _ghostRoot.transform : null;
            foreach (ParticleSystemRenderer renderer in UnityEngine.Object.FindObjectsOfType<ParticleSystemRenderer>())
            {
                ParticleSystem ps = renderer.GetComponent<ParticleSystem>();
                // Tracked looping effects follow their recorded timeline instead.
                if (ps != null && ps.main.loop && renderer.GetComponentInParent<Projectile>() == null && _fx.ContainsKey(ps))
                    continue;
                HideFx(renderer, ghostRoot);
            }
            foreach (TrailRenderer trail in UnityEngine.Object.FindObjectsOfType<TrailRenderer>())
                HideFx(trail, ghostRoot);
            foreach (Projectile projectile in UnityEngine.Object.FindObjectsOfType<Projectile>())
            {
                foreach (Renderer renderer in projectile.GetComponentsInChildren<Renderer>())
                    HideFx(renderer, ghostRoot);
            }
        }

        /// <summary>
        /// Skips renderers already hidden and anything under the ghost root, such as tracers.
        /// </summary>
        private static void HideFx(Renderer r, Transform ghostRoot)
        {
            if (r == null || r.forceRenderingOff || (ghostRoot != null && r.transform.IsChildOf(ghostRoot))) return;
            r.forceRenderingOff = true;
            _hidden.Add(r);
        }

        /// <summary>
        /// Registers new looping particle systems, at most 8192 and none from the ghost hierarchy,
        /// then updates each one's presence timeline: a visible system opens an interval, and an
        /// absent one closes it. Intervals older than 60 s are trimmed, and destroyed systems whose
        /// timeline is closed are dropped.
        /// </summary>
        private static void ScanEffects()
        {
            float now = Time.time;
            // Seconds since the previous scan, 0 on the first; scans at 20 s and 21 s give 1.
            float sinceLast = _lastFxScan < 0f ? 0f : Mathf.Max(0f, now - _lastFxScan);
            _lastFxScan = now;
            Transform ghostRoot = _ghostRoot != null ? _ghostRoot.transform : null;

            foreach (ParticleSystem ps in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
            {
                if (_fx.ContainsKey(ps) || !ps.main.loop) continue;
                if (ghostRoot != null && ps.transform.IsChildOf(ghostRoot)) continue;
                if (_fx.Count >= 8192) continue;
                ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
                if (renderer != null) _fx[ps] = new FxEntry { R = renderer };
            }

            List<ParticleSystem> gone = null;
            foreach (KeyValuePair<ParticleSystem, FxEntry> kv in _fx)
            {
                ParticleSystem ps = kv.Key;
                PresenceTimeline timeline = kv.Value.T;
                bool present = ps != null && ps.gameObject.activeInHierarchy && (ps.isEmitting || ps.particleCount > 0);
                if (present && !timeline.Open)
                    timeline.Begin(_fxFirst ? float.NegativeInfinity : now - KillcamParts.EffectAge(ps.time, ps.main.simulationSpeed, sinceLast));
                else if (!present && timeline.Open)
                    timeline.End(now);
                timeline.Trim(now - 60f);
                if (ps == null && !timeline.Open)
                {
                    if (gone == null) gone = new List<ParticleSystem>();
                    gone.Add(ps);
                }
            }
            if (gone != null)
            {
                foreach (ParticleSystem ps in gone) _fx.Remove(ps);
            }
            _fxFirst = false;
        }

        /// <summary>
        /// Shows or hides each tracked looping effect according to whether its timeline had it
        /// present at world time t. Only renderers this method hid are shown again.
        /// </summary>
        private static void ApplyEffectTimeline(float t)
        {
            foreach (KeyValuePair<ParticleSystem, FxEntry> kv in _fx)
            {
                ParticleSystemRenderer renderer = kv.Value.R;
                if (renderer == null) continue;
                bool present = kv.Value.T.PresentAt(t);
                if (!present && !renderer.forceRenderingOff)
                {
                    renderer.forceRenderingOff = true;
                    _fxHidden.Add(renderer);
                }
                else if (present && _fxHidden.Remove(renderer))
                {
                    renderer.forceRenderingOff = false;
                }
            }
        }

        /// <summary>
        /// Pauses all audio through AudioListener.pause when configured, remembering the previous
        /// value, and unmuting restores it. Repeated calls in the same direction do nothing.
        /// </summary>
        private static void MuteWorld(bool on)
        {
            if (on && !_muted && Cfg.KillcamMuteWorld.Value)
            {
                _prevPause = AudioListener.pause;
                AudioListener.pause = true;
                _muted = true;
                return;
            }
            if (!on && _muted)
            {
                AudioListener.pause = _prevPause;
                _muted = false;
            }
        }

        /// <summary>
        /// Places the killcam camera each frame. The focus point is the killer ghost's head when
        /// posed and visible, else a point above its vehicle or hips. The target is the victim's
        /// hips, else a point 10 m along the aim. A view change from EffectiveView, driven by the
        /// killer's enclosed flag, resets smoothing.
        /// </summary>
        internal static void LateUpdate()
        {
            try
            {
                if (_play == null || _cam == null || _gKiller == null) return;

                Vector3 aim = _gKiller.AimNow;
                if (aim.sqrMagnitude < 0.0001f) aim = Vector3.forward;
                aim.Normalize();

                Vector3 head = _gKillerHead != null && _gKiller.HasPose && (_gKiller.Flags & KillcamActorRecorder.FVisible) != 0 ? _gKillerHead.position
                    : _gKillerVehicle != null ? _gKillerVehicle.PositionNow + Vector3.up * 2.2f
                    : _gKiller.HipsNow + Vector3.up * 0.6f;
                Vector3 target = _gVictim != null && _gVictim.HasPose ? _gVictim.HipsNow : head + aim * 10f;

                KillcamView view = KillcamCore.EffectiveView(_view, (_gKiller.Flags & KillcamActorRecorder.FEnclosed) != 0);
                bool firstPerson = KillcamCore.FirstPerson(view);
                if (view != _viewNow)
                {
                    _viewNow = view;
                    _camInit = false;
                }
                // Hides the killer's own body in first-person views so the camera does not sit
                // inside it.
                _gKiller.SetHidden(firstPerson);

                Vector3 pos;
                Quaternion rot;
                switch (view)
                {
                    case KillcamView.Shoulder:
                    {
                        // Points back and slightly up; an aim of (0,0,1) gives (0,0.17,-1)
                        // normalised. The distance is shortened to any hit within 2.8 m so the
                        // camera stays in front of geometry.
                        Vector3 back = (-aim + Vector3.up * 0.17f).normalized;
                        float distance = 2.8f;
                        RaycastHit hit;
                        if (Physics.Raycast(head, back, out hit, 2.8f, 8388609)) distance = hit.distance;
                        pos = KillcamCore.ShoulderPosition(head, aim, distance);
                        rot = Quaternion.LookRotation(head + aim * 25f - pos);
                        break;
                    }
                    case KillcamView.Cinematic:
                        pos = KillcamCore.CinematicPosition(head, target, Progress);
                        rot = Quaternion.LookRotation((head + target) * 0.5f - pos);
                        break;
                    default:
                        pos = _gKiller.HasEye ? _gKiller.EyeNow : head + aim * 0.15f;
                        rot = Quaternion.LookRotation(aim);
                        break;
                }

                if (firstPerson)
                {
                    _camPos = pos;
                    _camRot = rot;
                    _camInit = true;
                    _cam.nearClipPlane = _fpNear;
                    _cam.fieldOfView = _fpFov;
                }
                else
                {
                    _cam.nearClipPlane = _tpNear;
                    _cam.fieldOfView = 60f;
                    if (!_camInit)
                    {
                        _camPos = pos;
                        _camRot = rot;
                        _camInit = true;
                    }
                    else
                    {
                        // Frame-rate independent smoothing. At 60 fps, with dt about 0.0167, blend
                        // is 1 - e^-0.233, about 0.21 of the remaining gap per frame.
                        float blend = 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime);
                        _camPos = Vector3.Lerp(_camPos, pos, blend);
                        _camRot = Quaternion.Slerp(_camRot, rot, blend);
                    }
                }
                _cam.transform.SetPositionAndRotation(_camPos, _camRot);
            }
            catch (Exception e)
            {
                ValsaVanPlugin.V("killcam camera: " + e.Message);
            }
        }

        /// <summary>
        /// Draws a tracer for a shot replayed by a ghost, from the muzzle to the first hit within
        /// 400 m, or 150 m along the direction. Parenting to the ghost root exempts it from effect
        /// hiding and destroys it with the ghosts.
        /// </summary>
        internal static void GhostShot(Vector3 from, Vector3 dir)
        {
            if (!_rules.Tracers || _ghostRoot == null || dir.sqrMagnitude < 1e-06f) return;
            if (_tracerMat == null)
            {
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
                if (shader == null) return;
                _tracerMat = new Material(shader);
            }
            dir.Normalize();
            RaycastHit hit;
            Vector3 end = Physics.Raycast(from, dir, out hit, 400f, 8388609) ? hit.point : from + dir * 150f;

            GameObject go = new GameObject("Tracer");
            go.transform.SetParent(_ghostRoot.transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = _tracerMat;
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.SetPosition(0, from);
            line.SetPosition(1, end);
            line.startWidth = 0.035f;
            line.endWidth = 0.02f;
            line.shadowCastingMode = ShadowCastingMode.Off;
            Color color = new Color(1f, 0.85f, 0.4f, 0.95f);
            line.startColor = color;
            line.endColor = color;
            _tracers.Add(line);
            _tracerAt.Add(Time.unscaledTime);
        }

        /// <summary>
        /// Fades each tracer linearly over 0.2 s of unscaled time and destroys it afterwards; at
        /// 0.1 s the alpha is 0.95 × 0.5 = 0.475. Iterating backwards keeps the parallel lists
        /// aligned through RemoveAt.
        /// </summary>
        private static void UpdateTracers()
        {
            for (int i = _tracers.Count - 1; i >= 0; i--)
            {
                LineRenderer line = _tracers[i];
                float age = Time.unscaledTime - _tracerAt[i];
                if (line == null || age > 0.2f)
                {
                    if (line != null) UnityEngine.Object.Destroy(line.gameObject);
                    _tracers.RemoveAt(i);
                    _tracerAt.RemoveAt(i);
                }
                else
                {
                    Color color = line.startColor;
                    color.a = 0.95f * (1f - age / 0.2f);
                    line.startColor = color;
                    line.endColor = color;
                }
            }
        }

        /// <summary>
        /// Stops recording, removes every recorder (restoring forced culling flags), and drops both
        /// buffers and all effect tracking; the next enabled Update rebuilds them.
        /// </summary>
        private static void StopAndClear()
        {
            if (_rec != null)
            {
                try { _rec.StopRecording(); }
                catch { }
                _rec = null;
            }
            foreach (ARec r in _actors.Values.ToList()) RemoveActor(r);
            foreach (VRec r in _vehicles.Values.ToList()) RemoveVehicle(r);
            _actors.Clear();
            _vehicles.Clear();
            _shots.Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            _recScene = null;
            _store[0] = _store[1] = null;
            _fx.Clear();
            _fxFirst = true;
            _lastFxScan = -1f;
        }

        /// <summary>
        /// Full teardown: ends playback, clears recording, forgets pending and remembered kills,
        /// and resets LastStand.
        /// </summary>
        public static void Reset()
        {
            EndPlayback();
            StopAndClear();
            _pendAt = -1f;
            _pendVictim = null;
            _pendKiller = null;
            _lastVictim = null;
            _lastKiller = null;
            _lastKillAt = -1000f;
            _cam = null;
            _lpVictim = null;
            _lpKiller = null;
            _lpAt = -1000f;
            LastStand.Reset();
        }
    }
}
