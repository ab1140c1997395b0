// Stand-in for the host game's own classes: installed content. ModManager "loads" the built-in maps and one
// workshop mod's map, and the vehicle prefab, on its first frame and then reports content loaded.
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

/// <summary>
/// The maps, their layout numbers and the single mod are fixed in code, and no file is read.
/// GetOrLoadMetadata returns the object filled in here, and GetOrLoadImage hands back a blank 256
/// by 144 sprite, made once per entry, in place of a map picture.
/// </summary>
public class ModInformation
{
    public string title;
    public PublishedFileId_t workshopItemId;   // 0 for a local mod
    public bool enabled = true;
}

public class MapMetaData
{
    public bool hasBuiltInGameMode;
    public int suggestedBots;
    public bool visibleInInstantAction = true;
}

public class MapEntryData
{
    public string name;
    public MapMetaData metaData;
    public ModInformation sourceMod;   // null for the game's own maps
    public bool isNoGameplayScene;

    // Layout of the level GameManager.StartLevel builds for this map.
    internal float size;
    internal int capturePoints;
    internal int vehicleSpawners;

    Sprite _image;

    public string GetName() => name;

    public bool IsOfficial() => sourceMod == null;

    public MapMetaData GetOrLoadMetadata() => metaData;

    public Sprite GetOrLoadImage()
    {
        if (_image == null)
        {
            var tex = new Texture2D(256, 144, TextureFormat.RGBA32, false);
            _image = Sprite.Create(tex, new Rect(0, 0, 256, 144), new Vector2(0.5f, 0.5f), 100f);
            _image.name = name;
        }
        return _image;
    }
}

public class ModManager : MonoBehaviour
{
    public static ModManager instance;

    public bool contentHasFinishedLoading;
    public List<ModInformation> mods = new List<ModInformation>();
    internal GameObject vehiclePrefab;

    readonly List<MapEntryData> _builtIn = new List<MapEntryData>();
    readonly List<MapEntryData> _custom = new List<MapEntryData>();

    public static IEnumerable<MapEntryData> AllBuiltInMaps() => instance._builtIn;

    // Maps of enabled mods.
    public static IEnumerable<MapEntryData> AllCustomMaps()
    {
        foreach (var m in instance._custom)
            if (m.sourceMod.enabled) yield return m;
    }

    public static IEnumerable<MapEntryData> AllAvailableMaps()
    {
        foreach (var m in AllBuiltInMaps()) yield return m;
        foreach (var m in AllCustomMaps()) yield return m;
    }

    void Awake()
    {
        instance = this;
    }

    void Start()
    {
        _builtIn.Add(Map("Island", 180f, 3, 2, 12, null));
        _builtIn.Add(Map("Archipelago", 260f, 4, 2, 16, null));
        _builtIn.Add(Map("River", 140f, 2, 1, 8, null));
        var pack = new ModInformation { title = "Desert Outpost Pack", workshopItemId = new PublishedFileId_t(2871134023UL) };
        mods.Add(pack);
        _custom.Add(Map("Desert Outpost", 200f, 3, 1, 10, pack));
        vehiclePrefab = Vehicle.BuildPrefab("Jeep");
        contentHasFinishedLoading = true;
    }

    static MapEntryData Map(string name, float size, int points, int spawners, int bots, ModInformation mod) => new MapEntryData
    {
        name = name,
        size = size,
        capturePoints = points,
        vehicleSpawners = spawners,
        sourceMod = mod,
        metaData = new MapMetaData { suggestedBots = bots },
    };
}
