// Stand-in for the host game's own classes: the main menu and the in-level screens (victory, loadout with the
// spawn-point minimap, in-game menu, kill camera) and the first-person camera parent. Screens are plain uGUI
// objects: a Text for each label and a Button (with its Image and Text child) for each action.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// UI building for the game's screens.
static class MenuUi
{
    static Font Font => Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

    internal static GameObject Canvas(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        go.AddComponent<CanvasScaler>();
        go.AddComponent<GraphicRaycaster>();
        return go;
    }

    internal static GameObject Panel(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        return go;
    }

    internal static Text Label(Transform parent, string name, string text)
    {
        var t = Panel(parent, name).AddComponent<Text>();
        t.font = Font;
        t.text = text;
        return t;
    }

    internal static Button Button(Transform parent, string name, string label, Action onClick)
    {
        GameObject go = Panel(parent, name);
        Image img = go.AddComponent<Image>();
        Button b = go.AddComponent<Button>();
        b.targetGraphic = img;
        b.onClick.AddListener(() => onClick());
        Label(go.transform, "Text", label);
        return b;
    }

    internal static void EnsureEventSystem()
    {
        if (EventSystem.current != null) return;
        var es = new GameObject("EventSystem");
        es.AddComponent<EventSystem>();
        es.AddComponent<StandaloneInputModule>();
    }
}

// Pages: 0 main, 1 instant action setup, 2 play (the Instant Action and Campaign tiles), 3 campaign.
// A new MainMenu (and its Awake) comes with every visit to the menu.
public class MainMenu : MonoBehaviour
{
    public GameObject play;
    GameObject[] pages;
    int page;

    static readonly int[] BackTo = { 0, 2, 0, 2 };
    int _map, _mode;
    Text _mapText, _modeText;

    void Awake()
    {
        MenuUi.EnsureEventSystem();
        GameObject canvas = MenuUi.Canvas("Main Menu Canvas");
        canvas.transform.SetParent(transform, false);
        Transform root = canvas.transform;

        GameObject main = MenuUi.Panel(root, "Main Page");
        MenuUi.Label(main.transform, "Title", "RAVENFIELD");
        MenuUi.Button(main.transform, "Play Button", "PLAY", () => OpenPageIndex(2));
        MenuUi.Button(main.transform, "Quit Button", "QUIT", Application.Quit);

        GameObject instant = MenuUi.Panel(root, "Instant Action Page");
        MenuUi.Label(instant.transform, "Title", "INSTANT ACTION");
        _mapText = MenuUi.Label(instant.transform, "Map", "");
        _modeText = MenuUi.Label(instant.transform, "Mode", "");
        MenuUi.Button(instant.transform, "Next Map Button", "NEXT MAP", () => { _map++; RefreshInstantAction(); });
        MenuUi.Button(instant.transform, "Next Mode Button", "NEXT MODE", () => { _mode++; RefreshInstantAction(); });
        MenuUi.Button(instant.transform, "Start Button", "START", StartInstantAction);
        MenuUi.Button(instant.transform, "Back Button", "BACK", GoBack);

        play = MenuUi.Panel(root, "Play Panel");
        GameObject panel = MenuUi.Panel(play.transform, "Panel");
        GameObject fitter = MenuUi.Panel(panel.transform, "Panel Fitter");
        fitter.AddComponent<AspectRatioFitter>().aspectRatio = 3f;
        Tile(fitter.transform, "Instant Action Button", "INSTANT ACTION", () => OpenPageIndex(1));
        Tile(fitter.transform, "Campaign Button", "CAMPAIGN", () => OpenPageIndex(3));
        MenuUi.Button(play.transform, "Back Button", "BACK", GoBack);

        GameObject campaign = MenuUi.Panel(root, "Campaign Page");
        MenuUi.Label(campaign.transform, "Title", "CAMPAIGN");
        MenuUi.Label(campaign.transform, "Info", "No campaign is installed.");
        MenuUi.Button(campaign.transform, "Back Button", "BACK", GoBack);

        pages = new[] { main, instant, play, campaign };
        OpenPageIndex(0);
    }

    static void Tile(Transform parent, string name, string label, Action onClick)
    {
        Button b = MenuUi.Button(parent, name, label, onClick);
        MenuUi.Panel(b.transform, "Instant Action Image").AddComponent<Image>();
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) GoBack();
    }

    public void GoBack() => OpenPageIndex(page >= 0 && page < BackTo.Length ? BackTo[page] : 0);

    // Shows one page and hides the others.
    public void OpenPageIndex(int index)
    {
        page = index;
        for (int i = 0; i < pages.Length; i++)
            if (pages[i] != null) pages[i].SetActive(i == index);
        if (index == 1) RefreshInstantAction();
    }

    MapEntryData SelectedMap
    {
        get
        {
            List<MapEntryData> maps = ModManager.instance != null && ModManager.instance.contentHasFinishedLoading
                ? ModManager.AllAvailableMaps().ToList() : new List<MapEntryData>();
            return maps.Count > 0 ? maps[_map % maps.Count] : null;
        }
    }

    GameModeInfo SelectedMode
    {
        get
        {
            List<GameModeInfo> modes = GameManager.AvailableGameModes().ToList();
            return modes[_mode % modes.Count];
        }
    }

    void RefreshInstantAction()
    {
        MapEntryData map = SelectedMap;
        _mapText.text = "MAP: " + (map != null ? map.GetName() : "(loading)");
        _modeText.text = "MODE: " + SelectedMode.name;
    }

    void StartInstantAction()
    {
        MapEntryData map = SelectedMap;
        if (map == null) return;
        int bots = map.metaData.suggestedBots;
        GameManager.StartLevel(map, new GameModeParameters { gameMode = SelectedMode, actorCount = new[] { bots, bots } });
    }
}

public class VictoryUi : MonoBehaviour
{
    internal static VictoryUi instance;
    Text _text;

    internal static void Build(Transform hud)
    {
        GameObject go = MenuUi.Panel(hud, "Victory Screen");
        instance = go.AddComponent<VictoryUi>();
        instance._text = MenuUi.Label(go.transform, "Winner", "");
        MenuUi.Button(go.transform, "Menu Button", "MAIN MENU", GameManager.ReturnToMenu);
        go.SetActive(false);
    }

    public static void EndGame(int winner)
    {
        if (instance == null) return;
        string team = winner == 0 ? "EAGLE" : winner == 1 ? "RAVEN" : null;
        var pm = GameModeBase.activeGameMode as PointMatch;
        string text = pm != null && !string.IsNullOrEmpty(pm.winText) ? pm.winText.Replace("{team}", team) : team + " WINS";
        instance._text.text = team == null ? "DRAW" : text;
        instance.gameObject.SetActive(true);
    }
}

public class LoadoutUi : MonoBehaviour
{
    static LoadoutUi instance;
    bool _hasBeenOpen;
    Text _title;

    internal static void Build(Transform hud)
    {
        GameObject go = MenuUi.Panel(hud, "Loadout Screen");
        instance = go.AddComponent<LoadoutUi>();
        instance._title = MenuUi.Label(go.transform, "Title", "LOADOUT");
        go.AddComponent<MinimapUi>().Build(go.transform);
        MenuUi.Button(go.transform, "Deploy Button", "DEPLOY", Deploy);
        go.SetActive(false);
    }

    // Accepting the loadout puts the player in the next spawn wave.
    static void Deploy()
    {
        if (FpsActorController.instance != null) FpsActorController.instance.hasAcceptedLoadoutAfterDeath = true;
        Hide(false);
    }

    public static void Show(bool tactics)
    {
        if (instance == null) return;
        instance._title.text = tactics ? "TACTICS" : "LOADOUT";
        instance._hasBeenOpen = true;
        instance.gameObject.SetActive(true);
    }

    public static void Hide(bool isInitialSetup)
    {
        if (instance != null) instance.gameObject.SetActive(false);
    }

    public static bool IsOpen() => instance != null && instance.gameObject.activeSelf;

    // Opened at least once this level.
    public static bool HasBeenOpen() => instance != null && instance._hasBeenOpen;
}

// The spawn-point choice on the loadout screen: NEXT SPAWN cycles through the points the player's team holds.
public class MinimapUi : MonoBehaviour
{
    public static MinimapUi instance;
    public SpawnPoint selectedSpawnPoint;
    Text _label;

    void Awake() => instance = this;

    internal void Build(Transform parent)
    {
        _label = MenuUi.Label(parent, "Spawn Point", "SPAWN: (first held point)");
        MenuUi.Button(parent, "Next Spawn Button", "NEXT SPAWN", NextSpawnPoint);
    }

    void NextSpawnPoint()
    {
        List<SpawnPoint> owned = ActorManager.SpawnPointsOf(GameManager.PlayerTeam());
        if (owned.Count == 0) return;
        SelectSpawnPoint(owned[(owned.IndexOf(selectedSpawnPoint) + 1) % owned.Count]);
    }

    public static void SelectSpawnPoint(SpawnPoint spawnPoint)
    {
        if (instance == null) return;
        instance.selectedSpawnPoint = spawnPoint;
        instance._label.text = "SPAWN: " + (spawnPoint != null ? spawnPoint.name : "(first held point)");
    }
}

public class IngameMenuUi : MonoBehaviour
{
    public static IngameMenuUi instance;

    internal static void Build(Transform hud)
    {
        GameObject go = MenuUi.Panel(hud, "Ingame Menu");
        instance = go.AddComponent<IngameMenuUi>();
        MenuUi.Button(go.transform, "Resume Button", "RESUME", Close);
        MenuUi.Button(go.transform, "Restart Button", "RESTART", GameManager.RestartLevel);
        MenuUi.Button(go.transform, "Menu Button", "MAIN MENU", GameManager.ReturnToMenu);
        go.SetActive(false);
    }

    public static bool IsOpen() => instance != null && instance.gameObject.activeSelf;

    internal static void Open()
    {
        if (instance == null) return;
        instance.gameObject.SetActive(true);
        GameManager.PauseGame();
    }

    internal static void Close()
    {
        if (instance == null) return;
        instance.gameObject.SetActive(false);
        GameManager.ResumeGame();
    }
}

// The game's own death camera: behind the fallen player, looking at the killer.
public static class KillCamera
{
    static Camera _camera;

    internal static Camera ActiveCamera => _camera != null && _camera.enabled ? _camera : null;

    internal static void Show(Actor victim, Actor killer)
    {
        if (_camera == null) _camera = new GameObject("Kill Camera").AddComponent<Camera>();
        Vector3 eye = victim.Position() + Vector3.up * 3f - victim.transform.forward * 4f;
        Vector3 look = (killer != null ? killer.CenterPosition() : victim.Position()) - eye;
        _camera.transform.SetPositionAndRotation(eye, look.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(look) : Quaternion.identity);
        _camera.enabled = true;
    }

    public static void Hide()
    {
        if (_camera != null) _camera.enabled = false;
    }
}

// The first-person camera's parent; sets the camera's normal field of view.
public class PlayerFpParent : MonoBehaviour
{
    public static PlayerFpParent instance;
    float normalFov = 70f;

    void Awake() => instance = this;

    void Start()
    {
        Camera cam = GetComponentInChildren<Camera>();
        if (cam != null) cam.fieldOfView = normalFov;
    }
}
