// Stand-in for the host game's own classes: ActorManager, which keeps the level's actors, vehicles and spawn
// points, creates the bots and runs the capture points.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Soldiers are assembled here from empty GameObjects, with an eye or camera transform and a bare
/// three-bone rig, and no character mesh is loaded. Spawn points exist only as whatever array is
/// assigned to spawnPoints.
/// </summary>
public class ActorManager : MonoBehaviour
{
    public static ActorManager instance;

    public List<Actor> actors = new List<Actor>();
    public List<Vehicle> vehicles = new List<Vehicle>();
    public Actor player;
    public SpawnPoint[] spawnPoints = new SpawnPoint[0];

    internal float captureSpeed = 1f;
    int _nextIndex;

    void Awake() => instance = this;

    void Update()
    {
        if (GameManager.instance.ingame && !GameManager.gameOver) UpdateCaptureStatus();
    }

    public void Register(Actor actor)
    {
        actor.actorIndex = _nextIndex++;
        actors.Add(actor);
    }

    public void RegisterVehicle(Vehicle vehicle) => vehicles.Add(vehicle);

    public void UpdateCaptureStatus()
    {
        foreach (SpawnPoint sp in spawnPoints)
            if (sp is CapturePoint cp) cp.UpdateCapture(Time.deltaTime * 0.1f * captureSpeed, actors);
    }

    public void CreateDefaultAiActors()
    {
        int[] count = GameManager.Parameters.actorCount;
        InitializeAiActors(count[0], count[1]);
    }

    public Dictionary<int, List<Actor>> InitializeAiActors(int team0Count, int team1Count)
    {
        var byTeam = new Dictionary<int, List<Actor>> { { 0, new List<Actor>() }, { 1, new List<Actor>() } };
        for (int i = 0; i < team0Count; i++) byTeam[0].Add(CreateAIActor(0));
        for (int i = 0; i < team1Count; i++) byTeam[1].Add(CreateAIActor(1));
        return byTeam;
    }

    // A dead bot, waiting for a spawn wave. Bot skill 0 mixes the three levels; 1-3 is Noob, Medium, Pro.
    public Actor CreateAIActor(int team)
    {
        bool halloween = GameManager.Parameters != null && GameManager.Parameters.halloween;
        Actor a = NewActor((halloween ? "Skeleton " : "Bot ") + (_nextIndex + 1), team);
        a.aiControlled = true;
        var eye = new GameObject("Eye");
        eye.transform.SetParent(a.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        var c = a.gameObject.AddComponent<AiActorController>();
        c.actor = a;
        c.eyeTransform = eye.transform;
        int skill = GameManager.Parameters != null ? GameManager.Parameters.botSkill : 0;
        c.skill = (AiActorController.SkillLevel)(skill > 0 ? Mathf.Clamp(skill - 1, 0, 2) : a.actorIndex % 3);
        a.controller = c;
        return a;
    }

    // The local player: a first-person camera under a PlayerFpParent at eye height.
    internal Actor CreatePlayer(int team)
    {
        Actor a = NewActor("Player", team);
        var fp = new GameObject("First Person");
        fp.transform.SetParent(a.transform, false);
        fp.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        fp.AddComponent<PlayerFpParent>();
        var cam = new GameObject("Camera");
        cam.tag = "MainCamera";
        cam.transform.SetParent(fp.transform, false);
        var c = a.gameObject.AddComponent<FpsActorController>();
        c.actor = a;
        c.fpCamera = cam.AddComponent<Camera>();
        a.controller = c;
        player = a;
        return a;
    }

    Actor NewActor(string name, int team)
    {
        var go = new GameObject(name);
        Actor a = go.AddComponent<Actor>();
        a.team = team;
        go.AddComponent<ActiveRaggy>().Build(a);
        Register(a);
        return a;
    }

    public static bool TeamHasAnySpawnPoint(int team) => SpawnPointsOf(team).Count > 0;

    internal static List<SpawnPoint> SpawnPointsOf(int team)
    {
        var list = new List<SpawnPoint>();
        foreach (SpawnPoint sp in instance.spawnPoints)
            if (sp != null && sp.owner == team) list.Add(sp);
        return list;
    }

    internal void ClearLevel()
    {
        actors.Clear();
        vehicles.Clear();
        player = null;
        spawnPoints = new SpawnPoint[0];
        captureSpeed = 1f;
        _nextIndex = 0;
    }
}
