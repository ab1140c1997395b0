/*
 * Changes projectile flight and bot aim for ballistics, and sends damage between peers through the
 * host with checks. Ballistics.Rules builds its settings once per frame: from the session options
 * when in a networked game, otherwise from local config. PreUpdatePosition then applies drag and
 * wind to each projectile's velocity, and PostFacing bends a bot's aim toward a gravity-solved
 * direction, computed once per actor per frame. DamageReq is the wire form of one damage event.
 * HitValidation cancels local damage to actors owned elsewhere and turns it into a request; the
 * host checks each request before applying it or forwarding it to the target's owner.
 */
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Transporting;
using MagicPigGames.ProjectileFactory;
using Micosmo.SensorToolkit;
using UnityEngine;
using ValsaVan.Net;
using ValsaVan.Sync;

namespace ValsaVan.Combat
{
    public static class Ballistics
    {
        /// <summary>
        /// Rebuilt at most once per frame. As a side effect it sets _online, which GustTime and
        /// PostFacing read, so each caller reads Rules before using _online. Offline, ballistics is
        /// on only when both EnableBallistics and ApplyInSinglePlayer are set.
        /// </summary>
        public static BallisticsRules Rules
        {
            get
            {
                // _rulesFrame starts at -1, so the first read always builds the rules.
                if (_rulesFrame == Time.frameCount) return _rules;
                _rulesFrame = Time.frameCount;
                var net = NetSession.I;
                _online = net != null && net.InGame;
                _rules = _online
                    ? ModeOptionsCore.Ballistics(net.Current?.Options)
                    : new BallisticsRules
                    {
                        On = Cfg.EnableBallistics.Value && Cfg.ApplyInSinglePlayer.Value,
                        Drag = Cfg.AirDragCoefficient.Value,
                        DragMinSpeed = Cfg.DragMinSpeed.Value,
                        WindStrength = Cfg.WindStrength.Value,
                        WindDirection = Cfg.WindDirectionDegrees.Value,
                        Gustiness = Cfg.WindGustiness.Value,
                        BotAim = Cfg.BotBallisticAim.Value,
                        BotSkill = Cfg.BotBallisticSkill.Value,
                        BotLeading = Cfg.BotTargetLeading.Value
                    };
                return _rules;
            }
        }

        private static bool _online;
        private static BallisticsRules _rules;
        private static int _rulesFrame = -1;

        /// <summary>
        /// In a networked game this is the network tick time, (Tick + tick fraction) * TickDelta;
        /// for example tick 600 at half a tick with TickDelta 1/60 gives about 10.008 s. Otherwise
        /// it is the local Time.time.
        /// </summary>
        private static float GustTime()
        {
            var net = NetSession.I;
            var tm = _online && net != null && net.Nm != null ? net.Nm.TimeManager : null;
            return tm == null ? Time.time : (float)((tm.Tick + tm.GetTickPercentAsDouble()) * tm.TickDelta);
        }

        public static Vector3 Wind()
        {
            // The noise is sampled along a fixed row (y 0.37) at 0.13 units per second, so the
            // gust input changes slowly over time.
            var r = Rules;
            return BallisticsCore.Wind(r.WindDirection, r.WindStrength, r.Gustiness,
                Mathf.PerlinNoise(GustTime() * 0.13f, 0.37f));
        }

        /// <summary>
        /// Each call scales the velocity by the drag factor first, then adds wind acceleration
        /// times dt, and only when the wind strength is positive.
        /// </summary>
        public static void PreUpdatePosition(Projectile p)
        {
            if (p == null) return;
            var r = Rules;
            if (!r.On) return;
            var vel = p.velocity;
            float speed = vel.magnitude;
            // Projectiles slower than DragMinSpeed get neither drag nor wind.
            if (speed < r.DragMinSpeed) return;
            float dt = Time.deltaTime;
            // A frame with zero delta time, such as a paused one, leaves the velocity unchanged.
            if (dt <= 0f) return;
            vel *= BallisticsCore.DragFactor(r.Drag, speed, dt);
            if (r.WindStrength > 0f) vel += Wind() * dt;
            p.velocity = vel;
        }

        /// <summary>
        /// Maps each prefab to its Projectile component. A null lookup result is also stored, so a
        /// prefab without the component is not searched again.
        /// </summary>
        private static readonly Dictionary<GameObject, Projectile> _cache = new Dictionary<GameObject, Projectile>();
        /// <summary>
        /// Indexed by actor index: the last aim computed for each actor and the frame it was
        /// computed in. Both arrays start at 1024 entries and grow together.
        /// </summary>
        private static Vector3[] _dirCache = new Vector3[1024];
        private static int[] _frameCache = new int[1024];

        private static Projectile ProjectileOf(Weapon w)
        {
            var prefab = w != null && w.configuration != null ? w.configuration.projectilePrefab : null;
            if (prefab == null) return null;
            if (!_cache.TryGetValue(prefab, out var p))
            {
                p = prefab.GetComponent<Projectile>();
                _cache[prefab] = p;
            }
            return p;
        }

        /// <summary>
        /// Runs only when ballistics and bot aim are both on, and only offline or on the host; dead
        /// and puppet actors are skipped. Aim changes only for gravity-affected projectiles
        /// (multiplier above 0.001, speed above 1) aimed at targets more than 25 m away. The final
        /// aim is a Slerp from the original direction toward the solved one by BotSkill, clamped to
        /// 0..1, and keeps the original length: skill 0 leaves the aim unchanged and skill 1 uses
        /// the solution.
        /// </summary>
        public static void PostFacing(AiActorController c, ref Vector3 result)
        {
            var r = Rules;
            if (!r.On || !r.BotAim || c == null) return;
            var net = NetSession.I;
            if (_online && !net.IsHost) return;
            var actor = c.actor;
            if (actor == null || actor.dead || NetActors.IsPuppet(actor)) return;

            int idx = actor.actorIndex;
            if (idx >= 0)
            {
                // Both arrays grow to the index plus 256; for example index 1100 gives 1356
                // entries.
                if (idx >= _frameCache.Length)
                {
                    Array.Resize(ref _frameCache, idx + 256);
                    Array.Resize(ref _dirCache, idx + 256);
                }
                // A later call for the same actor in the same frame returns the stored aim without
                // solving again.
                if (_frameCache[idx] == Time.frameCount) { result = _dirCache[idx]; return; }
            }

            var aim = result;
            var target = c.GetTarget();
            var weapon = actor.activeWeapon;
            if (target != null && !target.dead && weapon != null && !actor.IsSeated())
            {
                var proj = ProjectileOf(weapon);
                var cfg = proj != null ? proj.configuration : null;
                if (cfg != null && cfg.gravityMultiplier > 0.001f && cfg.speed > 1f)
                {
                    var muzzle = actor.WeaponMuzzlePosition();
                    var tp = target.CenterPosition();
                    float dist = Vector3.Distance(muzzle, tp);
                    if (dist > 25f)
                    {
                        float v = cfg.speed;
                        // Leads the target by its velocity times the flight time dist / v; for
                        // example 100 m at speed 200 leads by 0.5 s of movement.
                        if (r.BotLeading) tp += target.Velocity() * (dist / v);
                        // The launch angle depends only on v²/g, so scaling gravity by k gives the
                        // same angle as dividing the speed by √k. For example, speed 100 with
                        // multiplier 4 is solved as speed 50 under normal gravity.
                        float vs = v / Mathf.Sqrt(cfg.gravityMultiplier);
                        var solved = ProjectileUtilities.DirectionRequiredToHitTarget(muzzle, tp, vs);
                        // A solution of length 0.5 or less, or one with a NaN component, is
                        // ignored and the original aim is kept.
                        if (solved.sqrMagnitude > 0.25f && !float.IsNaN(solved.x) && !float.IsNaN(solved.y) && !float.IsNaN(solved.z))
                            aim = Vector3.Slerp(result.normalized, solved.normalized, Mathf.Clamp01(r.BotSkill)) *
                                  Mathf.Max(result.magnitude, 0.001f);
                    }
                }
            }
            // The aim is stored even when it was not changed, so every call in this frame gets the
            // same answer. Negative indices are never cached.
            if (idx >= 0) { _frameCache[idx] = Time.frameCount; _dirCache[idx] = aim; }
            result = aim;
        }
    }

    /// <summary>
    /// Attacker and Target are network ids. Target is an actor id in actor-damage packets and a
    /// vehicle id in vehicle-damage packets.
    /// </summary>
    public struct DamageReq
    {
        public ushort Attacker;
        public ushort Target;
        public byte Type;
        public float Health;
        public float Balance;
        /// <summary>
        /// Bit 1 marks splash, 2 piercing, 4 critical and 8 kick, matching From and ToInfo.
        /// </summary>
        public byte Flags;
        public Vector3 Point;
        public Vector3 Dir;
        public Vector3 Force;
        /// <summary>
        /// Set to the attacker's centre when the packet is built, or to the hit point when the
        /// attacker has no actor; the host checks it against where it saw the attacker.
        /// </summary>
        public Vector3 Origin;

        public bool Splash => (Flags & 1) != 0;

        /// <summary>
        /// The field order here must match Read exactly. Dir and Force use their own encodings,
        /// unlike the plain V3 used for Point and Origin.
        /// </summary>
        public void Write(PWriter w)
        {
            w.U16(Attacker); w.U16(Target); w.U8(Type);
            w.F32(Health); w.F32(Balance); w.U8(Flags);
            w.V3(Point); w.Dir(Dir); w.V3H(Force); w.V3(Origin);
        }

        public static DamageReq Read(ref PReader r)
        {
            return new DamageReq
            {
                Attacker = r.U16(), Target = r.U16(), Type = r.U8(),
                Health = r.F32(), Balance = r.F32(), Flags = r.U8(),
                Point = r.V3(), Dir = r.Dir(), Force = r.V3H(), Origin = r.V3()
            };
        }

        public static DamageReq From(NetActor att, ushort target, DamageInfo info)
        {
            byte f = 0;
            if (info.isSplashDamage) f |= 1;
            if (info.isPiercing) f |= 2;
            if (info.isCriticalHit) f |= 4;
            if (info.isKick) f |= 8;
            return new DamageReq
            {
                Attacker = att.Id, Target = target, Type = (byte)info.type,
                Health = info.healthDamage, Balance = info.balanceDamage, Flags = f,
                Point = info.point, Dir = info.direction, Force = info.impactForce,
                Origin = att.Actor != null ? att.Actor.CenterPosition() : info.point
            };
        }

        /// <summary>
        /// The weapon is taken from the attacker's current active weapon, not from the packet.
        /// Origin is not copied into the DamageInfo.
        /// </summary>
        public DamageInfo ToInfo(Actor attacker) => new DamageInfo((DamageInfo.DamageSourceType)Type, attacker,
            attacker != null ? attacker.activeWeapon : null)
        {
            healthDamage = Health, balanceDamage = Balance,
            isSplashDamage = (Flags & 1) != 0, isPiercing = (Flags & 2) != 0,
            isCriticalHit = (Flags & 4) != 0, isKick = (Flags & 8) != 0,
            point = Point, direction = Dir, impactForce = Force
        };
    }

    public static class HitValidation
    {
        /// <summary>
        /// A single writer is reset and reused for every outgoing damage packet.
        /// </summary>
        private static readonly PWriter _w = new PWriter();

        private static GameObject _go;
        /// <summary>
        /// One ray sensor on a persistent object. LineClear moves and rotates it for each query.
        /// </summary>
        private static RaySensor _ray;

        public static int Accepted, Rejected;
        public static string LastReject = string.Empty;

        /// <summary>
        /// The counters are reset on every call, but the sensor is built only once. DetectsOnLayers
        /// is 0, so the sensor only reports obstruction. Manual pulse mode means it casts only when
        /// LineClear pulses it. A local forward direction means the cast follows the object's
        /// rotation.
        /// </summary>
        public static void Init()
        {
            Accepted = Rejected = 0;
            if (_ray != null) return;
            _go = new GameObject("ValsaVan SensorToolkit Hit Validator");
            UnityEngine.Object.DontDestroyOnLoad(_go);
            _go.SetActive(false);
            _ray = _go.AddComponent<RaySensor>();
            _ray.Shape = RaySensor.CastShapeType.Ray;
            _ray.WorldSpace = false;
            _ray.Direction = Vector3.forward;
            _ray.IgnoreTriggerColliders = true;
            _ray.DetectsOnLayers = 0;
            _ray.ObstructedByLayers = Cfg.LineOfSightMask.Value;
            _ray.PulseMode = Micosmo.SensorToolkit.PulseRoutine.Modes.Manual;
            _go.SetActive(true);
        }

        /// <summary>
        /// A segment shorter than 0.05 counts as clear. The layer mask is read again on each call,
        /// so config changes take effect. blockPoint stays equal to 'to' unless the line is
        /// blocked.
        /// </summary>
        public static bool LineClear(Vector3 from, Vector3 to, out Vector3 blockPoint)
        {
            blockPoint = to;
            if (_ray == null) Init();
            var d = to - from;
            float len = d.magnitude;
            if (len < 0.05f) return true;
            _ray.ObstructedByLayers = Cfg.LineOfSightMask.Value;
            _go.transform.SetPositionAndRotation(from, Quaternion.LookRotation(d / len));
            _ray.Length = len;
            _ray.PulseAll();
            if (_ray.IsObstructed)
            {
                blockPoint = _ray.GetObstructionRayHit().Point;
                return false;
            }
            return true;
        }

        private static readonly Dictionary<GameObject, float> _damageCache = new Dictionary<GameObject, float>();

        /// <summary>
        /// The base damage of the attacker's weapon projectile, at least 1. It falls back to 100
        /// when there is no actor, weapon, prefab or projectile config, and the result is cached
        /// per prefab.
        /// </summary>
        private static float WeaponDamage(Actor a)
        {
            var w = a != null ? a.activeWeapon : null;
            var prefab = w != null && w.configuration != null ? w.configuration.projectilePrefab : null;
            if (prefab == null) return 100f;
            if (!_damageCache.TryGetValue(prefab, out float d))
            {
                var p = prefab.GetComponent<Projectile>();
                d = p != null && p.configuration != null ? Mathf.Max(1f, p.configuration.damage) : 100f;
                _damageCache[prefab] = d;
            }
            return d;
        }

        /// <summary>
        /// Treats the body as a vertical segment from the root up 1.9 m. For example, a point 3 m
        /// above the root is measured to the top of the segment, and a point 1 m up and 0.5 m to
        /// the side is 0.5 m away.
        /// </summary>
        private static float DistToBody(Vector3 p, Vector3 root)
        {
            float cy = Mathf.Clamp(p.y, root.y, root.y + 1.9f);
            return Vector3.Distance(p, new Vector3(root.x, cy, root.z));
        }

        /// <summary>
        /// Half the ping (ping capped at 1 s) plus the interpolation delay, capped at the lag
        /// compensation window. For example, 120 ms ping, 100 ms delay and a 500 ms window give
        /// 0.06 + 0.1 = 0.16 s.
        /// </summary>
        private static float Rewind(RvPlayer pl) =>
            Mathf.Min(Mathf.Clamp(pl.Ping / 1000f, 0f, 1f) * 0.5f + Cfg.InterpolationDelayMs.Value / 1000f,
                Cfg.LagCompensationWindowMs.Value / 1000f);

        /// <summary>
        /// True when a reported shot origin lies off the attacker's soldier as this host saw it,
        /// one rewind ago or now, so range and line of sight are never measured from elsewhere.
        /// Movement during the rewind widens the tolerance, as for the target.
        /// </summary>
        private static bool OriginOff(RvPlayer pl, NetActor att, Vector3 origin)
        {
            if (att.Actor == null) return false;
            var past = att.PositionAt(UnityEngine.Time.time - Rewind(pl));
            var cur = att.Actor.Position();
            // Example: with tolerance 2 and 3 m of movement, the origin must be more than 6 m from
            // both positions to count as off. An attacker with no actor is never off.
            return Mathf.Min(DistToBody(origin, past), DistToBody(origin, cur)) > Cfg.HitTolerance.Value + (cur - past).magnitude + 1f;
        }

        /// <summary>
        /// Counts and logs the rejection and keeps its reason, then returns false so callers can
        /// return its result directly.
        /// </summary>
        private static bool Reject(string why)
        {
            Rejected++;
            LastReject = why;
            ValsaVanPlugin.V("[ValsaVan] hit rejected: " + why);
            return false;
        }

        /// <summary>
        /// Checks run in order: hit rate, damage values, origin, range, target position, then line
        /// of sight. The rate window restarts once more than 1 s has passed since it began. The
        /// counter goes up before the comparison, so with a limit of 20 the 21st hit in a window is
        /// rejected. Hits that later fail other checks still count toward the rate.
        /// </summary>
        private static bool Validate(RvPlayer pl, NetActor att, NetActor tgt, DamageReq q)
        {
            if (!Cfg.EnableHitValidation.Value) return true;
            float now = UnityEngine.Time.time;
            if (now - pl.LastHitWindow > 1f) { pl.LastHitWindow = now; pl.HitsInWindow = 0; }
            if (++pl.HitsInWindow > Cfg.MaxHitsPerSecond.Value) return Reject("hit rate");

            if (q.Health < 0f || float.IsNaN(q.Health) || float.IsInfinity(q.Health) ||
                q.Balance < 0f || float.IsNaN(q.Balance) || float.IsInfinity(q.Balance)) return Reject("invalid damage");
            // Example: 50 base damage with multiplier 2 gives a cap of 101; splash raises it to at
            // least 400 times the multiplier. Balance damage is held to the same cap.
            float cap = WeaponDamage(att.Actor) * Cfg.MaxDamagePerHitMultiplier.Value + 1f;
            if (q.Splash) cap = Mathf.Max(cap, 400f * Cfg.MaxDamagePerHitMultiplier.Value);
            if (q.Health > cap) return Reject("damage " + q.Health.ToString("0") + " > " + cap.ToString("0"));
            if (q.Balance > cap) return Reject("balance damage " + q.Balance.ToString("0") + " > " + cap.ToString("0"));

            // The origin is checked before range, so range is measured from an origin that has
            // already been verified.
            if (OriginOff(pl, att, q.Origin)) return Reject("origin");
            if (Vector3.Distance(q.Origin, q.Point) > Cfg.MaxWeaponRange.Value) return Reject("range");

            // The hit point is compared with both the rewound and the current body of the target.
            // For example, tolerance 1.5 with 2 m of movement allows a direct hit up to 4.5 m off
            // and splash up to 15.5 m.
            if (tgt != null && tgt.Actor != null)
            {
                float rewind = Rewind(pl);
                var past = tgt.PositionAt(now - rewind);
                var cur = tgt.Actor.Position();
                float slack = (cur - past).magnitude;
                float d = Mathf.Min(DistToBody(q.Point, past), DistToBody(q.Point, cur));
                float tol = Cfg.HitTolerance.Value + slack;
                if (!q.Splash && d > tol + 1f) return Reject("hit position " + d.ToString("0.0") + "m off");
                if (q.Splash && d > tol + 12f) return Reject("splash position");
            }

            // Only direct hits from a living attacker are checked. A blocked line still passes
            // when the obstruction is within 2 m of the reported point.
            if (!q.Splash && att.Actor != null && !att.Actor.dead &&
                !LineClear(q.Origin, q.Point, out var block))
            {
                if (Vector3.Distance(block, q.Point) > 2f) return Reject("line of sight");
            }

            Accepted++;
            return true;
        }

        /// <summary>
        /// Returning true lets the game's own damage run. Returning false with result set to false
        /// cancels it. Damage passes through while NetGuard is active, outside a game, or for
        /// unknown or locally owned targets. Damage from a puppet attacker is cancelled. Damage to
        /// a puppet target is sent on as a packet and then cancelled here.
        /// </summary>
        public static bool OnActorDamage(Actor target, ref DamageInfo info, ref bool result)
        {
            var s = NetSession.I;
            if (NetGuard.Active || s == null || !s.InGame || !NetActors.Ready) return true;
            var tgt = NetActors.Get(target);
            if (tgt == null) return true;
            var att = info.sourceActor != null ? NetActors.Get(info.sourceActor) : null;

            if (att != null && att.Puppet) { result = false; return false; }

            if (!tgt.Puppet) return true;

            if (att != null && !tgt.Retired && target != null && !target.dead)
            {
                var q = DamageReq.From(att, tgt.Id, info);
                var w = _w.Reset(); q.Write(w);
                // The host has no one else to validate its hits, so it sends the damage straight
                // to the target's owner.
                if (s.IsHost) s.SendTo(tgt.OwnerConn, Pk.DamageApply, w, true);
                else s.SendToServer(Pk.DamageReq, w, true);
            }
            result = false;
            return false;
        }

        /// <summary>
        /// The sender must own the attacker; otherwise the request is logged as a violation. A
        /// missing or retired target is dropped without a violation. A target with owner connection
        /// -1 has its damage applied here. Otherwise the request goes to the owner, unless the
        /// owner is the sender, whose own soldier already took the damage locally.
        /// </summary>
        public static void ServerReceiveDamageRequest(RvPlayer from, ref PReader r)
        {
            var q = DamageReq.Read(ref r);
            var att = NetActors.Get(q.Attacker);
            var tgt = NetActors.Get(q.Target);
            if (att == null || att.OwnerConn != from.Conn)
            {
                Security.AntiCheat.AddViolation(from, 1, "damage from a soldier it does not own");
                return;
            }
            if (tgt == null || tgt.Retired) return;

            if (!Validate(from, att, tgt, q))
            {
                Security.AntiCheat.AddViolation(from, 1, "rejected hit (" + LastReject + ")");
                return;
            }

            if (tgt.OwnerConn == -1) { Apply(tgt, att, q); return; }

            if (tgt.OwnerConn != from.Conn)
            {
                var w = _w.Reset(); q.Write(w);
                NetSession.I.SendTo(tgt.OwnerConn, Pk.DamageApply, w, true);
            }
        }

        /// <summary>
        /// Only an actor owned on this peer (not a puppet) takes the damage.
        /// </summary>
        public static void ClientReceiveDamageApply(ref PReader r)
        {
            var q = DamageReq.Read(ref r);
            var tgt = NetActors.Get(q.Target);
            if (tgt == null || tgt.Puppet) return;
            Apply(tgt, NetActors.Get(q.Attacker), q);
        }

        /// <summary>
        /// The damage call runs inside NetGuard, so OnActorDamage lets it through instead of
        /// sending it again.
        /// </summary>
        private static void Apply(NetActor tgt, NetActor att, DamageReq q)
        {
            var a = tgt.Actor;
            if (a == null || a.dead) return;
            var info = q.ToInfo(att != null ? att.Actor : null);
            using (NetGuard.Enter()) a.Damage(info);
        }

        /// <summary>
        /// The host applies vehicle damage directly. A client turns damage from a known attacker
        /// into a request and cancels the local damage. Damage from a puppet attacker is always
        /// cancelled, and unknown vehicles pass through.
        /// </summary>
        public static bool OnVehicleDamage(Vehicle v, ref DamageInfo info)
        {
            var s = NetSession.I;
            if (NetGuard.Active || s == null || !s.InGame) return true;
            var nv = NetVehicles.Get(v);
            if (nv == null) return true;

            var att = info.sourceActor != null ? NetActors.Get(info.sourceActor) : null;
            if (att != null && att.Puppet) return false;
            if (s.IsHost) return true;

            if (att != null && !v.dead)
            {
                var q = DamageReq.From(att, nv.Id, info);
                var w = _w.Reset(); q.Write(w);
                s.SendToServer(Pk.VehicleDamageReq, w, true);
            }
            return false;
        }

        /// <summary>
        /// This check is lighter than Validate: a damage cap of at least 3000, origin and range
        /// only. For example, 50 base damage with multiplier 2 gives 100, so the cap stays at 3000.
        /// </summary>
        public static void ServerReceiveVehicleDamageRequest(RvPlayer from, ref PReader r)
        {
            var q = DamageReq.Read(ref r);
            var att = NetActors.Get(q.Attacker);
            var nv = NetVehicles.Get(q.Target);
            if (att == null || att.OwnerConn != from.Conn)
            {
                Security.AntiCheat.AddViolation(from, 1, "vehicle damage from a soldier it does not own");
                return;
            }
            if (nv == null || nv.V == null || nv.V.dead) return;

            if (Cfg.EnableHitValidation.Value)
            {
                float cap = Mathf.Max(WeaponDamage(att.Actor) * Cfg.MaxDamagePerHitMultiplier.Value, 3000f);
                if (q.Health > cap || q.Health < 0f || float.IsNaN(q.Health))
                {
                    Security.AntiCheat.AddViolation(from, 1, "vehicle damage cap");
                    return;
                }
                if (OriginOff(from, att, q.Origin) || Vector3.Distance(q.Origin, q.Point) > Cfg.MaxWeaponRange.Value)
                {
                    Security.AntiCheat.AddViolation(from, 1, "vehicle damage range");
                    return;
                }
            }

            var info = q.ToInfo(att.Actor);
            using (NetGuard.Enter()) nv.V.Damage(info);
        }
    }
}
