// Stand-in for the host game's own classes: GameManager, which loads levels and returns to the menu, and
// GameStandIn, the stand-in's own entry point for the host program.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandardAssets.Characters.FirstPerson;

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public static bool gameOver;

    internal bool ingame;
    float gameStartTime;
    GameModeInfo[] _modes;
    MapEntryData _map;
    GameModeParameters _parameters;

    internal static GameModeParameters Parameters => instance._parameters;
    internal static bool NightMode => instance._parameters != null && instance._parameters.nightMode;
    internal static bool AllWeapons => instance._parameters != null && instance._parameters.allWeapons;

    void Awake()
    {
        instance = this;
        _modes = GameModeBase.BuiltInModes();
    }

    // Escape on the victory screen goes back to the menu.
    void Update()
    {
        if (ingame && gameOver && Input.GetKeyDown(KeyCode.Escape)) ReturnToMenu();
    }

    public static IEnumerable<GameModeInfo> AvailableGameModes() => instance._modes;

    public static GameModeInfo GetDefaultGameMode() => instance._modes[0];

    public static bool IsInMainMenu() => instance != null && !instance.ingame;

    // Returns whether the state is known (the game is running); ingame tells whether a level is being played.
    public static bool IsIngame(out bool ingame)
    {
        ingame = instance != null && instance.ingame;
        return instance != null;
    }

    public static int PlayerTeam() => LocalPlayer.actor != null ? LocalPlayer.actor.team : 0;

    public static Camera GetMainCamera()
    {
        FpsActorController fps = FpsActorController.instance;
        return fps != null ? fps.GetActiveCamera() : Camera.main;
    }

    public float ElapsedGameTime() => Time.time - gameStartTime;

    // Stand-in-only: loads a plain level for the map and starts the match (what the game's level loading does).
    public static void StartLevel(MapEntryData map, GameModeParameters parameters)
    {
        instance.Unload();
        instance._map = map;
        instance._parameters = parameters;
        SceneManager.LoadScene(map.GetName());
        instance.BuildLevel(map, parameters);
        StartGame();
    }

    public static void StartGame()
    {
        instance.ingame = true;
        instance.gameStartTime = Time.time;
        GameModeBase.activeGameMode.StartRound();
    }

    public static void PauseGame()
    {
        Time.timeScale = 0f;
        MouseLook.paused = true;
    }

    internal static void ResumeGame()
    {
        Time.timeScale = 1f;
        MouseLook.paused = false;
    }

    public static void RestartLevel()
    {
        if (instance._map != null) StartLevel(instance._map, instance._parameters);
    }

    public static void ReturnToMenu()
    {
        instance.Unload();
        SceneManager.LoadScene("Main Menu");
        GameStandIn.ShowMainMenu();
    }

    void Unload()
    {
        ingame = false;
        gameOver = false;
        ResumeGame();
        ActorManager.instance.ClearLevel();
        GameModeBase.activeGameMode = null;
        LocalPlayer.actor = null;
        LocalPlayer.squad = null;
    }

    // Two team bases at the ends of the field, the map's capture points in a line between them, vehicle
    // spawners beside the bases, the HUD screens, the mode, the player, the bots. They spawn once the round runs.
    void BuildLevel(MapEntryData map, GameModeParameters p)
    {
        MenuUi.EnsureEventSystem();
        float half = map.size * 0.5f;
        var points = new List<SpawnPoint>();
        for (int team = 0; team < 2; team++)
        {
            float x = team == 0 ? -half : half;
            SpawnPoint b = Place<SpawnPoint>(team == 0 ? "Eagle Base" : "Raven Base", new Vector3(x, 0f, 0f), team == 0 ? 90f : -90f);
            b.owner = team;
            points.Add(b);
        }
        for (int i = 0; i < map.capturePoints; i++)
        {
            float x = Mathf.Lerp(-half, half, (i + 1f) / (map.capturePoints + 1f));
            points.Add(Place<CapturePoint>("Point " + (char)('A' + i), new Vector3(x, 0f, 0f), 0f));
        }
        ActorManager.instance.spawnPoints = points.ToArray();
        for (int i = 0; i < map.vehicleSpawners; i++)
        {
            float x = i % 2 == 0 ? -half + 8f : half - 8f;
            VehicleSpawner s = Place<VehicleSpawner>("Vehicle Spawner " + (i + 1), new Vector3(x, 0f, 12f), i % 2 == 0 ? 90f : -90f);
            s.prefab = ModManager.instance.vehiclePrefab;
        }

        GameObject hud = MenuUi.Canvas("HUD");
        LoadoutUi.Build(hud.transform);
        IngameMenuUi.Build(hud.transform);
        VictoryUi.Build(hud.transform);

        var mode = (GameModeBase)new GameObject("Game Mode").AddComponent(p.gameMode.modeType);
        GameModeBase.activeGameMode = mode;
        mode.Setup(p);

        Actor player = ActorManager.instance.CreatePlayer(Mathf.Clamp(p.playerTeam, 0, 1));
        LocalPlayer.actor = player;
        LocalPlayer.squad = new Squad();
        LocalPlayer.squad.AddMember(player);
        ActorManager.instance.CreateDefaultAiActors();
        foreach (Actor a in ActorManager.instance.actors)
            if (a.aiControlled && a.team == player.team && LocalPlayer.squad.members.Count < 3) LocalPlayer.squad.AddMember(a);

        foreach (VehicleSpawner s in FindObjectsOfType<VehicleSpawner>()) s.SpawnVehicle(s.prefab);
    }

    static T Place<T>(string name, Vector3 position, float yaw) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
        return go.AddComponent<T>();
    }
}

// Stand-in-only: what the game's executable does at start-up, for the host program and the tests.
public static class GameStandIn
{
    // Creates the game's persistent objects (call once, after EngineLoop.Boot and before loading plug-ins).
    public static void Boot()
    {
        var root = new GameObject("Game");
        Object.DontDestroyOnLoad(root);
        root.AddComponent<GameManager>();
        root.AddComponent<ActorManager>();
        root.AddComponent<WeaponManager>();
        root.AddComponent<ModManager>();
        SteelInput.Initialize();
    }

    // Shows the main menu, as the game does once its plug-ins are loaded (and GameManager.ReturnToMenu does later).
    public static void ShowMainMenu() => new GameObject("Main Menu").AddComponent<MainMenu>();

    // The local player's soldier, or null outside a level.
    public static Actor Player => LocalPlayer.actor;
}
