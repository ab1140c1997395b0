// Stand-in for the host game's own classes: game modes and their rules, spawn and capture points. Every mode
// has a round clock (scaled by the match length) and wave respawns every respawn time; Point Match scores held
// points, Spec Ops ends when the player or every defender is down, Spook Ops is a run of undead waves.
using System;
using System.Collections.Generic;
using Ravenfield.Configuration;
using Ravenfield.Mutator.Configuration;
using UnityEngine;

public class GameModeInfo
{
    public string name;
    public GameModeConfiguration configuration;
    internal Type modeType;
}

public class GameModeConfiguration
{
    public readonly List<SortableConfigurationField> fields = new List<SortableConfigurationField>();

    public IEnumerable<SortableConfigurationField> GetAllFields() => fields;

    public T Get<T>(string id) where T : SortableConfigurationField => fields.Find(f => f.id == id) as T;
}

// Stand-in-only: what GameManager.StartLevel is handed to start a match.
public class GameModeParameters
{
    public GameModeInfo gameMode;
    public int[] actorCount = new int[2];   // bots per team
    public int respawnTime = 10;            // seconds between spawn waves
    public int gameLength = 1;              // 0 short, 1 normal, 2 long, 3 longest
    public int botSkill;                    // 0 mixed, 1 Noob, 2 Medium, 3 Pro
    public bool nightMode;
    public bool allWeapons;
    public bool halloween;                  // the bots rise as skeletons
    public int playerTeam;                  // the local player's team, 0 or 1
}

public class SpawnPoint : MonoBehaviour
{
    public int owner = -1;

    public virtual Vector3 GetSpawnPosition()
    {
        Vector3 p = transform.position;
        return new Vector3(p.x + UnityEngine.Random.Range(-4f, 4f), 0f, p.z + UnityEngine.Random.Range(-4f, 4f));
    }

    // A team's base is behind the line; held capture points are on it.
    public virtual bool IsFrontLine() => false;
}

public class CapturePoint : SpawnPoint
{
    public float radius = 12f;
    public float control;            // 0..1, how firmly the owner (or the pending owner) holds it
    public int pendingOwner = -1;
    public int dominantTeam = -1;
    public bool isContested;

    public override bool IsFrontLine() => owner >= 0;

    public virtual void SetOwner(int team)
    {
        owner = team;
        pendingOwner = team;
        control = team >= 0 ? 1f : 0f;
    }

    // The team with more living soldiers in the radius drains the holder's control to neutral, then builds its own.
    internal void UpdateCapture(float step, List<Actor> actors)
    {
        int n0 = 0, n1 = 0;
        foreach (Actor a in actors)
        {
            if (a == null || a.dead || (a.Position() - transform.position).sqrMagnitude > radius * radius) continue;
            if (a.team == 0) n0++; else if (a.team == 1) n1++;
        }
        isContested = n0 > 0 && n1 > 0;
        dominantTeam = n0 > n1 ? 0 : n1 > n0 ? 1 : -1;
        if (dominantTeam < 0) return;
        int holder = owner >= 0 ? owner : pendingOwner;
        if (holder == dominantTeam || holder < 0)
        {
            pendingOwner = dominantTeam;
            control = Mathf.Min(1f, control + step);
            if (control >= 1f && owner != dominantTeam) SetOwner(dominantTeam);
            return;
        }
        control -= step;
        if (control > 0f) return;
        control = 0f;
        if (owner >= 0) SetOwner(-1);
        pendingOwner = dominantTeam;
    }
}

public abstract class GameModeBase : MonoBehaviour
{
    public static GameModeBase activeGameMode;

    const float MinDeadTime = 6f;
    static readonly float[] LengthScale = { 0.5f, 1f, 2f, 4f };

    public bool allowDefaultRespawn = true;
    float startTime;
    float nextWaveTime;
    bool opening;
    protected float roundLength;   // seconds; 0 means no clock
    protected GameModeParameters parameters;
    protected GameModeConfiguration configuration;

    protected virtual float NormalRoundLength => 600f;

    internal virtual void Setup(GameModeParameters parameters)
    {
        this.parameters = parameters;
        configuration = parameters.gameMode.configuration;
        roundLength = NormalRoundLength * LengthScale[Mathf.Clamp(parameters.gameLength, 0, LengthScale.Length - 1)];
    }

    internal virtual void StartRound()
    {
        startTime = Time.time;
        nextWaveTime = Time.time + Mathf.Max(1, parameters.respawnTime);
        opening = true;
    }

    // Everyone's first spawn comes on the round's first frame, once the game has started.
    protected void OpeningSpawn()
    {
        if (!opening) return;
        opening = false;
        ForceSpawnDeadActors();
    }

    public float ElapsedTime() => Time.time - startTime;

    protected virtual void Update()
    {
        if (GameManager.gameOver || !GameManager.instance.ingame) return;
        OpeningSpawn();
        if (roundLength > 0f && ElapsedTime() >= roundLength)
        {
            Win(TimeUpWinner());
            return;
        }
        if (allowDefaultRespawn && Time.time >= nextWaveTime)
        {
            nextWaveTime = Time.time + Mathf.Max(1, parameters.respawnTime);
            SpawnDeadActorsOfTeam(0, false);
            SpawnDeadActorsOfTeam(1, false);
        }
    }

    protected virtual int TimeUpWinner() => -1;

    // Where a bot heads when it sees no enemy: the nearest capture point its team does not hold.
    internal virtual bool Objective(Actor actor, out Vector3 destination)
    {
        destination = Vector3.zero;
        float best = float.MaxValue;
        foreach (SpawnPoint sp in ActorManager.instance.spawnPoints)
        {
            if (!(sp is CapturePoint) || sp.owner == actor.team) continue;
            float d = (sp.transform.position - actor.Position()).sqrMagnitude;
            if (d < best) { best = d; destination = sp.transform.position; }
        }
        return best < float.MaxValue;
    }

    protected virtual bool SpawnsInWaves(int team) => true;

    // Every dead actor of the team that is ready (and, unless ignoreDeadTime, dead for over MinDeadTime) spawns
    // at its controller's spawn point.
    public void SpawnDeadActorsOfTeam(int team, bool ignoreDeadTime)
    {
        if (!SpawnsInWaves(team)) return;
        foreach (Actor a in ActorManager.instance.actors.ToArray())
        {
            if (a == null || a.team != team || a.controller == null || !a.IsReadyToSpawn()) continue;
            if (!ignoreDeadTime && Time.time - a.deathTimestamp <= MinDeadTime) continue;
            SpawnPoint sp = a.controller.SelectedSpawnPoint();
            if (sp == null) continue;
            if (a.aiControlled) SpawnBotActor(a, sp);
            else
            {
                a.SpawnAt(sp.GetSpawnPosition(), sp.transform.rotation, null);
                if (a == LocalPlayer.actor) OnSquadSpawned(LocalPlayer.squad);
            }
        }
    }

    public void ForceSpawnDeadActors()
    {
        SpawnDeadActorsOfTeam(0, true);
        SpawnDeadActorsOfTeam(1, true);
    }

    public void SpawnBotActor(Actor actor, SpawnPoint spawnPoint)
    {
        actor.SpawnAt(spawnPoint.GetSpawnPosition(), spawnPoint.transform.rotation, null);
    }

    // Dead squad mates that are ready spawn beside their leader.
    public virtual void OnSquadSpawned(Squad squad)
    {
        Actor leader = squad != null ? squad.Leader : null;
        if (leader == null || leader.dead) return;
        for (int i = 1; i < squad.members.Count; i++)
        {
            Actor m = squad.members[i];
            if (m != null && m.aiControlled && m.IsReadyToSpawn())
                m.SpawnAt(leader.Position() + leader.transform.right * (2f * i), leader.transform.rotation, null);
        }
    }

    public virtual void Win(int winningTeam)
    {
        if (GameManager.gameOver) return;
        GameManager.gameOver = true;
        VictoryUi.EndGame(winningTeam);
    }

    protected static bool AnyAlive(int team)
    {
        foreach (Actor a in ActorManager.instance.actors)
            if (a != null && a.team == team && !a.dead) return true;
        return false;
    }

    internal static GameModeInfo[] BuiltInModes() => new[]
    {
        new GameModeInfo { name = "Point Match", modeType = typeof(PointMatch), configuration = PointMatch.Configuration() },
        new GameModeInfo { name = "Spec Ops", modeType = typeof(SpecOpsMode), configuration = new GameModeConfiguration() },
        new GameModeInfo { name = "Spook Ops", modeType = typeof(SpookOpsMode), configuration = SpookOpsMode.Configuration() },
    };
}

// Held capture points score for their team; the first team to the point limit wins, or the leader when time is up.
public class PointMatch : GameModeBase
{
    public int[] score = new int[2];
    public int pointLimit;
    float secondsPerPoint;
    float nextPointTime;
    internal string winText;

    internal static GameModeConfiguration Configuration()
    {
        var c = new GameModeConfiguration();
        c.fields.Add(new GameModeConfigurationField { id = "rules", displayName = "Rules", orderPriority = 0 });
        c.fields.Add(new IntegerConfigurationField { id = "pointLimit", displayName = "Point limit", orderPriority = 1, value = 300 });
        c.fields.Add(new RangeConfigurationField { id = "secondsPerPoint", displayName = "Seconds per point", orderPriority = 2,
            value = new RangeConfigurationField.FieldData { min = 1f, max = 10f, value = 2f, wholeNumbers = true } });
        c.fields.Add(new FloatConfigurationField { id = "captureSpeed", displayName = "Capture speed", orderPriority = 3, value = 1f });
        c.fields.Add(new DropdownConfigurationField { id = "startingPoints", displayName = "Starting points", orderPriority = 4,
            value = new DropdownConfigurationField.FieldData { index = 0, labels = new[] { "Neutral", "Split" } } });
        c.fields.Add(new BoolConfigurationField { id = "vehicles", displayName = "Vehicles", orderPriority = 5, value = true });
        c.fields.Add(new StringConfigurationField { id = "winText", displayName = "Victory text", orderPriority = 6, value = "{team} HOLDS THE FIELD" });
        return c;
    }

    internal override void Setup(GameModeParameters parameters)
    {
        base.Setup(parameters);
        pointLimit = configuration.Get<IntegerConfigurationField>("pointLimit").value;
        secondsPerPoint = configuration.Get<RangeConfigurationField>("secondsPerPoint").value.value;
        ActorManager.instance.captureSpeed = configuration.Get<FloatConfigurationField>("captureSpeed").value;
        winText = configuration.Get<StringConfigurationField>("winText").value;
        if (!configuration.Get<BoolConfigurationField>("vehicles").value)
            foreach (VehicleSpawner s in FindObjectsOfType<VehicleSpawner>()) DestroyImmediate(s.gameObject);
        if (configuration.Get<DropdownConfigurationField>("startingPoints").value.index == 1)
        {
            // Split: each team starts with the points on its half of the field.
            foreach (SpawnPoint sp in ActorManager.instance.spawnPoints)
                if (sp is CapturePoint cp && Mathf.Abs(cp.transform.position.x) > 1f) cp.SetOwner(cp.transform.position.x < 0f ? 0 : 1);
        }
    }

    internal override void StartRound()
    {
        base.StartRound();
        score = new int[2];
        nextPointTime = Time.time + secondsPerPoint;
    }

    protected override void Update()
    {
        base.Update();
        if (GameManager.gameOver || !GameManager.instance.ingame || Time.time < nextPointTime) return;
        nextPointTime = Time.time + secondsPerPoint;
        foreach (SpawnPoint sp in ActorManager.instance.spawnPoints)
            if (sp is CapturePoint && sp.owner >= 0) score[sp.owner]++;
        for (int t = 0; t < 2; t++)
            if (score[t] >= pointLimit) { Win(t); return; }
    }

    protected override int TimeUpWinner() => score[0] > score[1] ? 0 : score[1] > score[0] ? 1 : -1;
}

// The player's team attacks with no respawns: every defender down wins, the player down fails the mission.
public class SpecOpsMode : GameModeBase
{
    public int defendingTeam = 1;

    internal override void Setup(GameModeParameters parameters)
    {
        base.Setup(parameters);
        defendingTeam = 1 - parameters.playerTeam;
        allowDefaultRespawn = false;
    }

    protected override void Update()
    {
        base.Update();
        if (GameManager.gameOver || !GameManager.instance.ingame) return;
        if (ActorManager.instance.player.dead)
        {
            Win(defendingTeam);
            return;
        }
        if (!AnyAlive(defendingTeam)) Win(1 - defendingTeam);
    }
}

// Waves of undead (the other team's bots) attack; the player's team respawns at once. Surviving the last wave wins,
// the whole team down at once loses. Between waves Return starts the next wave early.
public class SpookOpsMode : GameModeBase
{
    public int wave;
    public int waves;
    bool gameWon;
    bool betweenWaves;
    float nextWaveStartTime;

    protected override float NormalRoundLength => 0f;

    internal static GameModeConfiguration Configuration()
    {
        var c = new GameModeConfiguration();
        c.fields.Add(new IntegerConfigurationField { id = "waves", displayName = "Waves", orderPriority = 0, value = 5 });
        return c;
    }

    int EnemyTeam => 1 - parameters.playerTeam;

    internal override void Setup(GameModeParameters parameters)
    {
        base.Setup(parameters);
        waves = Mathf.Max(1, configuration.Get<IntegerConfigurationField>("waves").value);
    }

    internal override void StartRound()
    {
        base.StartRound();
        wave = 0;
        gameWon = false;
        betweenWaves = true;
        nextWaveStartTime = Time.time + 5f;
    }

    protected override bool SpawnsInWaves(int team) => team != EnemyTeam;

    // The undead hunt the nearest living defender.
    internal override bool Objective(Actor actor, out Vector3 destination)
    {
        if (actor.team != EnemyTeam) return base.Objective(actor, out destination);
        destination = Vector3.zero;
        float best = float.MaxValue;
        foreach (Actor a in ActorManager.instance.actors)
        {
            if (a == null || a.dead || a.team == EnemyTeam) continue;
            float d = (a.Position() - actor.Position()).sqrMagnitude;
            if (d < best) { best = d; destination = a.Position(); }
        }
        return best < float.MaxValue;
    }

    protected override void Update()
    {
        if (GameManager.gameOver || !GameManager.instance.ingame) return;
        OpeningSpawn();
        if (!AnyAlive(parameters.playerTeam))
        {
            Win(EnemyTeam);
            return;
        }
        if (allowDefaultRespawn) SpawnDeadActorsOfTeam(parameters.playerTeam, true);
        if (betweenWaves)
        {
            if (Input.GetKeyDown(KeyCode.Return) || Time.time >= nextWaveStartTime) StartNextWave();
            return;
        }
        if (AnyAlive(EnemyTeam)) return;
        if (wave >= waves)
        {
            gameWon = true;
            EndGame();
            return;
        }
        betweenWaves = true;
        nextWaveStartTime = Time.time + 10f;
    }

    // Wave n brings 2n of the enemy team's dead bots (all of them at most).
    void StartNextWave()
    {
        wave++;
        betweenWaves = false;
        int left = wave * 2;
        List<SpawnPoint> points = ActorManager.SpawnPointsOf(EnemyTeam);
        foreach (Actor a in ActorManager.instance.actors.ToArray())
        {
            if (left == 0 || points.Count == 0) break;
            if (a == null || a.team != EnemyTeam || !a.aiControlled || !a.IsReadyToSpawn()) continue;
            SpawnBotActor(a, points[left % points.Count]);
            left--;
        }
    }

    void EndGame()
    {
        if (gameWon) Win(parameters.playerTeam);
    }
}
