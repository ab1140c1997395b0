/*
 * Defines the match-setup records exchanged over the wire: rotation entries, typed mode options,
 * room settings, launch details and player roster entries. Each has Write(PWriter) and a static
 * Read(ref PReader) that reads fields in the same order, and Read of nested records shares the
 * caller's reader by ref so the position carries through. Write clamps or caps several values to
 * fit their wire size. Clone methods copy records so an edited copy does not alter the source.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValsaVan.Net;

/// <summary>
/// One rotation slot; Write and Read must keep the field order Map, Mode, Night, Workshop,
/// ModTitle.
/// </summary>
public sealed class CycleEntry
{
    public string Map = "";
    public string Mode = "";
    public bool Night;
    public ulong Workshop;
    public string ModTitle = "";
    public CycleEntry Clone() => (CycleEntry)MemberwiseClone();
    public void Write(PWriter w) { w.Str(Map, 256); w.Str(Mode, 128); w.Bool(Night); w.U64(Workshop); w.Str(ModTitle, 128); }
    public static CycleEntry Read(ref PReader r) => new() { Map = r.Str(), Mode = r.Str(), Night = r.Bool(), Workshop = r.U64(), ModTitle = r.Str() };
}

// A chosen mode's own option.
public sealed class ModeOpt
{
    public string Id = "";
    public byte Type;          // 1 int, 2 float, 3 time, 4 string, 5 bool, 6 species
    public string S = "";
    public float F;            // float or time option
    public int I;              // int or species option
    public bool B;
    public ModeOpt Clone() => (ModeOpt)MemberwiseClone();
    /// <summary>
    /// The payload after Id and Type depends on Type: int for 1 and 6, float for 2 and 3, bool for
    /// 5, string for 4; any other type writes nothing more, and Read then reads nothing more, so
    /// both sides stay aligned.
    /// </summary>
    public void Write(PWriter w)
    {
        w.Str(Id, 128); w.U8(Type);
        switch (Type) { case 1: case 6: w.I32(I); break; case 2: case 3: w.F32(F); break; case 5: w.Bool(B); break; case 4: w.Str(S, 256); break; }
    }
    public static ModeOpt Read(ref PReader r)
    {
        var o = new ModeOpt { Id = r.Str(), Type = r.U8() };
        switch (o.Type) { case 1: case 6: o.I = r.I32(); break; case 2: case 3: o.F = r.F32(); break; case 5: o.B = r.Bool(); break; case 4: o.S = r.Str(); break; }
        return o;
    }
}

public sealed class MatchSettings
{
    public string LobbyName = "ValsaVan match";
    public string MapName = "";
    public string ModeName = "";
    public int MaxPlayers = 8;
    public int Bots0 = 20;
    public int Bots1 = 20;
    public int Respawn = 5;
    public int GameLength = 1;
    public bool Night;
    // Only whether a password is set goes over the wire.
    public string PasswordHash = "";
    public Visibility Vis;
    // Voice options for the whole room.
    public bool VoiceOn = true;
    public bool VoiceRadio = true;
    public bool VoiceEnemies = true;
    public bool VoiceLobby = true;
    public int VoiceRange = 60;     // metres
    public int VoiceDead = 1;       // 0 off, 1 lobby only, 2 everywhere
    public bool AutoStartReady = false;
    public bool RequireReady = false;
    public bool AllowJip = true;
    public bool AutoBalance = true;
    public bool TeamSwitch = true;
    public bool AllWeapons = false;
    public int AutoNext = 15;
    public bool UseCycle = false;
    public int CycleIndex = 0;
    public List<CycleEntry> Cycle = new();
    public VoteRules Vote = new();
    public int BotSkill = 0;
    public int MaxPing = 0;     // 0 off

    // Every chosen mode's own options, keyed by mode.
    public Dictionary<string, List<ModeOpt>> ModeOptions = new();
    /// <summary>
    /// Returns the stored list, so edits change these settings; a null or unknown mode gets a fresh
    /// empty list that is not stored, so edits to it are lost.
    /// </summary>
    public List<ModeOpt> OptionsFor(string mode)
    {
        return mode != null && ModeOptions.TryGetValue(mode, out var l) ? l : new();
    }

    /// <summary>
    /// MemberwiseClone shares reference fields, so Vote, Cycle and ModeOptions are rebuilt from
    /// copies of their items; without this, editing the copy's rotation or options would change the
    /// original.
    /// </summary>
    public MatchSettings Clone()
    {
        var m = (MatchSettings)MemberwiseClone();
        m.Vote = Vote.Clone();
        m.Cycle = new List<CycleEntry>();
        foreach (var c in Cycle) m.Cycle.Add(c.Clone());
        m.ModeOptions = new Dictionary<string, List<ModeOpt>>();
        foreach (var kv in ModeOptions)
        {
            var l = new List<ModeOpt>();
            foreach (var o in kv.Value) l.Add(o.Clone());
            m.ModeOptions[kv.Key] = l;
        }
        return m;
    }

    public void Write(PWriter w)
    {
        w.Str(LobbyName, 128); w.Str(MapName, 256); w.Str(ModeName, 128);
        // These go as one byte each, so each is expected within 0..255.
        w.U8((byte)MaxPlayers); w.U8((byte)Bots0); w.U8((byte)Bots1);
        w.U8((byte)Respawn); w.U8((byte)GameLength);
        w.Bool(Night); w.U8((byte)Vis);
        w.Bool(!string.IsNullOrEmpty(PasswordHash));
        w.Bool(AllowJip); w.Bool(AutoBalance); w.Bool(TeamSwitch);
        w.Bool(RequireReady); w.Bool(AllWeapons); w.Bool(UseCycle);
        w.U8((byte)BotSkill); w.U16((ushort)Mathf.Clamp(MaxPing, 0, 65535));
        w.U8((byte)Mathf.Clamp(AutoNext, 0, 255));
        // The rotation is capped at 512: a 600-entry list sends count 512 and only its first 512
        // entries, keeping the count and payload in step.
        w.U16((ushort)Mathf.Clamp(CycleIndex, 0, 65535)); w.U16((ushort)Mathf.Min(Cycle.Count, 512));
        for (int i = 0; i < Cycle.Count && i < 512; i++) Cycle[i].Write(w);
        Vote.Write(w);
        // Clamping changes out-of-range values: a VoiceRange of 5 arrives as 10, and 2000 arrives
        // as 1000.
        w.Bool(VoiceOn); w.U16((ushort)Mathf.Clamp(VoiceRange, 10, 1000));
        w.Bool(VoiceRadio); w.U8((byte)Mathf.Clamp(VoiceDead, 0, 2));
        w.Bool(VoiceEnemies); w.Bool(VoiceLobby);
    }

    /// <summary>
    /// Reads fields in exactly Write's order; a change to one must be mirrored in the other, or
    /// every later field is misread.
    /// </summary>
    public static MatchSettings Read(ref PReader r)
    {
        var m = new MatchSettings
        {
            LobbyName = r.Str(), MapName = r.Str(), ModeName = r.Str(),
            MaxPlayers = r.U8(), Bots0 = r.U8(), Bots1 = r.U8(),
            Respawn = r.U8(), GameLength = r.U8(),
            Night = r.Bool(), Vis = (Visibility)r.U8()
        };
        // Only the flag arrives, so the hash is replaced by the text "set", which signals just
        // that a password exists.
        m.PasswordHash = r.Bool() ? "set" : "";
        m.AllowJip = r.Bool(); m.AutoBalance = r.Bool(); m.TeamSwitch = r.Bool();
        m.RequireReady = r.Bool(); m.AllWeapons = r.Bool(); m.UseCycle = r.Bool();
        m.BotSkill = r.U8(); m.MaxPing = r.U16();
        m.AutoNext = r.U8();
        m.CycleIndex = r.U16();
        int n = r.U16();
        for (int i = 0; i < n; i++) m.Cycle.Add(CycleEntry.Read(ref r));
        m.Vote = VoteRules.Read(ref r);
        m.VoiceOn = r.Bool(); m.VoiceRange = r.U16(); m.VoiceRadio = r.Bool();
        m.VoiceDead = r.U8(); m.VoiceEnemies = r.Bool(); m.VoiceLobby = r.Bool();
        return m;
    }
}

public sealed class LaunchInfo
{
    public string Map = "";
    public string Mode = "";
    public string ModTitle = "";
    public bool Night;
    public ulong Workshop;
    public List<ModeOpt> Options = new();   // what the chosen mode asked for
    /// <summary>
    /// Write skips this field, so an instance built by Read keeps -1.
    /// </summary>
    public int CycleIndex = -1;

    public void Write(PWriter w)
    {
        w.Str(Map, 256); w.Str(Mode, 128); w.Bool(Night); w.U64(Workshop); w.Str(ModTitle, 128);
        // The 16-bit count tells Read's loop how many options follow.
        w.U16((ushort)Options.Count);
        foreach (var o in Options) o.Write(w);
    }

    public static LaunchInfo Read(ref PReader r)
    {
        var li = new LaunchInfo { Map = r.Str(), Mode = r.Str(), Night = r.Bool(), Workshop = r.U64(), ModTitle = r.Str() };
        int n = r.U16();
        for (int i = 0; i < n; i++) li.Options.Add(ModeOpt.Read(ref r));
        return li;
    }
}

/// <summary>
/// One player's roster entry; Write sends identity, team, readiness, ping, actor and voice fields,
/// while ReadyWindowStart, Violations and the fields below stay local.
/// </summary>
public sealed class RvPlayer
{
    public int Conn;
    public ulong Steam;
    public string Name = "";
    public byte Team;
    public bool Ready;
    public float ReadyWindowStart = -100f;
    public int Ping;
    public ushort ActorId;
    public bool Loaded;
    public bool VoiceMuted;
    public int Violations;

    // Server-side state, never read from the wire.
    public float ChatWindowStart;
    public int ChatCount;
    public float LastHitWindow;
    public int HitsInWindow;
    public bool NeedsState;
    public float HighPingSince;
    public int ReadyToggles;
    public readonly Dictionary<int, float> SnapAcc = new();
    public readonly Dictionary<ushort, int> VehSent = new();
    public float SnapTokens;

    /// <summary>
    /// Zeroes the token count and empties both maps in place, since the readonly dictionaries
    /// cannot be replaced.
    /// </summary>
    public void ResetSnapshotState()
    {
        SnapTokens = 0;
        SnapAcc.Clear();
        VehSent.Clear();
    }

    public void Write(PWriter w)
    {
        w.I32(Conn); w.U64(Steam); w.Str(Name, 64);
        // Ping is clamped to 0..65535 to fit its 16-bit slot.
        w.U8(Team); w.Bool(Ready); w.U16((ushort)Mathf.Clamp(Ping, 0, 65535));
        w.U16(ActorId); w.Bool(Loaded); w.Bool(VoiceMuted);
    }

    public static RvPlayer Read(ref PReader r) => new()
    {
        Conn = r.I32(), Steam = r.U64(), Name = r.Str(),
        Team = r.U8(), Ready = r.Bool(), Ping = r.U16(),
        ActorId = r.U16(), Loaded = r.Bool(), VoiceMuted = r.Bool()
    };
}
