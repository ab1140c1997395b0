/*
 * Holds every user setting as a public static BepInEx ConfigEntry and creates all of them in one
 * pass. Bind must run once with a ConfigFile before any field is read: until then every field is
 * null, and reading .Value throws a NullReferenceException. Each Bind call gives an entry a
 * section, a key, a typed default and a user-facing description. Many calls also attach an
 * AcceptableValueRange or AcceptableValueList that BepInEx uses to constrain the stored value. The
 * fields are public and static, so any code can read or assign a setting, and each such change
 * goes through the same shared entry.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValsaVan
{
    /// <summary>
    /// BepInEx ConfigFile wrapper.
    /// Every entry explains itself for non-technical GAMER users.
    /// </summary>
    public static class Cfg
    {
        // --- 1. General ---
        public static ConfigEntry<bool> EnableValsaVan;
        /// <summary>
        /// The string entries in this group are of two kinds. PlayerNameOverride takes free text,
        /// while PreferredTeam is limited by a word list in Bind. Code reading PreferredTeam
        /// therefore compares text against the exact listed spellings instead of switching on an
        /// enum.
        /// </summary>
        public static ConfigEntry<string> PlayerNameOverride;
        public static ConfigEntry<string> PreferredTeam;
        public static ConfigEntry<bool> VerboseLogging;

        // --- 2. Network ---
        public static ConfigEntry<int> TickRate;
        /// <summary>
        /// The network group uses int for per-second counts and millisecond spans, and float for
        /// metres, gains, megabits and fractional rates. Code must read each one through its
        /// declared ConfigEntry type, because Bind infers that type from the default literal.
        /// </summary>
        public static ConfigEntry<int> ClientSendRate;
        public static ConfigEntry<int> HostSnapshotRate;
        public static ConfigEntry<int> InterpolationDelayMs;
        public static ConfigEntry<int> ExtrapolationLimitMs;
        public static ConfigEntry<float> SnapDistance;
        public static ConfigEntry<float> PositionCorrectionGain;
        public static ConfigEntry<float> NearDistance;
        public static ConfigEntry<float> MidDistance;
        public static ConfigEntry<int> FarSnapshotDivisor;
        public static ConfigEntry<float> HostUploadMbps;
        public static ConfigEntry<int> PlayerSnapshotKBps;
        public static ConfigEntry<int> VehicleSendRate;
        public static ConfigEntry<float> GameStateRate;
        public static ConfigEntry<int> LoadTimeoutSeconds;

        // --- 3. Lobby ---
        public static ConfigEntry<string> DefaultLobbyName;
        /// <summary>
        /// Entries named Default... here seed the host's starting choices, as their descriptions
        /// say. LastMapCycle at the end of the group is the one meant to be written back by code as
        /// well as read.
        /// </summary>
        public static ConfigEntry<int> DefaultMaxPlayers;
        public static ConfigEntry<int> DefaultBotsPerTeam;
        public static ConfigEntry<int> DefaultRespawnTime;
        public static ConfigEntry<int> BrowserAutoRefreshSeconds;
        public static ConfigEntry<int> MaxBrowserResults;
        public static ConfigEntry<bool> RequireAllReady;
        public static ConfigEntry<bool> DefaultAutoStartWhenReady;
        public static ConfigEntry<bool> AutoBalanceTeams;
        public static ConfigEntry<bool> AllowTeamSwitchInLobby;
        public static ConfigEntry<bool> AllowJoinInProgress;
        public static ConfigEntry<string> DefaultBotSkill;
        public static ConfigEntry<bool> DefaultAllWeapons;
        public static ConfigEntry<int> DefaultMaxPing;
        public static ConfigEntry<bool> DefaultVoiceChat;
        public static ConfigEntry<int> DefaultVoiceRange;
        public static ConfigEntry<bool> DefaultTeamRadio;
        public static ConfigEntry<string> DefaultDeadPlayers;
        public static ConfigEntry<bool> DefaultEnemiesHearVoice;
        public static ConfigEntry<bool> DefaultLobbyVoice;
        public static ConfigEntry<bool> DefaultUseMapCycle;
        public static ConfigEntry<int> DefaultAutoNextMapSeconds;
        public static ConfigEntry<string> LastMapCycle;

        // --- 4. Hitscan ---
        public static ConfigEntry<bool> EnableHitValidation;
        /// <summary>
        /// The hit-checking limits mix milliseconds (int), metres (float), a layer bitmask (int), a
        /// per-second count (int) and a damage multiplier (float).
        /// </summary>
        public static ConfigEntry<int> LagCompensationWindowMs;
        public static ConfigEntry<float> HitTolerance;
        public static ConfigEntry<int> LineOfSightMask;
        public static ConfigEntry<int> MaxHitsPerSecond;
        public static ConfigEntry<float> MaxDamagePerHitMultiplier;
        public static ConfigEntry<float> MaxWeaponRange;

        // --- 5. Ballistics ---
        public static ConfigEntry<bool> EnableBallistics;
        /// <summary>
        /// Every ballistics entry after EnableBallistics describes itself as an offline setting.
        /// Per the EnableBallistics text, online play follows the host's own option instead.
        /// </summary>
        public static ConfigEntry<bool> ApplyInSinglePlayer;
        public static ConfigEntry<float> AirDragCoefficient;
        public static ConfigEntry<float> DragMinSpeed;
        public static ConfigEntry<float> WindStrength;
        public static ConfigEntry<float> WindDirectionDegrees;
        public static ConfigEntry<float> WindGustiness;
        public static ConfigEntry<bool> BotBallisticAim;
        public static ConfigEntry<float> BotBallisticSkill;
        public static ConfigEntry<bool> BotTargetLeading;

        // --- 6. AntiCheat ---
        public static ConfigEntry<bool> EnableAntiCheat;
        /// <summary>
        /// The detector settings pair on/off switches with thresholds. SpeedHackInterval is a time
        /// in seconds; the max-false-positives and violations entries are counts.
        /// </summary>
        public static ConfigEntry<bool> SpeedHackDetection;
        public static ConfigEntry<float> SpeedHackInterval;
        public static ConfigEntry<int> SpeedHackMaxFalsePositives;
        public static ConfigEntry<bool> ObscuredValueDetection;
        public static ConfigEntry<bool> HealthTamperProtection;
        public static ConfigEntry<bool> ServerMovementValidation;
        public static ConfigEntry<float> MaxOnFootSpeed;
        public static ConfigEntry<int> MaxViolationsBeforeAction;
        public static ConfigEntry<string> Action;

        // --- 7. Chat ---
        public static ConfigEntry<bool> EnableChat;
        /// <summary>
        /// The four KeyCode entries in the chat group are Unity enum values, so the config file
        /// stores them by their KeyCode names.
        /// </summary>
        public static ConfigEntry<KeyCode> ChatKey;
        public static ConfigEntry<KeyCode> TeamChatKey;
        public static ConfigEntry<KeyCode> ChatSendKey;
        public static ConfigEntry<bool> ChatEnterSends;
        public static ConfigEntry<bool> ChatShowCursor;
        public static ConfigEntry<int> ChatPositionX;
        public static ConfigEntry<int> ChatPositionY;
        public static ConfigEntry<float> ChatSize;
        public static ConfigEntry<int> ChatMessagePopupSeconds;
        public static ConfigEntry<int> MaxMessageLength;
        public static ConfigEntry<int> ChatVisibleLines;
        public static ConfigEntry<int> ChatFontSize;
        public static ConfigEntry<int> AntiSpamMessagesPer10s;

        // --- 8. Coroutines ---
        public static ConfigEntry<float> SlowUpdateHz;
        /// <summary>
        /// Both coroutine settings are frequencies in hertz. The wait between updates is 1 / value
        /// seconds, for example 1 / 5 = 0.2 s.
        /// </summary>
        public static ConfigEntry<float> UiRefreshHz;

        // --- 9. Interface ---
        public static ConfigEntry<KeyCode> NetStatsKey;
        /// <summary>
        /// Two of the interface entries are keys and the rest are switches, a scale and a distance.
        /// NameTagMaxDistance is in metres, like the network distances.
        /// </summary>
        public static ConfigEntry<KeyCode> PlayerListKey;
        public static ConfigEntry<bool> ShowNetStatsOnStart;
        public static ConfigEntry<bool> WorkshopWindow;
        public static ConfigEntry<float> OverlayScale;
        public static ConfigEntry<bool> ShowNameTags;
        public static ConfigEntry<float> NameTagMaxDistance;

        // --- 10. Voting ---
        public static ConfigEntry<string> DefaultVoteWhat;
        /// <summary>
        /// The voting host defaults mix three kinds of value: word lists (DefaultVoteWhat, Pool,
        /// Pick, TieBreak), counts and seconds (ints), and switches. DefaultVoteModes is the one
        /// free-text list.
        /// </summary>
        public static ConfigEntry<bool> DefaultVoteInLobby;
        public static ConfigEntry<bool> DefaultVoteAtMatchEnd;
        public static ConfigEntry<bool> DefaultVoteAutoStart;
        public static ConfigEntry<int> DefaultVoteSeconds;
        public static ConfigEntry<int> DefaultVoteMapChoices;
        public static ConfigEntry<int> DefaultVoteModeChoices;
        public static ConfigEntry<string> DefaultVotePool;
        public static ConfigEntry<string> DefaultVotePick;
        public static ConfigEntry<int> DefaultVoteSkipRecent;
        public static ConfigEntry<bool> DefaultVoteRandomOption;
        public static ConfigEntry<bool> DefaultVotePlayAgain;
        public static ConfigEntry<string> DefaultVoteTieBreak;
        public static ConfigEntry<bool> DefaultVoteEndEarly;
        public static ConfigEntry<bool> DefaultVoteChangeVote;
        public static ConfigEntry<bool> DefaultVoteLiveResults;
        public static ConfigEntry<int> DefaultVoteNominations;
        public static ConfigEntry<bool> DefaultVoteRtv;
        public static ConfigEntry<int> DefaultVoteRtvPercent;
        public static ConfigEntry<int> DefaultVoteRtvDelay;
        public static ConfigEntry<bool> DefaultVoteRtvChangeNow;
        public static ConfigEntry<bool> DefaultVoteOnlyShared;
        public static ConfigEntry<bool> DefaultVoteScriptedMaps;
        public static ConfigEntry<string> DefaultVoteModes;

        // --- 11. Voice ---
        public static ConfigEntry<bool> VoiceChat;
        /// <summary>
        /// The voice settings combine a mode word list, two keys, a dBFS threshold and several
        /// volume multipliers, where 1.0 is 100 %. The rest are per-player on/off filters.
        /// </summary>
        public static ConfigEntry<string> VoiceMode;
        public static ConfigEntry<KeyCode> VoicePushToTalkKey;
        public static ConfigEntry<KeyCode> VoiceRadioKey;
        public static ConfigEntry<float> VoiceOpenMicDb;
        public static ConfigEntry<float> VoiceVolume;
        public static ConfigEntry<bool> VoiceRadioEffects;
        public static ConfigEntry<bool> VoiceOcclusion;
        public static ConfigEntry<int> VoiceMaxHeard;
        public static ConfigEntry<int> VoiceJitterMs;
        public static ConfigEntry<bool> VoiceSpeakingHud;
        public static ConfigEntry<int> VoiceReleaseDelayMs;
        public static ConfigEntry<string> VoiceTalkSounds;
        public static ConfigEntry<float> VoiceNearbyVolume;
        public static ConfigEntry<float> VoiceRadioVolume;
        public static ConfigEntry<float> VoiceIntercomVolume;
        public static ConfigEntry<float> VoiceLobbyVolume;
        public static ConfigEntry<bool> VoiceDirection3D;
        public static ConfigEntry<bool> VoiceHearEnemies;
        public static ConfigEntry<bool> VoiceHearDead;
        public static ConfigEntry<bool> VoiceFriendsOnly;
        public static ConfigEntry<bool> VoiceMuteSteamBlocked;
        public static ConfigEntry<bool> VoiceMicHud;
        public static ConfigEntry<bool> VoiceNameTagMarks;

        // --- 12. Killcam & spawning ---
        public static ConfigEntry<bool> KillcamShow;
        /// <summary>
        /// The killcam group mixes camera and HUD choices with recording limits given in frames per
        /// second and metres. AutoSpawnUse also sits here, under the spawning half of the section
        /// name.
        /// </summary>
        public static ConfigEntry<string> KillcamView;
        public static ConfigEntry<KeyCode> KillcamSkipKey;
        public static ConfigEntry<bool> KillcamHud;
        public static ConfigEntry<int> KillcamRecordFps;
        public static ConfigEntry<int> KillcamRecordRange;
        public static ConfigEntry<int> KillcamAnimateRange;
        public static ConfigEntry<bool> AutoSpawnUse;
        public static ConfigEntry<int> KillcamGhostRange;
        public static ConfigEntry<bool> KillcamMuteWorld;

        // --- 13. LAN ---
        public static ConfigEntry<int> LanPort;
        /// <summary>
        /// The LAN entries cover a UDP port, an IPv6 switch, a timeout in seconds and a free-text
        /// history of recent addresses.
        /// </summary>
        public static ConfigEntry<bool> LanIPv6;
        public static ConfigEntry<int> LanTimeoutSeconds;
        public static ConfigEntry<string> LanRecent;

        // --- 11. Voting (personal) ---
        public static ConfigEntry<KeyCode> VoteKey;
        /// <summary>
        /// These personal vote entries are bound under their own section string at the end of Bind,
        /// after the LAN group, although the field declarations keep them last as well.
        /// </summary>
        public static ConfigEntry<bool> VoteAutoOpen;
        public static ConfigEntry<bool> VoteBanner;

        /// <summary>Creates all config entries with descriptions.</summary>
        public static void Bind(ConfigFile f)
        {
            // Bind looks the key up in the config file first. When the file already holds a value,
            // that value wins, so this true default applies only to a new or missing key. Changing
            // a default here therefore never overrides a value a user has already saved. Renaming
            // the section or key string makes BepInEx see a new entry, and the user's old value is
            // then ignored.
            EnableValsaVan = f.Bind(
                "1. General",
                "EnableValsaVan",
                true,
                new ConfigDescription(
                    "Master switch. When false the ONLINE tile is hidden and no ValsaVan code runs in matches.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Turn off to play vanilla Ravenfield without uninstalling."));
            // The default is an empty string, and no AcceptableValue constraint is attached. Any
            // text the user types, including spaces, is stored unchanged, so code that uses this
            // value has to decide for itself what counts as empty.
            PlayerNameOverride = f.Bind(
                "1. General",
                "PlayerNameOverride",
                "",
                new ConfigDescription(
                    "Name shown to other players. Leave empty to use your Steam name.\n"
                    + "Free text. Default: .\n"
                    + "GAMER TIP: Pick a clan tag or nickname; empty = Steam name."));
            // AcceptableValueList restricts this string to the three listed words. Any comparison
            // elsewhere should use these exact spellings, and adding a team word means extending
            // both this array and the "Allowed:" line in the description, which is plain text and
            // not generated from the array.
            PreferredTeam = f.Bind(
                "1. General",
                "PreferredTeam",
                "Auto",
                new ConfigDescription(
                    "The team you ask for when you join a lobby or a running match. When the host has AUTO BALANCE on, balance wins.\n"
                    + "Allowed: Auto, Eagle, Raven. Default: Auto.\n"
                    + "GAMER TIP: Pick your favourite side.",
                new AcceptableValueList<string>(new string[] { "Auto", "Eagle", "Raven" })));
            // A bool entry needs no range, because BepInEx can only store true or false. The
            // default is false because, as the tip says, detailed diagnostics make the log file
            // large.
            VerboseLogging = f.Bind(
                "1. General",
                "VerboseLogging",
                false,
                new ConfigDescription(
                    "Writes detailed network/sync diagnostics to BepInEx/LogOutput.log.\n"
                    + "true/false. Default: False.\n"
                    + "GAMER TIP: Only turn on when reporting a bug - it makes the log big."));

            // AcceptableValueRange<int>(10, 120) makes BepInEx clamp an out-of-range value into
            // the range: 200 in the file becomes 120, and 0 becomes 10. Readers can therefore
            // count on at least 10 ticks per second, which at the floor is one tick every 100 ms.
            // At the default of 60, one tick lasts about 16.7 ms.
            TickRate = f.Bind(
                "2. Network",
                "TickRate",
                60,
                new ConfigDescription(
                    "FishNet simulation tick rate (ticks per second).\n"
                    + "Range: 10 to 120. Default: 60.\n"
                    + "GAMER TIP: Higher = tighter timing and slightly more CPU; lower = lighter but less precise.",
                new AcceptableValueRange<int>(10, 120)));
            // At the default of 30 sends per second, a movement update leaves about every 1000 /
            // 30 ≈ 33 ms. The floor of 5 limits the gap to 200 ms, and the ceiling of 60 keeps it
            // at no less than about 16.7 ms.
            ClientSendRate = f.Bind(
                "2. Network",
                "ClientSendRate",
                30,
                new ConfigDescription(
                    "How many times per second your own soldier's movement is sent to the host.\n"
                    + "Range: 5 to 60. Default: 30.\n"
                    + "GAMER TIP: Higher = others see you move smoother and hits line up better, costs upload bandwidth.",
                new AcceptableValueRange<int>(5, 60)));
            // At 20 snapshots per second the host sends one every 50 ms. The default
            // InterpolationDelayMs of 100 below is therefore two snapshot gaps long. At the
            // allowed minimum of 5 per second, the gap grows to 200 ms.
            HostSnapshotRate = f.Bind(
                "2. Network",
                "HostSnapshotRate",
                20,
                new ConfigDescription(
                    "How many world snapshots per second the host sends to each player.\n"
                    + "Range: 5 to 60. Default: 20.\n"
                    + "GAMER TIP: Higher = smoother enemies/bots for everyone, but the host needs more upload.",
                new AcceptableValueRange<int>(5, 60)));
            // The range includes 0, so a reader of this value can receive a zero delay and not
            // only a positive one. The 500 ms ceiling is ten snapshot gaps at the default host
            // rate of 20 per second.
            InterpolationDelayMs = f.Bind(
                "2. Network",
                "InterpolationDelayMs",
                100,
                new ConfigDescription(
                    "How far in the past remote soldiers are rendered so movement can be smoothed between snapshots.\n"
                    + "Range: 0 to 500. Default: 100.\n"
                    + "GAMER TIP: Lower = more up-to-date but jittery on bad connections; higher = buttery smooth but slightly delayed.",
                new AcceptableValueRange<int>(0, 500)));
            // This entry is also in milliseconds, so it can be compared directly with
            // InterpolationDelayMs. With both defaults, a remote soldier is drawn 100 ms in the
            // past and, by the description, may keep moving on its last velocity for up to 250 ms
            // once packets stop.
            ExtrapolationLimitMs = f.Bind(
                "2. Network",
                "ExtrapolationLimitMs",
                250,
                new ConfigDescription(
                    "How long a remote soldier keeps moving on its last known velocity when packets stop arriving.\n"
                    + "Range: 0 to 1000. Default: 250.\n"
                    + "GAMER TIP: Higher hides short lag spikes; too high makes laggy players 'run through walls' briefly.",
                new AcceptableValueRange<int>(0, 1000)));
            // Float defaults and bounds carry the f suffix, and this matters: Bind infers its
            // generic type from the default, so 6.0 without the suffix would produce
            // ConfigEntry<double>, which cannot be assigned to this float field. The 1 m floor
            // means readers never get a snap distance of zero.
            SnapDistance = f.Bind(
                "2. Network",
                "SnapDistance",
                6f,
                new ConfigDescription(
                    "If a remote soldier is further than this (metres) from where the network says, it is teleported instead of smoothed.\n"
                    + "Range: 1.0 to 50.0. Default: 6.0.\n"
                    + "GAMER TIP: Lower = fewer rubber-band slides but more visible pops; higher = smoother but can lag behind.",
                new AcceptableValueRange<float>(1f, 50f)));
            // The lower bound of 1 means readers always get a positive gain; values from the file
            // below 1 are clamped up to 1, and values above 30 are clamped down to 30.
            PositionCorrectionGain = f.Bind(
                "2. Network",
                "PositionCorrectionGain",
                8f,
                new ConfigDescription(
                    "How aggressively remote soldiers are pulled toward their networked position each second.\n"
                    + "Range: 1.0 to 30.0. Default: 8.0.\n"
                    + "GAMER TIP: Higher = snappier and more accurate; lower = softer, floatier motion.",
                new AcceptableValueRange<float>(1f, 30f)));
            // The two distance ranges are checked separately, each on its own entry, so nothing in
            // Bind relates this entry to MidDistance. For example, Near 500 with Mid 300 passes
            // both checks.
            NearDistance = f.Bind(
                "2. Network",
                "NearDistance",
                150f,
                new ConfigDescription(
                    "Soldiers closer than this (metres) to you are updated at the full snapshot rate.\n"
                    + "Range: 25.0 to 1000.0. Default: 150.0.\n"
                    + "GAMER TIP: Raise for big open maps with snipers; lower to save bandwidth.",
                new AcceptableValueRange<float>(25f, 1000f)));
            // The description defines three bands from the two distances. With the defaults, 0 to
            // 150 m gets full rate, 150 to 400 m gets half rate, and beyond 400 m gets the rate
            // set by FarSnapshotDivisor.
            MidDistance = f.Bind(
                "2. Network",
                "MidDistance",
                400f,
                new ConfigDescription(
                    "Soldiers between Near and Mid distance update at half rate; beyond Mid they use the far rate.\n"
                    + "Range: 50.0 to 3000.0. Default: 400.0.\n"
                    + "GAMER TIP: Raise if distant enemies look choppy through scopes.",
                new AcceptableValueRange<float>(50f, 3000f)));
            // With the default host rate of 20 and a divisor of 4, a far soldier is sent every 4th
            // snapshot, which is 5 times per second. A divisor of 1 means every snapshot. The
            // lower bound of 1 rules out a divisor of 0.
            FarSnapshotDivisor = f.Bind(
                "2. Network",
                "FarSnapshotDivisor",
                4,
                new ConfigDescription(
                    "Far soldiers are only sent every Nth snapshot.\n"
                    + "Range: 1 to 10. Default: 4.\n"
                    + "GAMER TIP: 1 = everyone full rate (heavy); higher = far soldiers choppier but much less bandwidth.",
                new AcceptableValueRange<int>(1, 10)));
            // By the rule in this description, the default of 25 Mbit/s shared by 8 players gives
            // each player 25 / 8 = 3.125 Mbit/s. That is about 390 KB/s (3,125,000 / 8 / 1000). It
            // is then capped by PlayerSnapshotKBps, which at its default of 128 is the smaller
            // number and so wins.
            HostUploadMbps = f.Bind(
                "2. Network",
                "HostUploadMbps",
                25f,
                new ConfigDescription(
                    "Upload speed (megabits per second) the host lets ValsaVan use for position updates. It is shared by all players: each player's share is this divided by the number of players, capped by PlayerSnapshotKBps and by Steam's own measurement of that player's connection. Nearby soldiers and vehicles are always updated first.\n"
                    + "Range: 1.0 to 1000.0. Default: 25.0.\n"
                    + "GAMER TIP: Set it to about 70 % of your real upload speed. Big lobbies need a fast upload.",
                new AcceptableValueRange<float>(1f, 1000f)));
            // The unit is kilobytes per second, not bits. As the tip says, 128 KB/s × 8 = 1024
            // kbit/s ≈ 1 Mbit/s. The range runs from 8 KB/s, about 64 kbit/s, up to 1024 KB/s,
            // about 8 Mbit/s, per receiving player.
            PlayerSnapshotKBps = f.Bind(
                "2. Network",
                "PlayerSnapshotKBps",
                128,
                new ConfigDescription(
                    "Most position-update data (kilobytes per second) one player receives from the host. Lowered automatically when Steam measures a slower connection or reports a backlog.\n"
                    + "Range: 8 to 1024. Default: 128.\n"
                    + "GAMER TIP: 128 KB/s = 1 Mbit/s per player: smooth movement for everyone nearby.",
                new AcceptableValueRange<int>(8, 1024)));
            // The range matches ClientSendRate, 5 to 60 per second. At the default of 20, a
            // driver's vehicle position leaves about every 50 ms.
            VehicleSendRate = f.Bind(
                "2. Network",
                "VehicleSendRate",
                20,
                new ConfigDescription(
                    "How often per second a vehicle's driver sends its position.\n"
                    + "Range: 5 to 60. Default: 20.\n"
                    + "GAMER TIP: Higher = smoother jets/helicopters for others, more bandwidth.",
                new AcceptableValueRange<int>(5, 60)));
            // A float rate, so fractional values are allowed. At the default of 4.0 the host sends
            // flags, scores and timers every 250 ms; at 2.5 the gap is 400 ms. The floor of 1.0
            // limits the gap to one second.
            GameStateRate = f.Bind(
                "2. Network",
                "GameStateRate",
                4f,
                new ConfigDescription(
                    "How often per second the host sends flags, scores and match timers.\n"
                    + "Range: 1.0 to 20.0. Default: 4.0.\n"
                    + "GAMER TIP: Higher = capture bars and tickets update faster on clients.",
                new AcceptableValueRange<float>(1f, 20f)));
            // In seconds. The 600 s ceiling is a 10-minute wait, and the 15 s floor means the host
            // always waits at least that long for slow loaders before starting anyway.
            LoadTimeoutSeconds = f.Bind(
                "2. Network",
                "LoadTimeoutSeconds",
                120,
                new ConfigDescription(
                    "How long the host waits for everyone to finish loading before starting anyway.\n"
                    + "Range: 15 to 600. Default: 120.\n"
                    + "GAMER TIP: Raise if friends have slow PCs/HDDs and big modded maps.",
                new AcceptableValueRange<int>(15, 600)));

            // The literal {name} token is stored in the config text as written. Replacing it with
            // the player name happens wherever the title is built, not in Bind. For a player name
            // P, the default becomes "P's ValsaVan match".
            DefaultLobbyName = f.Bind(
                "3. Lobby",
                "DefaultLobbyName",
                "{name}'s ValsaVan match",
                new ConfigDescription(
                    "Default lobby title on the HOST page. {name} is replaced with your player name.\n"
                    + "Free text. Default: {name}'s ValsaVan match.\n"
                    + "GAMER TIP: Just a label for the server browser."));
            // The bounds come from the NetScale constants, not from literals, while the
            // description's "Range: 2 to 250" is hand-written text. Changing those constants
            // changes what BepInEx clamps to, but the shown text stays the same until it is edited
            // too.
            DefaultMaxPlayers = f.Bind(
                "3. Lobby",
                "DefaultMaxPlayers",
                8,
                new ConfigDescription(
                    "Default player slots when hosting (Steam allows at most 250 members per lobby).\n"
                    + "Range: 2 to 250. Default: 8.\n"
                    + "GAMER TIP: More players need more host upload: see 2. Network / HostUploadMbps.",
                new AcceptableValueRange<int>(NetScale.MinPlayers, NetScale.SteamLobbyMax)));
            // 0 is allowed, so a lobby can start with no bots. Each team gets this count, so with
            // the two teams named in PreferredTeam, the default of 20 means 40 bots in total.
            DefaultBotsPerTeam = f.Bind(
                "3. Lobby",
                "DefaultBotsPerTeam",
                20,
                new ConfigDescription(
                    "Default bots per team when hosting.\n"
                    + "Range: 0 to 100. Default: 20.\n"
                    + "GAMER TIP: Bots are simulated by the host: more bots = heavier host CPU and bandwidth.",
                new AcceptableValueRange<int>(0, 100)));
            // In seconds. The floor of 1 means a respawn wave always has some delay, and the
            // ceiling of 120 is two minutes.
            DefaultRespawnTime = f.Bind(
                "3. Lobby",
                "DefaultRespawnTime",
                5,
                new ConfigDescription(
                    "Default respawn wave time in seconds.\n"
                    + "Range: 1 to 120. Default: 5.\n"
                    + "GAMER TIP: Short = non-stop action; long = every life counts.",
                new AcceptableValueRange<int>(1, 120)));
            // 0 is a switch-off value inside the range, not an interval of zero seconds, so code
            // reading it must treat 0 as "no auto refresh". At the default of 15, an open browser
            // refreshes 4 times per minute.
            BrowserAutoRefreshSeconds = f.Bind(
                "3. Lobby",
                "BrowserAutoRefreshSeconds",
                15,
                new ConfigDescription(
                    "Server browser refreshes itself every N seconds while open. 0 disables auto refresh.\n"
                    + "Range: 0 to 120. Default: 15.\n"
                    + "GAMER TIP: Lower = fresher list, higher = fewer Steam queries.",
                new AcceptableValueRange<int>(0, 120)));
            // Each refresh asks Steam for at most this many lobbies. The result can hold fewer,
            // and the value never goes below 10 or above 500 after clamping.
            MaxBrowserResults = f.Bind(
                "3. Lobby",
                "MaxBrowserResults",
                100,
                new ConfigDescription(
                    "Maximum lobbies requested from Steam per refresh.\n"
                    + "Range: 10 to 500. Default: 100.\n"
                    + "GAMER TIP: Raise if you want to see every lobby worldwide.",
                new AcceptableValueRange<int>(10, 500)));
            // The name has no Default prefix, yet the description says this entry sets the
            // starting state of the RULES screen's REQUIRE READY option, like the AutoBalance,
            // TeamSwitch and JoinInProgress switches that follow.
            RequireAllReady = f.Bind(
                "3. Lobby",
                "RequireAllReady",
                false,
                new ConfigDescription(
                    "Default for HOST GAME > RULES > REQUIRE READY: the host can only start once every player pressed READY.\n"
                    + "true/false. Default: False.\n"
                    + "GAMER TIP: Turn on for organised matches so nobody gets dropped in while AFK."));
            // The 5-second countdown and the at-least-one-other-player rule appear in the
            // description only. No entry here sets them, so the switch only decides whether auto
            // start is on by default.
            DefaultAutoStartWhenReady = f.Bind(
                "3. Lobby",
                "DefaultAutoStartWhenReady",
                false,
                new ConfigDescription(
                    "Default for RULES > AUTO START WHEN READY: the match starts by itself 5 seconds after every player pressed READY (at least one other player needed; anyone un-readying or joining stops the countdown).\n"
                    + "true/false. Default: False.\n"
                    + "GAMER TIP: Hands-free hosting."));
            // On by default. Per the PreferredTeam description, when auto balance is on it
            // overrides the team a player asks for.
            AutoBalanceTeams = f.Bind(
                "3. Lobby",
                "AutoBalanceTeams",
                true,
                new ConfigDescription(
                    "Default for HOST GAME > RULES > AUTO BALANCE: new players go to the team with fewer players.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Keeps matches fair automatically."));
            // Defaults to true, so players may pick sides in the lobby unless the host turns the
            // RULES option off.
            AllowTeamSwitchInLobby = f.Bind(
                "3. Lobby",
                "AllowTeamSwitchInLobby",
                true,
                new ConfigDescription(
                    "Default for HOST GAME > RULES > TEAM SWITCH: players may switch team in the lobby.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Turn off to force the auto-balanced teams."));
            // Defaults to true, so a running match accepts joiners unless the host disables it.
            AllowJoinInProgress = f.Bind(
                "3. Lobby",
                "AllowJoinInProgress",
                true,
                new ConfigDescription(
                    "Default for HOST GAME > RULES > JOIN IN PROGRESS: players can join a match that is already running.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Friends can hop in at any time; turn off for fixed-roster matches."));
            // The list's first word, Vanilla, is also the default and keeps the game's own mix of
            // bot skills. The other three words each name one fixed skill.
            DefaultBotSkill = f.Bind(
                "3. Lobby",
                "DefaultBotSkill",
                "Vanilla",
                new ConfigDescription(
                    "Default for RULES > BOT SKILL. Vanilla keeps Ravenfield's own beginner/normal/veteran mix.\n"
                    + "Allowed: Vanilla, Beginner, Normal, Veteran. Default: Vanilla.\n"
                    + "GAMER TIP: Veteran bots are far deadlier; Beginner is relaxed.",
                new AcceptableValueList<string>(new string[] { "Vanilla", "Beginner", "Normal", "Veteran" })));
            // The description ties this switch to the game's playerHasAllWeapons flag, so it only
            // decides that flag's starting value on the RULES screen.
            DefaultAllWeapons = f.Bind(
                "3. Lobby",
                "DefaultAllWeapons",
                false,
                new ConfigDescription(
                    "Default for RULES > ALL WEAPONS: every weapon can be picked in loadouts (the game's playerHasAllWeapons flag).\n"
                    + "true/false. Default: False.\n"
                    + "GAMER TIP: Sandbox fun vs. the game's normal loadout rules."));
            // 0 means off, not a 0 ms limit, so a reader must test for 0 before comparing pings.
            // The 15-second grace time is fixed in the text; with a limit of 150, a player has to
            // stay above 150 ms for that long before being kicked.
            DefaultMaxPing = f.Bind(
                "3. Lobby",
                "DefaultMaxPing",
                0,
                new ConfigDescription(
                    "Default for RULES > MAX PING in ms. Players above it for 15 seconds are kicked. 0 = off.\n"
                    + "Range: 0 to 1000. Default: 0.\n"
                    + "GAMER TIP: Keeps very laggy players from rubber-banding everyone's fights.",
                new AcceptableValueRange<int>(0, 1000)));
            // Starting value of the host's proximity-voice rule. A player's own VoiceChat entry in
            // the Voice section separately controls whether that player sends or hears anything.
            DefaultVoiceChat = f.Bind(
                "3. Lobby",
                "DefaultVoiceChat",
                true,
                new ConfigDescription(
                    "Default for RULES > VOICE CHAT: proximity voice chat in your lobbies.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Let the battlefield talk."));
            // In whole metres. At the default of 60, the description says the voice fades to
            // silence at exactly 60 m, and the allowed span runs from 10 m up to 300 m.
            DefaultVoiceRange = f.Bind(
                "3. Lobby",
                "DefaultVoiceRange",
                60,
                new ConfigDescription(
                    "Default for RULES > VOICE RANGE: how far (metres) a proximity voice carries; it fades smoothly to silence at this distance.\n"
                    + "Range: 10 to 300. Default: 60.\n"
                    + "GAMER TIP: 60 m = shouting distance.",
                new AcceptableValueRange<int>(10, 300)));
            // Starting value of the team-radio rule. VoiceRadioKey in the Voice section is the key
            // this rule covers.
            DefaultTeamRadio = f.Bind(
                "3. Lobby",
                "DefaultTeamRadio",
                true,
                new ConfigDescription(
                    "Default for RULES > TEAM RADIO: the team radio key reaches the whole team anywhere on the map.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Coordinate across the map."));
            // Three words set three behaviours. Nearby lets dead players be heard where they fell,
            // DeadOnly lets only other dead players hear them, and Silent mutes them. The default
            // is DeadOnly.
            DefaultDeadPlayers = f.Bind(
                "3. Lobby",
                "DefaultDeadPlayers",
                "DeadOnly",
                new ConfigDescription(
                    "Default for RULES > DEAD PLAYERS: Nearby = heard where they fell; DeadOnly = only other dead players hear them; Silent = dead players cannot talk.\n"
                    + "Allowed: Nearby, DeadOnly, Silent. Default: DeadOnly.\n"
                    + "GAMER TIP: DeadOnly stops ghost call-outs.",
                new AcceptableValueList<string>(new string[] { "Nearby", "DeadOnly", "Silent" })));
            // When off, proximity voice reaches only the speaker's own team. A listener's
            // VoiceHearEnemies entry can filter enemies out on that listener's own machine even
            // when this rule is on.
            DefaultEnemiesHearVoice = f.Bind(
                "3. Lobby",
                "DefaultEnemiesHearVoice",
                true,
                new ConfigDescription(
                    "Default for RULES > ENEMIES HEAR YOU: when off, proximity voice reaches only your own team.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: ON = sneaky whispers get you caught."));
            // Starting value of the lobby-voice rule. VoiceLobbyVolume sets each listener's own
            // level for these voices.
            DefaultLobbyVoice = f.Bind(
                "3. Lobby",
                "DefaultLobbyVoice",
                true,
                new ConfigDescription(
                    "Default for RULES > LOBBY VOICE: everyone in the pre-match lobby hears everyone.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Chat before the fight."));
            // When on, matches follow the saved map cycle named by LastMapCycle instead of the
            // single map and mode chosen on the host page.
            DefaultUseMapCycle = f.Bind(
                "3. Lobby",
                "DefaultUseMapCycle",
                false,
                new ConfigDescription(
                    "Default for RULES > MAP CYCLE: matches follow your custom map cycle instead of the single MAP/GAME MODE.\n"
                    + "true/false. Default: False.\n"
                    + "GAMER TIP: Rotate through your favourite maps, Workshop maps included."));
            // 0 means wait for the host, not an instant load. At the default of 15, the next map
            // loads 15 seconds after a victory. DefaultVoteAtMatchEnd's description says an
            // end-of-match vote replaces this timer while voting is on.
            DefaultAutoNextMapSeconds = f.Bind(
                "3. Lobby",
                "DefaultAutoNextMapSeconds",
                15,
                new ConfigDescription(
                    "Default for RULES > AUTO NEXT MAP: seconds after a victory before the host loads the next map for everyone. 0 = wait for the host.\n"
                    + "Range: 0 to 120. Default: 15.\n"
                    + "GAMER TIP: Non-stop matches with a short breather.",
                new AcceptableValueRange<int>(0, 120)));
            // Free text with an empty default. The description says code writes this value when a
            // cycle is saved or loaded, so it changes at runtime without the user editing the
            // file.
            LastMapCycle = f.Bind(
                "3. Lobby",
                "LastMapCycle",
                "",
                new ConfigDescription(
                    "Name of the map cycle loaded automatically on HOST GAME > MAP CYCLE (files live in BepInEx/config/ValsaVan_MapCycles).\n"
                    + "Free text. Default: .\n"
                    + "GAMER TIP: Set automatically when you save or load a cycle."));

            // Master switch for host-side hit checks. The four limits below (window, tolerance,
            // rate and damage cap) plus MaxWeaponRange only matter while this is on.
            EnableHitValidation = f.Bind(
                "4. Hitscan",
                "EnableHitValidation",
                true,
                new ConfigDescription(
                    "Host verifies every hit reported by a client with SensorToolkit 2 ray sensors and lag compensation.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Stops wall-hacks/magic bullets. Turn off only if legit hits get rejected on a very laggy connection."));
            // In milliseconds. At the default TickRate of 60, the 400 ms window covers 400 × 60 /
            // 1000 = 24 ticks of history. The 1000 ms ceiling would be 60 ticks.
            LagCompensationWindowMs = f.Bind(
                "4. Hitscan",
                "LagCompensationWindowMs",
                400,
                new ConfigDescription(
                    "How far back in time (ms) the host rewinds soldiers when checking a hit.\n"
                    + "Range: 50 to 1000. Default: 400.\n"
                    + "GAMER TIP: Higher = fairer for high-ping players; lower = harder to abuse lag.",
                new AcceptableValueRange<int>(50, 1000)));
            // Metres between a reported hit and the target's rewound position. The 0.5 m floor
            // means readers never get a tolerance of zero.
            HitTolerance = f.Bind(
                "4. Hitscan",
                "HitTolerance",
                3.5f,
                new ConfigDescription(
                    "Allowed distance (metres) between a reported hit and where the target was.\n"
                    + "Range: 0.5 to 15.0. Default: 3.5.\n"
                    + "GAMER TIP: Higher = fewer false rejections; lower = stricter anti-cheat.",
                new AcceptableValueRange<float>(0.5f, 15f)));
            // A Unity layer bitmask built from two bits: 1 << 0 is 1 and 1 << 23 is 8,388,608, and
            // together they make 8,388,609, the number in the description. Setting bit n adds 2 to
            // the power n. The upper bound int.MaxValue covers bits 0 to 30, and the lower bound
            // of 0 keeps the sign bit, layer 31, out of reach.
            LineOfSightMask = f.Bind(
                "4. Hitscan",
                "LineOfSightMask",
                (1 << 0) | (1 << 23),
                new ConfigDescription(
                    "Physics layers that block a bullet during validation (default = the game's own sight mask, layers 0 and 23).\n"
                    + "Range: 0 to 2147483647. Default: 8388609.\n"
                    + "GAMER TIP: Leave default unless a map mod uses custom layers.",
                new AcceptableValueRange<int>(0, int.MaxValue)));
            // At the default of 40, the allowed rate averages one hit every 25 ms. The floor of 5
            // is one every 200 ms, and the ceiling of 200 is one every 5 ms.
            MaxHitsPerSecond = f.Bind(
                "4. Hitscan",
                "MaxHitsPerSecond",
                40,
                new ConfigDescription(
                    "Maximum hits one player may land per second before extra hits are discarded.\n"
                    + "Range: 5 to 200. Default: 40.\n"
                    + "GAMER TIP: Protects against rapid-fire hacks; raise for heavily modded miniguns.",
                new AcceptableValueRange<int>(5, 200)));
            // A multiplier on the weapon's damage. At the default of 3.0, a weapon dealing 50 can
            // land at most 150 in one hit. The floor of 1.0 means the cap is never below the
            // weapon's own damage.
            MaxDamagePerHitMultiplier = f.Bind(
                "4. Hitscan",
                "MaxDamagePerHitMultiplier",
                3f,
                new ConfigDescription(
                    "A single hit may deal at most weapon damage x this.\n"
                    + "Range: 1.0 to 20.0. Default: 3.0.\n"
                    + "GAMER TIP: Raise if a weapon mod uses huge headshot multipliers.",
                new AcceptableValueRange<float>(1f, 20f)));
            // In metres. At the default of 2500, any hit reported from farther than 2.5 km away is
            // rejected.
            MaxWeaponRange = f.Bind(
                "4. Hitscan",
                "MaxWeaponRange",
                2500f,
                new ConfigDescription(
                    "Hits from further than this (metres) are rejected.\n"
                    + "Range: 100.0 to 10000.0. Default: 2500.0.\n"
                    + "GAMER TIP: Raise for artillery/railgun mods on huge maps.",
                new AcceptableValueRange<float>(100f, 10000f)));

            // By its description this switch applies offline only together with
            // ApplyInSinglePlayer, while online matches take the host's BALLISTICS option. Both
            // switches therefore have to be on for the offline layer.
            EnableBallistics = f.Bind(
                "5. Ballistics",
                "EnableBallistics",
                true,
                new ConfigDescription(
                    "Offline (with ApplyInSinglePlayer): enables the Projectile Factory ballistics layer: air drag, wind drift and ballistic bot aim. Online games always use the host's HOST GAME > MODE OPTIONS > BALLISTICS, the same for every player.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Makes long-range shooting more realistic and bots smarter with arcing weapons."));
            // Off by default, so offline games keep the game's own projectile behaviour even when
            // EnableBallistics is true.
            ApplyInSinglePlayer = f.Bind(
                "5. Ballistics",
                "ApplyInSinglePlayer",
                false,
                new ConfigDescription(
                    "Offline: Also apply the ballistics layer in normal offline Instant Action/Campaign.\n"
                    + "true/false. Default: False.\n"
                    + "GAMER TIP: Turn on to get the same bullet physics offline."));
            // The default comes from BallisticsCore.BaseDrag, while the description's "Default:
            // 0.00012" is fixed text. Both must be kept in step by hand. 0 is in range and, per
            // the tip, gives vanilla flight, and the 0.01 ceiling is about 83 times the stated
            // default.
            AirDragCoefficient = f.Bind(
                "5. Ballistics",
                "AirDragCoefficient",
                BallisticsCore.BaseDrag,
                new ConfigDescription(
                    "Offline: Quadratic air drag applied to fast projectiles (per metre).\n"
                    + "Range: 0.0 to 0.01. Default: 0.00012.\n"
                    + "GAMER TIP: Higher = bullets slow down and drop more at range; 0 = vanilla.",
                new AcceptableValueRange<float>(0f, 0.01f)));
            // A speed threshold in m/s. With the default of 120, a projectile at 100 m/s gets no
            // drag or wind and one at 800 m/s does. A value of 0 lets every moving projectile
            // qualify.
            DragMinSpeed = f.Bind(
                "5. Ballistics",
                "DragMinSpeed",
                120f,
                new ConfigDescription(
                    "Offline: Only projectiles faster than this (m/s) receive drag and wind (bullets, not thrown objects).\n"
                    + "Range: 0.0 to 2000.0. Default: 120.0.\n"
                    + "GAMER TIP: Lower it to affect slower rockets too.",
                new AcceptableValueRange<float>(0f, 2000f)));
            // Wind speed in m/s. 0 turns the crosswind off, and the value never goes above 10
            // after clamping.
            WindStrength = f.Bind(
                "5. Ballistics",
                "WindStrength",
                0.8f,
                new ConfigDescription(
                    "Offline: Crosswind in m/s pushing fast projectiles.\n"
                    + "Range: 0.0 to 10.0. Default: 0.8.\n"
                    + "GAMER TIP: Higher = you must aim into the wind at long range; 0 = no wind.",
                new AcceptableValueRange<float>(0f, 10f)));
            // Compass degrees measured from world +Z. Both 0 and 360 are allowed and name the same
            // direction, and the default of 45 lies halfway between +Z and its neighbouring axis.
            WindDirectionDegrees = f.Bind(
                "5. Ballistics",
                "WindDirectionDegrees",
                45f,
                new ConfigDescription(
                    "Offline: Compass direction the wind blows toward (0 = world +Z).\n"
                    + "Range: 0.0 to 360.0. Default: 45.0.\n"
                    + "GAMER TIP: Changes which way long shots drift.",
                new AcceptableValueRange<float>(0f, 360f)));
            // A fraction from 0 to 1. 0 gives a steady wind and 1 gives the most variation. The
            // default of 0.35 sits about a third of the way up.
            WindGustiness = f.Bind(
                "5. Ballistics",
                "WindGustiness",
                0.35f,
                new ConfigDescription(
                    "Offline: How much the wind strength varies over time.\n"
                    + "Range: 0.0 to 1.0. Default: 0.35.\n"
                    + "GAMER TIP: Higher = less predictable long-range drift.",
                new AcceptableValueRange<float>(0f, 1f)));
            // Turns the offline bot arc-solving on or off. BotBallisticSkill and BotTargetLeading
            // below refine how it aims.
            BotBallisticAim = f.Bind(
                "5. Ballistics",
                "BotBallisticAim",
                true,
                new ConfigDescription(
                    "Offline: Host bots solve the ballistic arc (Projectile Factory solver) for weapons with bullet drop.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Bots lob grenades/rockets and snipe with correct elevation."));
            // A blend from 0 to 1. 1 follows the solution exactly, and 0, per the tip, leaves
            // vanilla bot aim. The default of 0.85 is close to exact.
            BotBallisticSkill = f.Bind(
                "5. Ballistics",
                "BotBallisticSkill",
                0.85f,
                new ConfigDescription(
                    "Offline: How closely bots follow the perfect ballistic solution.\n"
                    + "Range: 0.0 to 1.0. Default: 0.85.\n"
                    + "GAMER TIP: 1 = scary accurate, 0 = vanilla bot aim.",
                new AcceptableValueRange<float>(0f, 1f)));
            // Lead is based on projectile travel time, so faster projectiles need less lead than
            // slow ones for the same moving target.
            BotTargetLeading = f.Bind(
                "5. Ballistics",
                "BotTargetLeading",
                true,
                new ConfigDescription(
                    "Offline: Bots lead moving targets by projectile travel time.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Running in a straight line becomes dangerous."));

            // Master switch. By its description, the detector switches below and the host-side
            // movement check come under it.
            EnableAntiCheat = f.Bind(
                "6. AntiCheat",
                "EnableAntiCheat",
                true,
                new ConfigDescription(
                    "Master switch for Anti-Cheat Toolkit detectors and host-side validation.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Keep on in public lobbies."));
            // Client-side detector switch. SpeedHackInterval sets how often it checks and
            // SpeedHackMaxFalsePositives sets how many bad readings it tolerates.
            SpeedHackDetection = f.Bind(
                "6. AntiCheat",
                "SpeedHackDetection",
                true,
                new ConfigDescription(
                    "ACTk SpeedHackDetector watches for game-clock manipulation on clients.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Catches speed hacks; reported to the host."));
            // Seconds between checks, as a float. At the default of 1.0 there is one check per
            // second, and the 0.1 floor allows up to ten per second.
            SpeedHackInterval = f.Bind(
                "6. AntiCheat",
                "SpeedHackInterval",
                1f,
                new ConfigDescription(
                    "Seconds between speed-hack checks.\n"
                    + "Range: 0.1 to 10.0. Default: 1.0.\n"
                    + "GAMER TIP: Lower = faster detection, tiny CPU cost.",
                new AcceptableValueRange<float>(0.1f, 10f)));
            // A count of consecutive suspicious readings. At the default of 3, with
            // SpeedHackInterval at 1.0 s, a report needs about 3 seconds of bad readings in a row.
            SpeedHackMaxFalsePositives = f.Bind(
                "6. AntiCheat",
                "SpeedHackMaxFalsePositives",
                3,
                new ConfigDescription(
                    "How many suspicious readings in a row are tolerated before reporting.\n"
                    + "Range: 1 to 50. Default: 3.\n"
                    + "GAMER TIP: Raise if a weak PC with huge hitches gets false reports.",
                new AcceptableValueRange<int>(1, 50)));
            // Flags edits to protected values. HealthTamperProtection below is the specific case
            // of the player's health.
            ObscuredValueDetection = f.Bind(
                "6. AntiCheat",
                "ObscuredValueDetection",
                true,
                new ConfigDescription(
                    "ACTk ObscuredCheatingDetector flags memory editors poking protected values.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Catches Cheat Engine style value edits."));
            // Keeps a protected copy of the player's health. By the description, a change that
            // does not come from a real game event is reverted and then reported.
            HealthTamperProtection = f.Bind(
                "6. AntiCheat",
                "HealthTamperProtection",
                true,
                new ConfigDescription(
                    "Your health is mirrored in an ACTk ObscuredFloat; edits outside real game events are reverted and reported.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Stops god-mode memory edits."));
            // Host-side check. MaxOnFootSpeed below sets its speed limit, and
            // MaxViolationsBeforeAction its tolerance.
            ServerMovementValidation = f.Bind(
                "6. AntiCheat",
                "ServerMovementValidation",
                true,
                new ConfigDescription(
                    "Host checks every client's movement speed and teleports.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Stops speed/teleport hacks."));
            // In m/s. At the default of 18, covering 20 m in one second counts as a violation and
            // 15 m does not.
            MaxOnFootSpeed = f.Bind(
                "6. AntiCheat",
                "MaxOnFootSpeed",
                18f,
                new ConfigDescription(
                    "Maximum believable on-foot speed (m/s) before a movement violation is counted.\n"
                    + "Range: 5.0 to 100.0. Default: 18.0.\n"
                    + "GAMER TIP: Raise for mods with jetpacks or super-sprint.",
                new AcceptableValueRange<float>(5f, 100f)));
            // One shared count across bad hits, speed and reports. At the default of 12, the
            // Action entry below is applied when a player's twelfth violation is counted.
            MaxViolationsBeforeAction = f.Bind(
                "6. AntiCheat",
                "MaxViolationsBeforeAction",
                12,
                new ConfigDescription(
                    "Violations (bad hits, speed, reports) before the Action is taken.\n"
                    + "Range: 1 to 200. Default: 12.\n"
                    + "GAMER TIP: Lower = stricter, higher = more forgiving to lag.",
                new AcceptableValueRange<int>(1, 200)));
            // Three words decide the outcome: LogOnly only records it, Kick removes the player,
            // and Ban also stores the SteamID in the file named in the tip. The default is Kick.
            Action = f.Bind(
                "6. AntiCheat",
                "Action",
                "Kick",
                new ConfigDescription(
                    "What the host does when a player reaches the violation limit.\n"
                    + "Allowed: LogOnly, Kick, Ban. Default: Kick.\n"
                    + "GAMER TIP: Ban also stores the SteamID in BepInEx/config/ValsaVan_bans.txt.",
                new AcceptableValueList<string>(new string[] { "LogOnly", "Kick", "Ban" })));

            // Switches the in-game text chat on or off in both lobbies and matches; the key and
            // layout entries below only matter while it is on.
            EnableChat = f.Bind(
                "7. Chat",
                "EnableChat",
                true,
                new ConfigDescription(
                    "Enables the Ultimate Chat Box chat in lobbies and matches.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Turn off if you only use voice chat."));
            // A KeyCode default, written to the file by its enum name, such as U. The description
            // says a clash with the game's controls moves the key at runtime, so the stored value
            // can change without the user editing it.
            ChatKey = f.Bind(
                "7. Chat",
                "ChatKey",
                KeyCode.U,
                new ConfigDescription(
                    "Opens chat to everyone (Enter sends, Esc cancels). The chat is hidden until you press a chat key. ValsaVan never uses a key Ravenfield uses: a collision with your game controls moves this key to a free one automatically (logged + shown).\n"
                    + "Any Unity KeyCode name. Default: U.\n"
                    + "GAMER TIP: Any free Unity KeyCode name, e.g. U, H, K, O."));
            // Same rules as ChatKey: stored by KeyCode name, defaulting to J, and moved by other
            // code when it clashes with game controls.
            TeamChatKey = f.Bind(
                "7. Chat",
                "TeamChatKey",
                KeyCode.J,
                new ConfigDescription(
                    "Opens chat to your team only. ValsaVan never uses a key Ravenfield uses: a collision with your game controls moves this key to a free one automatically (logged + shown).\n"
                    + "Any Unity KeyCode name. Default: J.\n"
                    + "GAMER TIP: Any free Unity KeyCode name."));
            // The description lists keys that type no text, but Bind attaches no
            // AcceptableValueList. Any KeyCode, including letter keys, is therefore accepted and
            // stored; the list is guidance only.
            ChatSendKey = f.Bind(
                "7. Chat",
                "ChatSendKey",
                KeyCode.Tab,
                new ConfigDescription(
                    "Sends the message you are typing. Must be a key that types no text (Tab, Return, KeypadEnter, Insert, PageUp, PageDown, Pause, F1-F15). Ravenfield ignores the keyboard while you type, so the game's own use of this key (Tab = scoreboard) does not trigger. You can also click the arrow button in the chat bar.\n"
                    + "Any Unity KeyCode name. Default: Tab.\n"
                    + "GAMER TIP: Tab is one finger from WASD; Enter is optional (see ChatEnterSends)."));
            // Off by default because Enter is the game's Open Loadout key. ChatSendKey and the
            // arrow button send messages either way.
            ChatEnterSends = f.Bind(
                "7. Chat",
                "ChatEnterSends",
                false,
                new ConfigDescription(
                    "Also send with Enter. Off by default: Enter is Ravenfield's Open Loadout key, so ValsaVan sends with the send key or the arrow button instead.\n"
                    + "true/false. Default: False.\n"
                    + "GAMER TIP: Turn on if you prefer Enter."));
            // On by default so the arrow send button can be clicked. Per the description, the game
            // locks the cursor again when chat closes.
            ChatShowCursor = f.Bind(
                "7. Chat",
                "ChatShowCursor",
                true,
                new ConfigDescription(
                    "Shows the mouse cursor while you type (mouse look pauses anyway) so the arrow send button can be clicked; the game locks it again when the chat closes.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Turn off to keep the cursor hidden while typing."));
            // A percentage of free space, not of the whole screen. By the description's rule, on a
            // 1920-pixel-wide screen with a 600-pixel chat box the free span is 1320 pixels, so
            // the default of 2 places the box about 26 pixels from the left edge.
            ChatPositionX = f.Bind(
                "7. Chat",
                "ChatPositionX",
                2,
                new ConfigDescription(
                    "Horizontal chat position as a percentage of the free screen space: 0 = left edge, 50 = centred, 100 = right edge (PREFERENCES has one-click presets).\n"
                    + "Range: 0 to 100. Default: 2.\n"
                    + "GAMER TIP: Move the chat away from parts of the HUD you care about.",
                new AcceptableValueRange<int>(0, 100)));
            // Measured from the bottom: 0 is the bottom edge and 100 the top. With 1080 pixels of
            // height and a 300-pixel box, the free span is 780 pixels, and the default of 18 lifts
            // the box about 140 pixels.
            ChatPositionY = f.Bind(
                "7. Chat",
                "ChatPositionY",
                18,
                new ConfigDescription(
                    "Vertical chat position as a percentage of the free screen space: 0 = bottom edge, 100 = top edge.\n"
                    + "Range: 0 to 100. Default: 18.\n"
                    + "GAMER TIP: Raise it if it covers your weapon or health HUD.",
                new AcceptableValueRange<int>(0, 100)));
            // On the description's scale, 10 equals the screen's short side. On a 1920×1080 screen
            // the default of 5 gives a box 540 pixels wide and, being half as tall, 270 pixels
            // high. The floor of 2 gives 216 by 108.
            ChatSize = f.Bind(
                "7. Chat",
                "ChatSize",
                5f,
                new ConfigDescription(
                    "Chat box size on Ultimate Chat Box's own scale: 10 = the full length of the screen's short side (the box is half as tall as it is wide).\n"
                    + "Range: 2.0 to 10.0. Default: 5.0.\n"
                    + "GAMER TIP: Bigger = more message history visible while you type.",
                new AcceptableValueRange<float>(2f, 10f)));
            // 0 means no popup at all, not a zero-second popup. At the default of 10, every
            // received message, the sender's own included, shows the chat for 10 seconds.
            ChatMessagePopupSeconds = f.Bind(
                "7. Chat",
                "ChatMessagePopupSeconds",
                10,
                new ConfigDescription(
                    "When anyone sends a chat message, the chat window pops up for everyone who receives it (the sender included) for this many seconds. 0 = the chat only appears when you open it with a chat key. (New key in 1.1.5 so existing configs get the 10 s default.)\n"
                    + "Range: 0 to 60. Default: 10.\n"
                    + "GAMER TIP: 5-15 s is enough to read a line; 0 for a clean screen.",
                new AcceptableValueRange<int>(0, 60)));
            // Characters per message. At the default of 160, a message can be at most 160
            // characters long; the floor is 16 and the ceiling 500.
            MaxMessageLength = f.Bind(
                "7. Chat",
                "MaxMessageLength",
                160,
                new ConfigDescription(
                    "Maximum characters per message.\n"
                    + "Range: 16 to 500. Default: 160.\n"
                    + "GAMER TIP: Shorter = less spam.",
                new AcceptableValueRange<int>(16, 500)));
            // Lines shown at once. The range keeps at least 2 and at most 20 on screen.
            ChatVisibleLines = f.Bind(
                "7. Chat",
                "ChatVisibleLines",
                8,
                new ConfigDescription(
                    "How many chat lines are visible at once.\n"
                    + "Range: 2 to 20. Default: 8.\n"
                    + "GAMER TIP: More lines = more history on screen, more screen space used.",
                new AcceptableValueRange<int>(2, 20)));
            // Pixels at 1080p. By the description, the size scales with resolution together with
            // the box and is applied as soon as it changes.
            ChatFontSize = f.Bind(
                "7. Chat",
                "ChatFontSize",
                18,
                new ConfigDescription(
                    "Chat text size in pixels at 1080p; it scales with your resolution together with the chat box, and applies immediately.\n"
                    + "Range: 10 to 40. Default: 18.\n"
                    + "GAMER TIP: Raise it if you want bigger text on any screen.",
                new AcceptableValueRange<int>(10, 40)));
            // A per-player budget over 10 seconds. At the default of 6, that averages one message
            // about every 1.7 seconds, and per the description the host drops any extras.
            AntiSpamMessagesPer10s = f.Bind(
                "7. Chat",
                "AntiSpamMessagesPer10s",
                6,
                new ConfigDescription(
                    "Messages a player may send per 10 seconds; extras are dropped by the host.\n"
                    + "Range: 1 to 50. Default: 6.\n"
                    + "GAMER TIP: Lower to silence spammers.",
                new AcceptableValueRange<int>(1, 50)));

            // In hertz. At the default of 7, the shared slow-update step runs about every 1000 / 7
            // ≈ 143 ms. The range spans once per second up to 30 times per second.
            SlowUpdateHz = f.Bind(
                "8. Coroutines",
                "SlowUpdateHz",
                7f,
                new ConfigDescription(
                    "MEC Pro SlowUpdate segment frequency used for lobby pings, anti-cheat sweeps and UI refresh.\n"
                    + "Range: 1.0 to 30.0. Default: 7.0.\n"
                    + "GAMER TIP: Higher = UI and pings update faster, tiny CPU cost.",
                new AcceptableValueRange<float>(1f, 30f)));
            // At the default of 5 Hz, the lobby and player lists refresh every 200 ms. This is set
            // separately from SlowUpdateHz above.
            UiRefreshHz = f.Bind(
                "8. Coroutines",
                "UiRefreshHz",
                5f,
                new ConfigDescription(
                    "How often per second the lobby/player list UI refreshes.\n"
                    + "Range: 1.0 to 30.0. Default: 5.0.\n"
                    + "GAMER TIP: Higher = snappier lists.",
                new AcceptableValueRange<float>(1f, 30f)));

            // Defaults to Insert, stored by KeyCode name. Like the chat keys, the description says
            // it is moved when it clashes with game controls.
            NetStatsKey = f.Bind(
                "9. Interface",
                "NetStatsKey",
                KeyCode.Insert,
                new ConfigDescription(
                    "Toggles the network statistics overlay. ValsaVan never uses a key Ravenfield uses: a collision with your game controls moves this key to a free one automatically (logged + shown).\n"
                    + "Any Unity KeyCode name. Default: Insert.\n"
                    + "GAMER TIP: Any free Unity KeyCode name."));
            // Held rather than toggled, unlike NetStatsKey: the description says the player list
            // shows only while the key is down.
            PlayerListKey = f.Bind(
                "9. Interface",
                "PlayerListKey",
                KeyCode.P,
                new ConfigDescription(
                    "Hold to show the online player list with pings. ValsaVan never uses a key Ravenfield uses: a collision with your game controls moves this key to a free one automatically (logged + shown).\n"
                    + "Any Unity KeyCode name. Default: P.\n"
                    + "GAMER TIP: Any free Unity KeyCode name."));
            // Off by default. When on, the overlay that NetStatsKey toggles starts out visible in
            // matches.
            ShowNetStatsOnStart = f.Bind(
                "9. Interface",
                "ShowNetStatsOnStart",
                false,
                new ConfigDescription(
                    "Show the network statistics overlay automatically in matches.\n"
                    + "true/false. Default: False.\n"
                    + "GAMER TIP: Handy for hosts watching bandwidth."));
            // On by default. When on, the window opens for a lobby whose map or mods are not
            // installed, listing each missing item.
            WorkshopWindow = f.Bind(
                "9. Interface",
                "WorkshopWindow",
                true,
                new ConfigDescription(
                    "Show the Steam Workshop window when a lobby you pick in the server browser, or join, uses a map or mods you don't have: each item with a direct Workshop link, one-click GET (subscribe + download right away) and live download progress.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Leave it on: one click gets everything you're missing."));
            // A multiplier from 0.5 to 2.0. At the default of 1.0, overlays are drawn at their
            // base size; at 2.0 they are twice as large.
            OverlayScale = f.Bind(
                "9. Interface",
                "OverlayScale",
                1f,
                new ConfigDescription(
                    "Scale of ValsaVan's in-game overlays.\n"
                    + "Range: 0.5 to 2.0. Default: 1.0.\n"
                    + "GAMER TIP: Raise on 4K, lower on small screens.",
                new AcceptableValueRange<float>(0.5f, 2f)));
            // Covers other human players only, not bots. NameTagMaxDistance below hides tags
            // beyond a set range.
            ShowNameTags = f.Bind(
                "9. Interface",
                "ShowNameTags",
                true,
                new ConfigDescription(
                    "Floating name tags above other human players (team-coloured).\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Easier to tell friends from bots."));
            // In metres. At the default of 250, a player 300 m away shows no tag. The 10 m floor
            // means tags can never be hidden at every distance.
            NameTagMaxDistance = f.Bind(
                "9. Interface",
                "NameTagMaxDistance",
                250f,
                new ConfigDescription(
                    "Name tags are hidden beyond this distance (metres).\n"
                    + "Range: 10.0 to 2000.0. Default: 250.0.\n"
                    + "GAMER TIP: Lower = less clutter.",
                new AcceptableValueRange<float>(10f, 2000f)));
            // Off disables voting as a whole. MapAndMode holds two separate ballots, while
            // Combined lists map-and-mode pairs on one ballot. The default is MapAndMode.
            DefaultVoteWhat = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVoteWhat",
                "MapAndMode",
                new ConfigDescription(
                    "What players vote on: Map, Mode (game mode), MapAndMode (two ballots, chosen independently) or Combined (map + mode pairs on one ballot). Off disables voting.\n"
                    + "Allowed: Off, Map, Mode, MapAndMode, Combined. Default: MapAndMode.\n"
                    + "GAMER TIP: MapAndMode gives players the most say.",
                new AcceptableValueList<string>(new string[] { "Off", "Map", "Mode", "MapAndMode", "Combined" })));
            // Allows the host to start a vote from the lobby's VOTE tab; DefaultVoteAutoStart
            // decides what happens after such a vote ends.
            DefaultVoteInLobby = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVoteInLobby",
                true,
                new ConfigDescription(
                    "Allow the host to start a vote from the lobby (VOTE tab > START VOTE).\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Let the lobby pick the first map."));
            // The description says this vote runs after either team wins, in every mode, and
            // replaces AUTO NEXT MAP while on. If nobody votes, the next map-cycle map loads.
            DefaultVoteAtMatchEnd = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVoteAtMatchEnd",
                true,
                new ConfigDescription(
                    "Start a vote automatically when a match ends - either team wins, so after a victory or a defeat, in every game mode; the winner loads for everyone (replaces AUTO NEXT MAP while on). If nobody votes, the next map in your MAP CYCLE loads.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: The classic end-of-round map vote."));
            // Applies to lobby votes only. When on, the match starts 5 seconds after the vote
            // closes; that delay is fixed text, not a setting.
            DefaultVoteAutoStart = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVoteAutoStart",
                false,
                new ConfigDescription(
                    "Start the match automatically 5 s after a lobby vote ends.\n"
                    + "true/false. Default: False.\n"
                    + "GAMER TIP: Hands-free lobbies."));
            // Seconds a vote stays open. The 15-second runoff cap in the description is fixed text
            // and is not tied to this value, so at the default of 30 a runoff still lasts at most
            // 15 s.
            DefaultVoteSeconds = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVoteSeconds",
                30,
                new ConfigDescription(
                    "How long a vote stays open (a runoff lasts at most 15 s).\n"
                    + "Range: 10 to 180. Default: 30.\n"
                    + "GAMER TIP: 20-40 s works well.",
                new AcceptableValueRange<int>(10, 180)));
            // Real map options per vote; RANDOM MAP, PLAY AGAIN and KEEP PLAYING are added on top.
            // With 5 choices plus all three extras, a ballot could list 8 lines.
            DefaultVoteMapChoices = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVoteMapChoices",
                5,
                new ConfigDescription(
                    "Maps offered per vote (plus the RANDOM MAP / PLAY AGAIN / KEEP PLAYING options).\n"
                    + "Range: 2 to 9. Default: 5.\n"
                    + "GAMER TIP: 5 keeps the list readable.",
                new AcceptableValueRange<int>(2, 9)));
            // Mode options on the mode ballot. The ceiling of 8 sits above the six official modes
            // the tip names.
            DefaultVoteModeChoices = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVoteModeChoices",
                3,
                new ConfigDescription(
                    "Game modes offered on the mode ballot.\n"
                    + "Range: 2 to 8. Default: 3.\n"
                    + "GAMER TIP: Official modes: Battle, Domination, Haunted, Point Match, Skirmish, Spec Ops.",
                new AcceptableValueRange<int>(2, 8)));
            // Draws the offered maps from one of four pools. The description says maps hidden from
            // Instant Action are never offered, whichever pool is chosen.
            DefaultVotePool = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVotePool",
                "AllMaps",
                new ConfigDescription(
                    "Which maps votes draw from: every Instant Action map, only built-in, only installed custom maps, or only your MAP CYCLE. Maps hidden from Instant Action are never offered (same rule as the game's map picker).\n"
                    + "Allowed: AllMaps, BuiltIn, Custom, MapCycle. Default: AllMaps.\n"
                    + "GAMER TIP: MapCycle = curated votes.",
                new AcceptableValueList<string>(new string[] { "AllMaps", "BuiltIn", "Custom", "MapCycle" })));
            // The order applies after nominations, which are offered first. LeastPlayed picks at
            // random among maps played equally often, and CycleOrder takes the next maps in the
            // cycle.
            DefaultVotePick = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVotePick",
                "LeastPlayed",
                new ConfigDescription(
                    "How the offered maps are chosen after nominations: least played first (random among equals), fully random, or the next maps in your cycle.\n"
                    + "Allowed: LeastPlayed, Random, CycleOrder. Default: LeastPlayed.\n"
                    + "GAMER TIP: LeastPlayed spreads play across every map.",
                new AcceptableValueList<string>(new string[] { "LeastPlayed", "Random", "CycleOrder" })));
            // A count of recent maps to leave out, on top of the current map, which is always left
            // out. At the default of 2, the last three maps played are missing from a vote, apart
            // from PLAY AGAIN.
            DefaultVoteSkipRecent = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVoteSkipRecent",
                2,
                new ConfigDescription(
                    "Recently played maps left out of votes (the current map is always left out; it can come back only as PLAY AGAIN).\n"
                    + "Range: 0 to 5. Default: 2.\n"
                    + "GAMER TIP: Stops the same maps repeating.",
                new AcceptableValueRange<int>(0, 5)));
            // Adds one RANDOM MAP option, which resolves to a pool map that was not among the
            // listed choices.
            DefaultVoteRandomOption = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVoteRandomOption",
                true,
                new ConfigDescription(
                    "Add a RANDOM MAP option (a pool map that was not listed).\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Fun for mixed lobbies."));
            // Applies to end-of-match votes only. It is the one way the current map can come back,
            // given the rule in DefaultVoteSkipRecent.
            DefaultVotePlayAgain = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVotePlayAgain",
                true,
                new ConfigDescription(
                    "Add PLAY AGAIN (the map just played) to end-of-match votes.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Good maps deserve a rematch."));
            // Runoff runs once and then falls back to random. HostDecides waits 20 seconds and
            // then falls back to random. A vote with no ballots at all is not a tie and goes to
            // the map cycle, as the description explains.
            DefaultVoteTieBreak = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVoteTieBreak",
                "Runoff",
                new ConfigDescription(
                    "Tie-break: a quick runoff between the tied options (once; then random), random, the host picks (20 s, then random) or the first listed option. No votes at all is not a tie: the next MAP CYCLE map loads (without a cycle list: the first listed real map with FirstListed, otherwise a random real map).\n"
                    + "Allowed: Runoff, Random, HostDecides, FirstListed. Default: Runoff.\n"
                    + "GAMER TIP: Runoff is the fairest.",
                new AcceptableValueList<string>(new string[] { "Runoff", "Random", "HostDecides", "FirstListed" })));
            // Closes a vote early once everyone has voted. When votes cannot be changed, it also
            // closes once no remaining ballot could change the result.
            DefaultVoteEndEarly = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVoteEndEarly",
                true,
                new ConfigDescription(
                    "Close the vote as soon as everyone has voted (or, when votes cannot be changed, as soon as the result can no longer change).\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Saves waiting."));
            // When off, a player's first vote is final, which also activates the earlier-close
            // rule described under DefaultVoteEndEarly.
            DefaultVoteChangeVote = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVoteChangeVote",
                true,
                new ConfigDescription(
                    "Players may change their vote until it closes.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Turn off for one-shot votes."));
            // When off, vote counts are hidden until the vote closes.
            DefaultVoteLiveResults = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVoteLiveResults",
                true,
                new ConfigDescription(
                    "Show the vote counts while voting (off = revealed when the vote closes).\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Hidden results avoid bandwagons."));
            // Maps per player, 0 to 3, and 0 switches nominations off. With 8 players at the
            // default of 1, up to 8 nominated maps are offered before the pick order fills the
            // rest.
            DefaultVoteNominations = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVoteNominations",
                1,
                new ConfigDescription(
                    "Maps each player may nominate for the next vote (VOTE tab > NOMINATE or !nominate <map> [mode]). Nominated maps are offered first. 0 = off.\n"
                    + "Range: 0 to 3. Default: 1.\n"
                    + "GAMER TIP: 1 per player keeps it fair.",
                new AcceptableValueRange<int>(0, 3)));
            // Enables mid-match map-change requests. DefaultVoteRtvPercent, RtvDelay and
            // RtvChangeNow below tune them.
            DefaultVoteRtv = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVoteRtv",
                true,
                new ConfigDescription(
                    "Rock the vote: during a match players can ask for a map change (VOTE window or !rtv); enough requests start a vote with a KEEP PLAYING option.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Lets players skip a map nobody enjoys."));
            // The description rounds up with a minimum of 1. 60 % of 8 players is 4.8, so 5
            // requests are needed; 60 % of 3 is 1.8, so 2 are needed. The minimum matters when the
            // count would otherwise be 0.
            DefaultVoteRtvPercent = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVoteRtvPercent",
                60,
                new ConfigDescription(
                    "Share of players needed to start a rock-the-vote (rounded up, at least 1).\n"
                    + "Range: 10 to 100. Default: 60.\n"
                    + "GAMER TIP: 50-66 % is typical.",
                new AcceptableValueRange<int>(10, 100)));
            // Seconds from match start. The 900-second ceiling is 15 minutes, and 0 opens
            // rock-the-vote right away.
            DefaultVoteRtvDelay = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVoteRtvDelay",
                60,
                new ConfigDescription(
                    "Seconds after a match starts before rock the vote opens.\n"
                    + "Range: 0 to 900. Default: 60.\n"
                    + "GAMER TIP: Give every map a fair chance.",
                new AcceptableValueRange<int>(0, 900)));
            // When off, a winning rock-the-vote result waits until the current match ends instead
            // of loading right away.
            DefaultVoteRtvChangeNow = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVoteRtvChangeNow",
                true,
                new ConfigDescription(
                    "A rock-the-vote result loads right away (off = when the current match ends).\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Off is gentler for long matches."));
            // When on, each player's game checks the offered maps. Options some player has not
            // installed are marked and cannot win.
            DefaultVoteOnlyShared = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVoteOnlyShared",
                true,
                new ConfigDescription(
                    "Options some players do not have installed are marked and cannot win (every player's game checks the offered maps).\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Keeps everyone in the next match."));
            // Off by default because maps with their own built-in game mode may ignore the voted
            // mode.
            DefaultVoteScriptedMaps = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVoteScriptedMaps",
                false,
                new ConfigDescription(
                    "Include scripted maps (maps that bring their own game mode, metaData.hasBuiltInGameMode) in votes.\n"
                    + "true/false. Default: False.\n"
                    + "GAMER TIP: Scripted maps may ignore the voted mode."));
            // A comma-separated list. Mode names such as "Point Match" contain spaces, so the text
            // has to be split on commas only, as in the tip's example "Battle,Domination,Point
            // Match".
            DefaultVoteModes = f.Bind(
                "10. Voting (host defaults)",
                "DefaultVoteModes",
                "",
                new ConfigDescription(
                    "Game modes allowed in votes, comma separated (empty = all). Edited on HOST GAME > VOTING.\n"
                    + "Free text. Default: .\n"
                    + "GAMER TIP: e.g. Battle,Domination,Point Match"));

            // A per-player switch, separate from the host's DefaultVoiceChat rule. When off, this
            // player neither sends nor hears voice, whatever the host allows.
            VoiceChat = f.Bind(
                "11. Voice",
                "VoiceChat",
                true,
                new ConfigDescription(
                    "Voice chat for you. When off you neither send nor hear voice.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Talk to your squad!"));
            // PushToTalk needs a talk key held down, ToggleToTalk flips on each press, and OpenMic
            // sends whenever the input is louder than VoiceOpenMicDb. The default is PushToTalk.
            VoiceMode = f.Bind(
                "11. Voice",
                "VoiceMode",
                "PushToTalk",
                new ConfigDescription(
                    "PushToTalk: hold the push-to-talk key (or the team radio key) to talk. ToggleToTalk: press a talk key once to start talking and again to stop. OpenMic: you are sent whenever your voice is louder than VoiceOpenMicDb.\n"
                    + "Allowed: PushToTalk, ToggleToTalk, OpenMic. Default: PushToTalk.\n"
                    + "GAMER TIP: Toggle saves your finger on long call-outs.",
                new AcceptableValueList<string>(new string[] { "PushToTalk", "ToggleToTalk", "OpenMic" })));
            // Stored by KeyCode name with a default of H. The description says it is moved to a
            // free key at startup if the game uses it.
            VoicePushToTalkKey = f.Bind(
                "11. Voice",
                "VoicePushToTalkKey",
                KeyCode.H,
                new ConfigDescription(
                    "Hold to talk to players near you (and on your vehicle's intercom). If Ravenfield uses the key, ValsaVan moves it to a free key at startup.\n"
                    + "Any Unity KeyCode name. Default: H.\n"
                    + "GAMER TIP: H is free in Ravenfield's default controls."));
            // BackQuote is the KeyCode name of the key above Tab. Per the description, radio only
            // reaches the team when the host's team-radio rule allows it.
            VoiceRadioKey = f.Bind(
                "11. Voice",
                "VoiceRadioKey",
                KeyCode.BackQuote,
                new ConfigDescription(
                    "Hold to talk on the team radio: your whole team hears you anywhere on the map (when the host allows it).\n"
                    + "Any Unity KeyCode name. Default: BackQuote.\n"
                    + "GAMER TIP: BackQuote is the key above Tab."));
            // dBFS is decibels relative to full scale, so amplitude = 10^(dB / 20). The default of
            // −40 is 0.01 of full scale, the floor of −70 about 0.0003 and the ceiling of −10
            // about 0.32. A lower number lets quieter speech through.
            VoiceOpenMicDb = f.Bind(
                "11. Voice",
                "VoiceOpenMicDb",
                -40f,
                new ConfigDescription(
                    "Open mic only: how loud (dBFS) your voice must be to be sent. Lower = more sensitive.\n"
                    + "Range: -70.0 to -10.0. Default: -40.0.\n"
                    + "GAMER TIP: Watch YOUR MIC in PREFERENCES > VOICE CHAT SETTINGS.",
                new AcceptableValueRange<float>(-70f, -10f)));
            // A multiplier where 1.0 is 100 %. 0 mutes other voices and 3.0 is 300 %; the four
            // per-channel volumes below apply on top of it.
            VoiceVolume = f.Bind(
                "11. Voice",
                "VoiceVolume",
                1f,
                new ConfigDescription(
                    "Volume of other players' voices (1.0 = 100 %).\n"
                    + "Range: 0.0 to 3.0. Default: 1.0.\n"
                    + "GAMER TIP: Crank it for loud battles.",
                new AcceptableValueRange<float>(0f, 3f)));
            // Full radio processing applies to team radio, and the vehicle intercom gets only a
            // slight version of it.
            VoiceRadioEffects = f.Bind(
                "11. Voice",
                "VoiceRadioEffects",
                true,
                new ConfigDescription(
                    "Team radio sounds like a radio (band-limited, crackle, squelch); the vehicle intercom slightly.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Pure immersion."));
            // When on, walls and terrain between a speaker and the listener make the voice quieter
            // and muffled.
            VoiceOcclusion = f.Bind(
                "11. Voice",
                "VoiceOcclusion",
                true,
                new ConfigDescription(
                    "Voices behind walls and terrain sound muffled and quieter.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Hear where people really are."));
            // The description gives the priority order: radio, vehicle and lobby voices first,
            // then the nearest speakers. At the default of 8, the ninth-nearest proximity speaker
            // is not heard.
            VoiceMaxHeard = f.Bind(
                "11. Voice",
                "VoiceMaxHeard",
                8,
                new ConfigDescription(
                    "Most voices you hear at once: radio, vehicle and lobby voices first, then the nearest.\n"
                    + "Range: 1 to 32. Default: 8.\n"
                    + "GAMER TIP: Fewer = clearer in big fights.",
                new AcceptableValueRange<int>(1, 32)));
            // Buffer length in milliseconds. At the default of 80, incoming voice is held about 80
            // ms before playing; 400 is the most smoothing, with the most delay.
            VoiceJitterMs = f.Bind(
                "11. Voice",
                "VoiceJitterMs",
                80,
                new ConfigDescription(
                    "Voice buffer: higher smooths bad connections, lower reduces delay.\n"
                    + "Range: 20 to 400. Default: 80.\n"
                    + "GAMER TIP: 80 ms suits most connections.",
                new AcceptableValueRange<int>(20, 400)));
            // Controls the list of current speakers on the right and this player's microphone
            // state. VoiceMicHud separately controls the indicator above the ammo panel.
            VoiceSpeakingHud = f.Bind(
                "11. Voice",
                "VoiceSpeakingHud",
                true,
                new ConfigDescription(
                    "Show who is talking on the right of the screen and your own microphone state.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Know who is calling the shots."));
            // In milliseconds and 0 by default. At 200, talking continues 200 ms after the talk
            // key is released, on top of the short tail that Steam records itself.
            VoiceReleaseDelayMs = f.Bind(
                "11. Voice",
                "VoiceReleaseDelayMs",
                0,
                new ConfigDescription(
                    "Keep talking this long after you release (or switch off) a talk key. Steam itself also records a short moment after release.\n"
                    + "Range: 0 to 1000. Default: 0.\n"
                    + "GAMER TIP: 150-300 ms stops clipped last words.",
                new AcceptableValueRange<int>(0, 1000)));
            // Played only for the local player when the microphone opens or closes with a talk
            // key. Off is the default, so OpenMic users hear no sound from it.
            VoiceTalkSounds = f.Bind(
                "11. Voice",
                "VoiceTalkSounds",
                "Off",
                new ConfigDescription(
                    "A sound only you hear when your microphone opens and closes with a talk key: Click = a short tick, Beep = a radio-style tone.\n"
                    + "Allowed: Off, Click, Beep. Default: Off.\n"
                    + "GAMER TIP: Beep feels like a real radio.",
                new AcceptableValueList<string>(new string[] { "Off", "Click", "Beep" })));
            // A per-channel volume from 0 to 2 for proximity voices and dead players' voices,
            // applied on top of VoiceVolume.
            VoiceNearbyVolume = f.Bind(
                "11. Voice",
                "VoiceNearbyVolume",
                1f,
                new ConfigDescription(
                    "Your volume for nearby (proximity) voices and dead players' voices, on top of VoiceVolume (1.0 = 100 %).\n"
                    + "Range: 0.0 to 2.0. Default: 1.0.\n"
                    + "GAMER TIP: Turn nearby chatter down, keep the radio loud.",
                new AcceptableValueRange<float>(0f, 2f)));
            // Sets the team radio level on its own, so radio can stay loud while nearby chatter is
            // turned down.
            VoiceRadioVolume = f.Bind(
                "11. Voice",
                "VoiceRadioVolume",
                1f,
                new ConfigDescription(
                    "Your volume for team radio voices, on top of VoiceVolume.\n"
                    + "Range: 0.0 to 2.0. Default: 1.0.\n"
                    + "GAMER TIP: Orders over the radio, loud and clear.",
                new AcceptableValueRange<float>(0f, 2f)));
            // Covers only the intercom of the player's own vehicle.
            VoiceIntercomVolume = f.Bind(
                "11. Voice",
                "VoiceIntercomVolume",
                1f,
                new ConfigDescription(
                    "Your volume for your vehicle's intercom, on top of VoiceVolume.\n"
                    + "Range: 0.0 to 2.0. Default: 1.0.\n"
                    + "GAMER TIP: Hear your gunner over the engine.",
                new AcceptableValueRange<float>(0f, 2f)));
            // Applies only in the pre-match lobby, so lobby talk can be quieter than voices in
            // battle.
            VoiceLobbyVolume = f.Bind(
                "11. Voice",
                "VoiceLobbyVolume",
                1f,
                new ConfigDescription(
                    "Your volume for voices in the pre-match lobby, on top of VoiceVolume.\n"
                    + "Range: 0.0 to 2.0. Default: 1.0.\n"
                    + "GAMER TIP: Quiet the lobby, loud in battle.",
                new AcceptableValueRange<float>(0f, 2f)));
            // When off, nearby voices play centred, but the description says distance and walls
            // still change them.
            VoiceDirection3D = f.Bind(
                "11. Voice",
                "VoiceDirection3D",
                true,
                new ConfigDescription(
                    "Nearby voices come from the talker's direction (left / right, quieter and darker behind you). Off = centred; distance and walls still apply.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Off helps with one-ear headphones."));
            // A local filter. It can only remove enemy voices the host's DefaultEnemiesHearVoice
            // rule already sends; it cannot add any.
            VoiceHearEnemies = f.Bind(
                "11. Voice",
                "VoiceHearEnemies",
                true,
                new ConfigDescription(
                    "Hear the other team's nearby voices when the host lets enemies hear each other. Off = only your own team's voices (on your PC).\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Off = no trash talk from the enemy."));
            // Also a local filter, applied after the host's DefaultDeadPlayers rule decides who
            // receives dead players' voices.
            VoiceHearDead = f.Bind(
                "11. Voice",
                "VoiceHearDead",
                true,
                new ConfigDescription(
                    "Hear dead players' voices when the host's rules send them to you.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Off = only the living."));
            // Filters to Steam friends only. The player's own sounds, such as VoiceTalkSounds,
            // still play.
            VoiceFriendsOnly = f.Bind(
                "11. Voice",
                "VoiceFriendsOnly",
                false,
                new ConfigDescription(
                    "Hear only players who are your Steam friends (your own sounds still play).\n"
                    + "true/false. Default: False.\n"
                    + "GAMER TIP: Private squad with strangers around."));
            // On by default. Steam's Ignored relationship marks players this user has blocked, and
            // their voices are then never played.
            VoiceMuteSteamBlocked = f.Bind(
                "11. Voice",
                "VoiceMuteSteamBlocked",
                true,
                new ConfigDescription(
                    "Never hear players you blocked on Steam (Steam's relationship 'Ignored': you blocked them from comments and chat).\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Blocked stays blocked."));
            // The in-match microphone indicator above the ammo panel, separate from the right-side
            // speaker list that VoiceSpeakingHud controls.
            VoiceMicHud = f.Bind(
                "11. Voice",
                "VoiceMicHud",
                true,
                new ConfigDescription(
                    "Show your microphone state (talking / radio / mic on / open mic, level meter) above the ammo panel in a match.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Always know when you are live."));
            // Adds the ((.)) mark to a speaking player's name tag. It only shows where name tags
            // are shown, which depends on ShowNameTags and NameTagMaxDistance.
            VoiceNameTagMarks = f.Bind(
                "11. Voice",
                "VoiceNameTagMarks",
                true,
                new ConfigDescription(
                    "Show ((.)) on name tags while that player talks.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Spot the talker at a glance."));

            // Per the description, this switch only decides whether killcams appear on this
            // player's screen when the host's MODE OPTIONS already allow them.
            KillcamShow = f.Bind(
                "12. Killcam & spawning",
                "KillcamShow",
                true,
                new ConfigDescription(
                    "Show killcams (and the final killcam) on your screen when the host's MODE OPTIONS allow them.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Learn where that sniper was."));
            // Used only when the host leaves the camera choice to players. KillersEyes is the
            // default, and the list allows exactly three views.
            KillcamView = f.Bind(
                "12. Killcam & spawning",
                "KillcamView",
                "KillersEyes",
                new ConfigDescription(
                    "Your killcam camera when the host leaves the choice to players: through the killer's eyes, over the killer's shoulder, or a cinematic side view of killer and victim.\n"
                    + "Allowed: KillersEyes, Shoulder, Cinematic. Default: KillersEyes.\n"
                    + "GAMER TIP: Killer's eyes shows exactly what they saw.",
                new AcceptableValueList<string>(new string[] { "KillersEyes", "Shoulder", "Cinematic" })));
            // Backspace by default. The description explains why Fire is never used: the game
            // already respawns a dead player on Fire.
            KillcamSkipKey = f.Bind(
                "12. Killcam & spawning",
                "KillcamSkipKey",
                KeyCode.Backspace,
                new ConfigDescription(
                    "Skip the killcam (when the host allows skipping). Ravenfield respawns you with Fire while you are dead, so Fire never skips.\n"
                    + "Any Unity KeyCode name. Default: Backspace.\n"
                    + "GAMER TIP: Backspace is free in Ravenfield's controls."));
            // Hides or shows the killcam side panel and progress bar; the replay itself still
            // plays.
            KillcamHud = f.Bind(
                "12. Killcam & spawning",
                "KillcamHud",
                true,
                new ConfigDescription(
                    "Show the killcam panel on the right (KILLCAM, the killer, weapon, distance, health, camera) and the progress bar.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Off for clean cinematic replays."));
            // Samples per second. At the default of 20, each recorded soldier or vehicle gets one
            // sample every 50 ms. At 10 there is one every 100 ms, which halves the samples kept.
            KillcamRecordFps = f.Bind(
                "12. Killcam & spawning",
                "KillcamRecordFps",
                20,
                new ConfigDescription(
                    "How many times per second soldiers and vehicles are recorded for killcams (smoother replays cost a little more CPU and memory).\n"
                    + "Range: 10 to 30. Default: 20.\n"
                    + "GAMER TIP: 20 is smooth; 10 saves CPU in huge battles.",
                new AcceptableValueRange<int>(10, 30)));
            // A distance in whole metres from the local player. At the default of 800, a soldier
            // 900 m away keeps its last recorded pose in replays.
            KillcamRecordRange = f.Bind(
                "12. Killcam & spawning",
                "KillcamRecordRange",
                800,
                new ConfigDescription(
                    "Soldiers farther than this from you are not posed in the recording (in killcams they keep their last recorded pose).\n"
                    + "Range: 100 to 5000. Default: 800.\n"
                    + "GAMER TIP: Raise it if long-range snipers kill you.",
                new AcceptableValueRange<int>(100, 5000)));
            // 0 keeps the game's default culling. At the default of 250, unseen AI soldiers within
            // 250 m stay animated while recording, which costs extra CPU.
            KillcamAnimateRange = f.Bind(
                "12. Killcam & spawning",
                "KillcamAnimateRange",
                250,
                new ConfigDescription(
                    "Ravenfield stops animating AI soldiers nobody can see; within this distance ValsaVan keeps them animating while recording, so killcams never show frozen killers (0 = the game's default, no extra CPU).\n"
                    + "Range: 0 to 2000. Default: 250.\n"
                    + "GAMER TIP: Lower it if big bot battles stutter.",
                new AcceptableValueRange<int>(0, 2000)));
            // When on, deploy is pressed automatically after the host's auto-spawn delay. When
            // off, the player always deploys by hand.
            AutoSpawnUse = f.Bind(
                "12. Killcam & spawning",
                "AutoSpawnUse",
                true,
                new ConfigDescription(
                    "Follow the host's AUTO SPAWN (MODE OPTIONS > SPAWNING): ValsaVan presses DEPLOY for you after the host's delay. Off = you always deploy yourself.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Off to pick your loadout every time."));
            // Distance in metres from either the killer or the victim. At the default of 150, a
            // soldier 140 m from the victim appears in the replay even if 500 m from the killer.
            KillcamGhostRange = f.Bind(
                "12. Killcam & spawning",
                "KillcamGhostRange",
                150,
                new ConfigDescription(
                    "Soldiers and vehicles this close to the killer or the victim appear in the killcam (farther ones are left out; each one shown costs a little when the killcam starts).\n"
                    + "Range: 25 to 2000. Default: 150.\n"
                    + "GAMER TIP: Raise it for long-range fights; lower it if killcams hitch on start.",
                new AcceptableValueRange<int>(25, 2000)));
            // When on, world sounds are silenced during a killcam, but per the description voice
            // chat keeps playing.
            KillcamMuteWorld = f.Bind(
                "12. Killcam & spawning",
                "KillcamMuteWorld",
                true,
                new ConfigDescription(
                    "Silence the live battle (gunfire, explosions) while a killcam plays; voice chat keeps playing.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Off to keep hearing the fight around your body."));

            // The default comes from LanCore.DefaultPort, while the description's 48780 is fixed
            // text kept in step by hand. The range begins at 1024, above the well-known ports 0 to
            // 1023, and ends at 65535, the largest UDP port number.
            LanPort = f.Bind(
                "13. LAN",
                "LanPort",
                LanCore.DefaultPort,
                new ConfigDescription(
                    "UDP port LAN games use (hosting, joining and discovery). Every player on the LAN game needs the same port; allow Ravenfield through your firewall on private networks.\n"
                    + "Range: 1024 to 65535. Default: 48780.\n"
                    + "GAMER TIP: Change only if another program uses 48780.",
                new AcceptableValueRange<int>(1024, 65535)));
            // Off means IPv4 only. Turning it on adds IPv6 alongside IPv4 rather than replacing
            // it.
            LanIPv6 = f.Bind(
                "13. LAN",
                "LanIPv6",
                false,
                new ConfigDescription(
                    "Also use IPv6 for LAN games (dual stack). Off = IPv4 only, which every network supports.\n"
                    + "true/false. Default: False.\n"
                    + "GAMER TIP: Turn on for IPv6-only networks."));
            // Seconds without any packet. At the default of 10, a connection silent for 11 seconds
            // counts as lost; 3 to 60 is the allowed span.
            LanTimeoutSeconds = f.Bind(
                "13. LAN",
                "LanTimeoutSeconds",
                10,
                new ConfigDescription(
                    "Seconds without any packet before a LAN connection counts as lost.\n"
                    + "Range: 3 to 60. Default: 10.\n"
                    + "GAMER TIP: Raise it on unreliable Wi-Fi.",
                new AcceptableValueRange<int>(3, 60)));
            // A single free-text string that holds up to 8 recent addresses, newest first. Other
            // code fills it in, so it changes without the user editing the file.
            LanRecent = f.Bind(
                "13. LAN",
                "LanRecent",
                "",
                new ConfigDescription(
                    "Addresses you joined with DIRECT CONNECT (most recent first, up to 8). The server browser also probes these directly, so games on other subnets or VPNs still show up.\n"
                    + "Free text. Default: .\n"
                    + "GAMER TIP: Filled in automatically."));

            // The section string "11. Voting (personal)" differs from "11. Voice", so BepInEx
            // keeps it as a separate section even though both start with 11. Renaming either
            // string moves the stored keys to a new section.
            VoteKey = f.Bind(
                "11. Voting (personal)",
                "VoteKey",
                KeyCode.K,
                new ConfigDescription(
                    "Opens the vote window during a match (click an option to vote; Esc or this key closes it). ValsaVan never uses a key Ravenfield uses: a collision moves it automatically.\n"
                    + "Any Unity KeyCode name. Default: K.\n"
                    + "GAMER TIP: Any free Unity KeyCode name."));
            // Opens the lobby's VOTE tab or the match-end vote window on its own. In the middle of
            // a match only the banner appears, so this switch does not affect rock-the-vote votes
            // there.
            VoteAutoOpen = f.Bind(
                "11. Voting (personal)",
                "VoteAutoOpen",
                true,
                new ConfigDescription(
                    "Open the VOTE tab (lobby) or the vote window (match end) automatically when a vote starts. In the middle of a match only the banner appears.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Turn off to open votes yourself."));
            // Shows the in-match timer banner, with rock-the-vote progress. It is on by default,
            // and VoteAutoOpen still relies on it for mid-match votes.
            VoteBanner = f.Bind(
                "11. Voting (personal)",
                "VoteBanner",
                true,
                new ConfigDescription(
                    "Show a small banner with the vote timer (and rock-the-vote progress) during a match.\n"
                    + "true/false. Default: True.\n"
                    + "GAMER TIP: Turn off for a clean screen."));
        }
    }
}
