using System;
using System.Globalization;
using ValsaVan.Net;

namespace ValsaVan
{
    /// <summary>One option the host tunes on the mode screen, with its bounds and display hints.</summary>
    public sealed class RmOpt
    {
        public string Id;
        public string Group;
        /// <summary>Row kind: 1 int, 2 float, 5 bool, 6 choice.</summary>
        public byte Type;
        /// <summary>Header text of the row.</summary>
        public string Label;
        /// <summary>Free-text tail for slider rows: " s", " %", "x".</summary>
        public string Unit = "";
        /// <summary>Text shown instead of a zero value, when set.</summary>
        public string OffText;
        /// <summary>
        /// All four are in the row's own units. Bools use 0/1, and choices use indices
        /// 0..Choices.Length-1.
        /// </summary>
        public float Def, Min, Max, Step;
        /// <summary>Choice names in value order: Choices[value].</summary>
        public string[] Choices;

        public RmOpt() { }
    }

    /// <summary>Typed values of the KILLCAM group for the host side.</summary>
    public sealed class KillcamRules
    {
        public bool On = true, Bots = true, Vehicles = true, Skip = true, Final = true,
                    Health = true, Tracers = true;
        public int Length = 6, SlowPercent = 35;
        public float Delay = 1.5f, Slowmo = 1f;
        public KillcamView View = KillcamView.PlayersChoice;
    }

    /// <summary>Typed values of the SPAWNING group for the host side.</summary>
    public sealed class SpawnRules
    {
        public bool Auto, AfterKillcam = true;
        public float Delay = 3f;
    }

    /// <summary>Typed values of the BALLISTICS group for the host side.</summary>
    public sealed class BallisticsRules
    {
        public bool On = true, BotAim = true, BotLeading = true;
        public float Drag = BallisticsCore.BaseDrag, DragMinSpeed = 120f;
        public float WindStrength = 0.8f, WindDirection = 45f, Gustiness = 0.35f;
        public float BotSkill = 0.85f;                   // fraction of perfect aim
    }

    /// <summary>Pure drag / wind model: closed form v·(1 − k·v·dt), clamped so a round is never
    /// slowed below a fifth of its speed in one step.</summary>
    public static class BallisticsCore
    {
        public const float BaseDrag = 0.00012f;

        public static float DragFactor(float k, float speed, float dt)
        {
            // A zero or negative drag constant or time step leaves the speed unchanged. Example:
            // k=0.00012, v=800, dt=0.02 gives f = 1 - 0.00192 = 0.99808.
            if (k <= 0f || dt <= 0f) return 1f;
            float f = 1f - k * speed * dt;
            return f < 0.2f ? 0.2f : f;                  // the clamp keeps a long frame from zeroing a round
        }

        // Wind blows TOWARD the direction given, on the ground plane; gust noise is in [0,1).
        public static UnityEngine.Vector3 Wind(float directionDeg, float strength, float gustiness, float noise01)
        {
            // Degrees to radians.
            float rad = directionDeg * 0.017453292f;
            // The multiplier lies in [1-g, 1+g). With gustiness 0.35, noise 0 gives 0.65 and noise
            // near 1 gives about 1.35.
            float gust = 1f + gustiness * (noise01 * 2f - 1f);
            // 0° blows toward +z and 90° toward +x. Strength scales the unit vector.
            return new UnityEngine.Vector3(UnityEngine.Mathf.Sin(rad), 0f, UnityEngine.Mathf.Cos(rad)) * (strength * gust);
        }
    }

    /// <summary>The registry of the options this family adds, the typed reads of their values,
    /// and the bounds guard for answers from the wire.</summary>
    public static class ModeOptionsCore
    {
        /// <summary>Every option id this family adds carries this prefix.</summary>
        public const string Prefix = "valsavan.";

        /// <summary>
        /// These factories fix the type code per kind. Bools are bounded to 0..1, and a choice's
        /// Max is its last index.
        /// </summary>
        private static RmOpt B(string id, string g, string label, bool def) => new RmOpt
        { Id = id, Group = g, Label = label, Type = 5, Def = def ? 1 : 0, Min = 0, Max = 1, Step = 1 };
        private static RmOpt I(string id, string g, string label, int def, int min, int max, int step, string unit, string off = null) => new RmOpt
        { Id = id, Group = g, Label = label, Type = 1, Def = def, Min = min, Max = max, Step = step, Unit = unit, OffText = off };
        private static RmOpt F(string id, string g, string label, float def, float min, float max, float step, string unit, string off = null) => new RmOpt
        { Id = id, Group = g, Label = label, Type = 2, Def = def, Min = min, Max = max, Step = step, Unit = unit, OffText = off };
        private static RmOpt C(string id, string g, string label, int def, string[] choices) => new RmOpt
        { Id = id, Group = g, Label = label, Type = 6, Def = def, Min = 0, Max = choices.Length - 1, Step = 1, Choices = choices };

        /// <summary>
        /// An ordinal comparison, so the current culture cannot change the match.
        /// </summary>
        public static bool IsValsaVan(string id) => id != null && id.StartsWith(Prefix, StringComparison.Ordinal);

        // KILLCAM
        /// <summary>The killcam view names in enum order.</summary>
        public static readonly string[] ViewNames = { "KILLER'S EYES", "OVER THE SHOULDER", "CINEMATIC", "PLAYER'S CHOICE" };
        public static readonly RmOpt KcOn = B("valsavan.killcam.on", "KILLCAM", "KILLCAM", true);
        public static readonly RmOpt KcLength = I("valsavan.killcam.length", "KILLCAM", "KILLCAM LENGTH", 6, 3, 12, 1, " s");
        public static readonly RmOpt KcDelay = F("valsavan.killcam.delay", "KILLCAM", "STARTS AFTER YOUR DEATH", 1.5f, 0f, 3f, 0.5f, " s");
        public static readonly RmOpt KcSlowmo = F("valsavan.killcam.slowmo", "KILLCAM", "SLOW-MO FINALE", 1f, 0f, 3f, 0.5f, " s", "OFF");
        public static readonly RmOpt KcSlowSpeed = I("valsavan.killcam.slowspeed", "KILLCAM", "SLOW-MO SPEED", 35, 10, 90, 5, " %");
        public static readonly RmOpt KcView = C("valsavan.killcam.view", "KILLCAM", "KILLCAM CAMERA", (int)KillcamView.PlayersChoice, ViewNames);
        public static readonly RmOpt KcBots = B("valsavan.killcam.bots", "KILLCAM", "KILLCAMS FOR BOT KILLS", true);
        public static readonly RmOpt KcVehicles = B("valsavan.killcam.vehicles", "KILLCAM", "KILLCAMS FOR VEHICLE KILLS", true);
        public static readonly RmOpt KcSkip = B("valsavan.killcam.skip", "KILLCAM", "KILLCAMS CAN BE SKIPPED", true);
        public static readonly RmOpt KcFinal = B("valsavan.killcam.final", "KILLCAM", "FINAL KILLCAM AT MATCH END", true);
        public static readonly RmOpt KcHealth = B("valsavan.killcam.health", "KILLCAM", "SHOW THE KILLER'S HEALTH", true);
        public static readonly RmOpt KcTracers = B("valsavan.killcam.tracers", "KILLCAM", "BULLET TRACERS", true);

        // SPAWNING
        public static readonly RmOpt SpAuto = B("valsavan.spawn.auto", "SPAWNING", "AUTO SPAWN", false);
        public static readonly RmOpt SpDelay = F("valsavan.spawn.delay", "SPAWNING", "AUTO SPAWN AFTER", 3f, 1f, 30f, 1f, " s");
        public static readonly RmOpt SpAfterKillcam = B("valsavan.spawn.afterkillcam", "SPAWNING", "WAIT FOR THE KILLCAM", true);

        // MATCH
        public static readonly RmOpt MHalloween = B("valsavan.match.halloween", "MATCH", "HALLOWEEN MODE", false);

        // BALLISTICS
        public static readonly RmOpt BOn = B("valsavan.ballistics.on", "BALLISTICS", "BALLISTICS", true);
        /// <summary>
        /// This value multiplies BaseDrag. 0 turns drag off and shows OffText.
        /// </summary>
        public static readonly RmOpt BDrag = F("valsavan.ballistics.drag", "BALLISTICS", "AIR DRAG", 1f, 0f, 5f, .5f, "x", "OFF");
        public static readonly RmOpt BDragSpeed = I("valsavan.ballistics.dragspeed", "BALLISTICS", "DRAG ON PROJECTILES FASTER THAN", 120, 0, 2000, 10, " m/s");
        public static readonly RmOpt BWind = F("valsavan.ballistics.wind", "BALLISTICS", "WIND", 0.8f, 0f, 10f, .2f, " m/s", "OFF");
        /// <summary>
        /// The top is 345 rather than 360, so 360 never appears as a second name for 0.
        /// </summary>
        public static readonly RmOpt BWindDir = I("valsavan.ballistics.winddir", "BALLISTICS", "WIND BLOWS TOWARD", 45, 0, 345, 15, " deg");
        public static readonly RmOpt BGusts = I("valsavan.ballistics.gusts", "BALLISTICS", "WIND GUSTS", 35, 0, 100, 5, " %");
        public static readonly RmOpt BBotAim = B("valsavan.ballistics.botaim", "BALLISTICS", "BOT BALLISTIC AIM", true);
        public static readonly RmOpt BBotSkill = I("valsavan.ballistics.botskill", "BALLISTICS", "BOT AIM SKILL", 85, 0, 100, 5, " %");
        public static readonly RmOpt BBotLead = B("valsavan.ballistics.botlead", "BALLISTICS", "BOTS LEAD MOVING TARGETS", true);

        /// <summary>Every option this family adds, in worksheet order.</summary>
        public static readonly RmOpt[] All =
        {
            KcOn, KcLength, KcDelay, KcSlowmo, KcSlowSpeed, KcView, KcBots, KcVehicles, KcSkip, KcFinal, KcHealth, KcTracers,
            SpAuto, SpDelay, SpAfterKillcam,
            MHalloween,
            BOn, BDrag, BDragSpeed, BWind, BWindDir, BGusts, BBotAim, BBotSkill, BBotLead,
        };

        /// <summary>Clamp into an option's declared bounds; NaN/Infinity take the default.
        /// Every row kind but float is rounded to a whole value.</summary>
        public static float Clamp(RmOpt o, float v)
        {
            // Non-finite input returns Def without clamping, so Def is assumed to lie inside the
            // bounds.
            if (float.IsNaN(v) || float.IsInfinity(v)) return o.Def;
            v = Math.Max(o.Min, Math.Min(o.Max, v));
            // Math.Round rounds halves to even: 2.5 becomes 2 and 3.5 becomes 4.
            return o.Type == 2 ? v : (float)Math.Round(v);
        }

        /// <summary>Worksheet value of an option in an answer, defaulted when absent.</summary>
        public static float Get(System.Collections.Generic.IList<ModeOpt> opts, RmOpt o)
        {
            if (opts != null)
                foreach (ModeOpt m in opts)
                    if (m != null && m.Id == o.Id)
                        return Clamp(o, o.Type == 5 ? (m.B ? 1f : 0f) : (o.Type == 2 || o.Type == 3 ? m.F : m.I));
            return o.Def;
        }

        /// <summary>Next value of an option — one step up (+1) or down (-1); bools toggle and
        /// choices cycle.</summary>
        public static float Step(RmOpt o, float cur, int dir)
        {
            cur = Clamp(o, cur);
            if (dir == 0) return cur;
            // A bool toggles whichever way dir points.
            if (o.Type == 5) return cur >= 0.5f ? 0f : 1f;
            if (o.Type == 6)
            {
                int n = o.Choices.Length;
                // For choices only the sign of dir counts, and the value wraps. With n=4, stepping
                // down from 0 gives -1 % 4 = -1, then 3.
                int v = ((int)cur + Math.Sign(dir)) % n;
                return v < 0 ? v + n : v;
            }
            // Numeric rows do not wrap. Wind direction stepping up from 345 stays at 345.
            return Clamp(o, cur + dir * o.Step);
        }

        /// <summary>Display text: a bool shows ON/OFF, a choice its name, a float one decimal and
        /// an int a whole number, each with its unit; a zero shows OffText when set.</summary>
        public static string Show(RmOpt o, float v)
        {
            v = Clamp(o, v);
            switch (o.Type)
            {
                case 5: return v >= 0.5f ? "ON" : "OFF";
                case 6: return o.Choices[(int)v];
                // The invariant culture keeps '.' as the decimal mark. The check runs on the
                // clamped value, so drag 0 shows "OFF" rather than "0.0x".
                case 2: return v <= 0f && o.OffText != null ? o.OffText : v.ToString("0.0", CultureInfo.InvariantCulture) + o.Unit;
                default: return v <= 0f && o.OffText != null ? o.OffText : ((int)v).ToString(CultureInfo.InvariantCulture) + o.Unit;
            }
        }

        public static void Put(ModeOpt m, RmOpt o, float v)
        {
            // Stores the clamped value and stamps the row type, so readers pick the right field.
            v = Clamp(o, v); m.Type = o.Type;
            if (o.Type == 5) m.B = v >= 0.5f;
            else if (o.Type == 2) m.F = v;
            else m.I = (int)v;
        }

        /// <summary>The typed values of the KILLCAM group, read back from an answer (host side).</summary>
        public static KillcamRules Killcam(System.Collections.Generic.IList<ModeOpt> opts)
        {
            return new KillcamRules
            {
                On = Get(opts, KcOn) >= .5f,
                Bots = Get(opts, KcBots) >= .5f,
                Vehicles = Get(opts, KcVehicles) >= .5f,
                Skip = Get(opts, KcSkip) >= .5f,
                Final = Get(opts, KcFinal) >= .5f,
                Health = Get(opts, KcHealth) >= .5f,
                Tracers = Get(opts, KcTracers) >= .5f,
                Length = (int)Get(opts, KcLength), Delay = Get(opts, KcDelay), Slowmo = Get(opts, KcSlowmo),
                SlowPercent = (int)Get(opts, KcSlowSpeed), View = (KillcamView)(int)Get(opts, KcView),
            };
        }

        public static SpawnRules Spawn(System.Collections.Generic.IList<ModeOpt> opts)
        {
            return new SpawnRules { Auto = Get(opts, SpAuto) >= .5f, Delay = Get(opts, SpDelay), AfterKillcam = Get(opts, SpAfterKillcam) >= .5f };
        }

        public static bool Halloween(System.Collections.Generic.IList<ModeOpt> opts) => Get(opts, MHalloween) >= .5f;

        public static BallisticsRules Ballistics(System.Collections.Generic.IList<ModeOpt> opts)
        {
            return new BallisticsRules
            {
                On = Get(opts, BOn) >= .5f,
                Drag = BallisticsCore.BaseDrag * Get(opts, BDrag),
                DragMinSpeed = Get(opts, BDragSpeed),
                WindStrength = Get(opts, BWind), WindDirection = Get(opts, BWindDir),
                Gustiness = Get(opts, BGusts) / 100f,
                BotAim = Get(opts, BBotAim) >= .5f,
                BotSkill = Get(opts, BBotSkill) / 100f,
                BotLeading = Get(opts, BBotLead) >= .5f,
            };
        }
    }
}
