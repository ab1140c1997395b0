// Stand-in for the host game's own classes: SteelInput, the game's key bindings (each bind an axis with a
// positive and a negative key), initialised with the default bindings at start-up, and its rebinding widget.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class SteelInput
{
    public enum KeyBinds
    {
        Horizontal, Vertical, Fire, Aim, Reload, Jump, Crouch, Prone, Sprint, Use, OpenLoadout, Scoreboard, Map,
        Weapon1, Weapon2, Weapon3, Weapon4, Weapon5,
    }

    public class Axis
    {
        public KeyCode posKeyCode;
        public KeyCode negKeyCode;

        public float GetValueUnity() => (Input.GetKey(posKeyCode) ? 1f : 0f) - (Input.GetKey(negKeyCode) ? 1f : 0f);
    }

    static readonly Dictionary<KeyBinds, Axis> s_Binds = new Dictionary<KeyBinds, Axis>();
    static bool s_Initialized;

    public static bool IsInitialized() => s_Initialized;

    public static Axis GetInput(KeyBinds bind) => s_Binds[bind];

    internal static void Initialize()
    {
        Bind(KeyBinds.Horizontal, KeyCode.D, KeyCode.A);
        Bind(KeyBinds.Vertical, KeyCode.W, KeyCode.S);
        Bind(KeyBinds.Fire, KeyCode.Mouse0);
        Bind(KeyBinds.Aim, KeyCode.Mouse1);
        Bind(KeyBinds.Reload, KeyCode.R);
        Bind(KeyBinds.Jump, KeyCode.Space);
        Bind(KeyBinds.Crouch, KeyCode.LeftControl);
        Bind(KeyBinds.Prone, KeyCode.Z);
        Bind(KeyBinds.Sprint, KeyCode.LeftShift);
        Bind(KeyBinds.Use, KeyCode.E);
        Bind(KeyBinds.OpenLoadout, KeyCode.Return);
        Bind(KeyBinds.Scoreboard, KeyCode.Tab);
        Bind(KeyBinds.Map, KeyCode.M);
        for (int i = 0; i < 5; i++) Bind(KeyBinds.Weapon1 + i, KeyCode.Alpha1 + i);
        s_Initialized = true;
    }

    internal static void Bind(KeyBinds bind, KeyCode positive, KeyCode negative = KeyCode.None) =>
        s_Binds[bind] = new Axis { posKeyCode = positive, negKeyCode = negative };
}

// The options screen's rebinding widget: after Listen, the next key pressed becomes the bind's key.
public class SteelInputBinder : MonoBehaviour
{
    public SteelInput.KeyBinds bind;
    public bool positive = true;
    bool _listening;

    public void Listen() => _listening = true;

    void Update()
    {
        if (!_listening) return;
        foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
        {
            if (k == KeyCode.None || !Input.GetKeyDown(k)) continue;
            SteelInput.Axis a = SteelInput.GetInput(bind);
            if (positive) SteelInput.Bind(bind, k, a.negKeyCode);
            else SteelInput.Bind(bind, a.posKeyCode, k);
            _listening = false;
            return;
        }
    }
}
