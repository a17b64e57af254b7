// Stand-in of the game's input layer for the ChurchGlass mod: keys, named buttons and the mouse wheel, fed by the host.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Input as the stand-in and the mod read it. There is no device: the host presses keys for one
/// frame, holds keys and buttons, and turns the wheel. A press made between frames (or during one)
/// counts for the next frame the loop runs. Buttons are named and bound to keys (Attack = left
/// mouse, ...).
/// </summary>
public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_bindings = new Dictionary<string, KeyCode>
    {
        { "Attack", KeyCode.Mouse0 },
        { "Remove", KeyCode.Mouse1 },
        { "Copy", KeyCode.Mouse2 },
        { "AltPlace", KeyCode.LeftShift },
        { "TabLeft", KeyCode.Q },
        { "TabRight", KeyCode.E },
    };

    private static readonly HashSet<KeyCode> s_heldKeys = new HashSet<KeyCode>();
    private static readonly HashSet<string> s_heldButtons = new HashSet<string>();
    // Key → the frame in which it goes down (and is held).
    private static readonly Dictionary<KeyCode, int> s_downFrame = new Dictionary<KeyCode, int>();
    // Key → the frame in which it is held only (modifiers of a press).
    private static readonly Dictionary<KeyCode, int> s_heldFrame = new Dictionary<KeyCode, int>();
    private static readonly Dictionary<string, int> s_buttonDownFrame = new Dictionary<string, int>();

    // The wheel turns one notch per frame from s_wheelFrame on, s_wheelNotches times (sign is the direction).
    private static int s_wheelFrame;
    private static int s_wheelNotches;

    /// <summary>Axis value of one wheel notch.</summary>
    public const float WheelNotch = 0.1f;

    private static int NextFrame
    {
        get { return Time.frameCount + 1; }
    }

    // ---- fed by the host ---------------------------------------------------

    /// <summary>The key goes down for the next frame; the modifiers are held during it.</summary>
    public static void PressKey(KeyCode key, params KeyCode[] heldWith)
    {
        s_downFrame[key] = NextFrame;
        foreach (KeyCode m in heldWith)
        {
            s_heldFrame[m] = NextFrame;
        }
    }

    public static void HoldKey(KeyCode key, bool held)
    {
        if (held)
        {
            s_heldKeys.Add(key);
        }
        else
        {
            s_heldKeys.Remove(key);
        }
    }

    /// <summary>The button (by name, e.g. "Attack") goes down for the next frame.</summary>
    public static void PressButton(string name)
    {
        s_buttonDownFrame[name] = NextFrame;
    }

    public static void HoldButton(string name, bool held)
    {
        if (held)
        {
            s_heldButtons.Add(name);
        }
        else
        {
            s_heldButtons.Remove(name);
        }
    }

    /// <summary>Turns the wheel by notches (negative: towards the player), one notch per frame from the next frame on.</summary>
    public static void TurnWheel(int notches)
    {
        s_wheelFrame = NextFrame;
        s_wheelNotches = notches;
    }

    // ---- read by the stand-in and the mod ------------------------------------

    public static bool GetKey(KeyCode key, bool logWarning = true)
    {
        int frame = Time.frameCount;
        return s_heldKeys.Contains(key)
            || (s_downFrame.TryGetValue(key, out int d) && d == frame)
            || (s_heldFrame.TryGetValue(key, out int h) && h == frame);
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        return s_downFrame.TryGetValue(key, out int d) && d == Time.frameCount;
    }

    public static bool GetButton(string name)
    {
        if (s_heldButtons.Contains(name) || GetButtonDown(name))
        {
            return true;
        }
        return s_bindings.TryGetValue(name, out KeyCode key) && GetKey(key);
    }

    public static bool GetButtonDown(string name)
    {
        if (s_buttonDownFrame.TryGetValue(name, out int d) && d == Time.frameCount)
        {
            return true;
        }
        return s_bindings.TryGetValue(name, out KeyCode key) && GetKeyDown(key);
    }

    public static float GetMouseScrollWheel()
    {
        return Internal_GetMouseScrollWheel();
    }

    /// <summary>This frame's wheel movement.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float Internal_GetMouseScrollWheel()
    {
        int i = Time.frameCount - s_wheelFrame;
        if (s_wheelNotches == 0 || i < 0 || i >= Mathf.Abs(s_wheelNotches))
        {
            return 0f;
        }
        return s_wheelNotches > 0 ? WheelNotch : -WheelNotch;
    }
}
