// Stand-in for the host game's own classes: the other game behaviours that read keys directly (the plug-in's
// GameKeyMap.GatedMethods lists them so chat typing can be kept from reaching them). None of them is placed in
// the plain menu or level; each does its one key-driven job where a scene has it.
using System;
using UnityEngine;

// Debug key: cycles the baked texture set of combined meshes.
public class MB_SwitchBakedObjectsTexture : MonoBehaviour
{
    public int textureSet;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.F7)) textureSet++;
    }
}

// The squad-order key (T) issues an order to the player's squad.
public class OrderManager : MonoBehaviour
{
    public int ordersIssued;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.T) && LocalPlayer.squad != null) ordersIssued++;
    }
}

// Debug key: shows the navigation mesh.
public class PathfindingManager : MonoBehaviour
{
    public bool showNavmesh;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.F8)) showNavmesh = !showNavmesh;
    }
}

// A dialog box: Space goes on to the next line.
public class DialogPlayerBase : MonoBehaviour
{
    public string[] lines = new string[0];
    public int line;

    public bool GetFastForwardKey() => Input.GetKey(KeyCode.Space);

    public bool GetNextLineInput() => Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Mouse0);

    void Update()
    {
        if (line < lines.Length && GetNextLineInput()) line++;
    }
}

// Scenes without gameplay: Escape returns to the menu.
public class NoGameplayScene : MonoBehaviour
{
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) GameManager.ReturnToMenu();
    }
}

// A dropdown whose selection a key steps through.
public class DropdownSwitchOnKey : MonoBehaviour
{
    public KeyCode key = KeyCode.Tab;
    public int value;
    public int optionCount = 1;

    void Update()
    {
        if (Input.GetKeyDown(key)) value = (value + 1) % Math.Max(1, optionCount);
    }
}

// The skin painting tool: Delete clears the painted entry.
public class EntryPaintingTool : MonoBehaviour
{
    public int paintedCount;

    void Update() => HandleHotkeys();

    void HandleHotkeys()
    {
        if (Input.GetKeyDown(KeyCode.Delete)) paintedCount = 0;
    }
}

// Loadout slot pickers: the arrow keys step the selected slot.
public class MultipleSlotPicker : MonoBehaviour
{
    public int selected;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.RightArrow)) selected++;
        if (Input.GetKeyDown(KeyCode.LeftArrow) && selected > 0) selected--;
    }
}

public class SkinPicker : MonoBehaviour
{
    public int skin;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.RightArrow)) skin++;
        if (Input.GetKeyDown(KeyCode.LeftArrow) && skin > 0) skin--;
    }
}

// Tab moves the selection to the next input field of a form.
public class TabSwitchSelectedField : MonoBehaviour
{
    public int field;
    public int fieldCount = 1;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab)) field = (field + 1) % Math.Max(1, fieldCount);
    }
}

// Instant action team setup: the arrow keys step the player's team.
public class TeamConfigPanel : MonoBehaviour
{
    public int team;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow)) team = 1 - team;
    }
}

// The mod list: Home and End jump to the first and last mod.
public class ModPanel : MonoBehaviour
{
    public int selected;
    public int modCount;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Home)) selected = 0;
        if (Input.GetKeyDown(KeyCode.End)) selected = Math.Max(0, modCount - 1);
    }
}

// The free camera after death or in spectating: keys move it and change its speed.
public class SpectatorCamera : MonoBehaviour
{
    public float speed = 10f;
    public bool showHelp;

    void UpdateScroll()
    {
        if (Input.GetKeyDown(KeyCode.UpArrow)) speed *= 2f;
        if (Input.GetKeyDown(KeyCode.DownArrow)) speed *= 0.5f;
    }

    void LateUpdate()
    {
        UpdateScroll();
        Vector3 move = new Vector3((Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f), 0f,
                                   (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f));
        transform.position += transform.rotation * move * (speed * Time.unscaledDeltaTime);
    }

    void OnGUI()
    {
        if (Input.GetKeyDown(KeyCode.F1)) showHelp = !showHelp;
    }
}

// F11 takes a screenshot (counted; nothing is drawn here).
public class TakeScreenshot : MonoBehaviour
{
    public int taken;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.F11)) taken++;
    }
}

// Test levels: F9 restarts the level.
public class RestartLevel : MonoBehaviour
{
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.F9)) GameManager.RestartLevel();
    }
}

// Map editor spawner: Y puts a new bot of its team on this spot.
public class Spawner : MonoBehaviour
{
    public int team;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Y) && ActorManager.instance != null)
            ActorManager.instance.CreateAIActor(team).SpawnAt(transform.position, transform.rotation, null);
    }
}

// Editor helper: L re-reads the synchronised transforms.
public class SynchronizeEditorTransforms : MonoBehaviour
{
    public int syncs;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.L)) syncs++;
    }
}

namespace Lua.Proxy
{
    // What mod scripts get as Input: keys by code or by name.
    public class InputProxy
    {
        public static bool GetKey(KeyCode key) => Input.GetKey(key);
        public static bool GetKey(string name) => Enum.TryParse(name, true, out KeyCode k) && Input.GetKey(k);
        public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
        public static bool GetKeyDown(string name) => Enum.TryParse(name, true, out KeyCode k) && Input.GetKeyDown(k);
        public static bool GetKeyUp(KeyCode key) => Input.GetKeyUp(key);
        public static bool GetKeyUp(string name) => Enum.TryParse(name, true, out KeyCode k) && Input.GetKeyUp(k);
    }
}

namespace Ravenfield.Trigger
{
    // A map trigger that fires when its key is pressed.
    public class TriggerOnKey : MonoBehaviour
    {
        public KeyCode key = KeyCode.F;
        public int fired;

        void Update() => UpdateSpecificKey();

        void UpdateSpecificKey()
        {
            if (Input.GetKeyDown(key)) fired++;
        }
    }
}
