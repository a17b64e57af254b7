// Stand-in of the game for the ChurchGlass mod: the small entry point the host calls to start the game and play it.
using System;
using System.Linq;
using UnityEngine;

/// <summary>
/// Starts the stand-in game and drives it as a player would. Drivers that press something run
/// the frames the press lasts (Key, Place, Remove, Copy: one; Wheel: one per notch); the others
/// change state at once. Call them between frames, never from inside one.
/// </summary>
public static class GameHost
{
    /// <summary>The start menu: the game's content (prefabs, ObjectDB, ZNetScene) and FejdStartup.</summary>
    public static void StartMenu()
    {
        GameContent.Build();
        if (FejdStartup.instance == null && Player.m_localPlayer == null)
        {
            new GameObject("_StartMenu").AddComponent<FejdStartup>();
        }
    }

    /// <summary>Start menu → world; runs frames until the local player (hammer in hand, build mode) is there.</summary>
    public static Player StartWorld()
    {
        if (Player.m_localPlayer != null)
        {
            return Player.m_localPlayer;
        }
        StartMenu();
        FejdStartup.instance.TransitionToMainScene();
        for (int i = 0; i < 10 && Player.m_localPlayer == null; i++)
        {
            EngineLoop.RunFrame();
        }
        return Player.m_localPlayer;
    }

    private static Player Me
    {
        get
        {
            if (Player.m_localPlayer == null)
            {
                throw new InvalidOperationException("No world is running (call GameHost.StartWorld first).");
            }
            return Player.m_localPlayer;
        }
    }

    /// <summary>Chooses a piece of the hammer by prefab name; false when it is unknown or not offered.</summary>
    public static bool Select(string prefab)
    {
        Player p = Me;
        p.UpdateAvailablePiecesList();
        GameObject go = ZNetScene.instance.GetPrefab(prefab);
        Piece piece = go != null ? go.GetComponent<Piece>() : null;
        return piece != null && p.SetSelectedPiece(piece);
    }

    /// <summary>Puts the player's eye at eye looking at target; the camera follows behind the eye at once.</summary>
    public static void Look(Vector3 eye, Vector3 target)
    {
        Player p = Me;
        p.transform.position += eye - p.m_eye.position;
        p.SetLookDir(target - eye);
        if (GameCamera.instance != null)
        {
            GameCamera.instance.UpdateCamera(0f);
        }
    }

    /// <summary>Presses a key for one frame (with modifiers held in it) and runs that frame.</summary>
    public static void Key(KeyCode key, bool shift = false, bool ctrl = false, bool alt = false)
    {
        ZInput.PressKey(key, Modifiers(shift, ctrl, alt));
        EngineLoop.RunFrame();
    }

    /// <summary>Turns the wheel by notches (one a frame, modifiers held) and runs those frames.</summary>
    public static void Wheel(int notches, bool ctrl = false, bool alt = false)
    {
        KeyCode[] mods = Modifiers(false, ctrl, alt);
        foreach (KeyCode m in mods)
        {
            ZInput.HoldKey(m, true);
        }
        ZInput.TurnWheel(notches);
        EngineLoop.RunFrames(Math.Abs(notches));
        foreach (KeyCode m in mods)
        {
            ZInput.HoldKey(m, false);
        }
    }

    /// <summary>Holds or releases a named button, e.g. "AltPlace".</summary>
    public static void Hold(string button, bool on)
    {
        ZInput.HoldButton(button, on);
    }

    /// <summary>The place button (builds, or with a repair-style piece such as a cutter repairs/cuts), for one frame.</summary>
    public static void Place()
    {
        ZInput.PressButton("Attack");
        EngineLoop.RunFrame();
    }

    public static void Remove()
    {
        ZInput.PressButton("Remove");
        EngineLoop.RunFrame();
    }

    public static void Copy()
    {
        ZInput.PressButton("Copy");
        EngineLoop.RunFrame();
    }

    /// <summary>Gives items by prefab name (what does not fit is dropped in front); false for an unknown item.</summary>
    public static bool Give(string item, int amount)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
        if (prefab == null)
        {
            return false;
        }
        Me.GiveItem(prefab, amount);
        return true;
    }

    /// <summary>
    /// Crafts the item's recipe once for the player: its station in range, the requirements taken
    /// from the inventory, the recipe's amount added. Returns why not (and changes nothing), or null.
    /// </summary>
    public static string Craft(string item)
    {
        Player p = Me;
        Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_enabled && r.m_item != null && r.m_item.name == item);
        if (recipe == null)
        {
            return "no recipe";
        }
        if (recipe.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, p.transform.position) == null)
        {
            return "no " + recipe.m_craftingStation.name + " near";
        }
        Inventory inventory = p.GetInventory();
        if (recipe.m_resources.Any(r => r.m_resItem != null && inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount))
        {
            return "missing requirements";
        }
        p.ConsumeResources(recipe.m_resources);
        p.GiveItem(recipe.m_item.gameObject, recipe.m_amount);
        return null;
    }

    /// <summary>
    /// A piece as a saved world holds it: a ZDO of the prefab at the position, from which the scene
    /// builds the object in the next frame. Null for an unknown prefab.
    /// </summary>
    public static ZDO Load(string prefab, Vector3 position)
    {
        return ZNetScene.instance.GetPrefab(prefab) == null ? null : ZDOMan.instance.CreateNewZDO(position, prefab.GetStableHashCode());
    }

    public static void NoCost(bool on)
    {
        Me.m_noPlacementCost = on;
        Me.UpdateAvailablePiecesList();
    }

    /// <summary>Time of day 0..1 (0.5 noon); the clock then stands.</summary>
    public static void SetTime(float dayFraction)
    {
        EnvMan.instance.SetTime(dayFraction);
    }

    /// <summary>"English" or "German"; false for a language without texts.</summary>
    public static bool SetLanguage(string language)
    {
        return Localization.instance.SetLanguage(language);
    }

    private static KeyCode[] Modifiers(bool shift, bool ctrl, bool alt)
    {
        var mods = new System.Collections.Generic.List<KeyCode>();
        if (shift)
        {
            mods.Add(KeyCode.LeftShift);
        }
        if (ctrl)
        {
            mods.Add(KeyCode.LeftControl);
        }
        if (alt)
        {
            mods.Add(KeyCode.LeftAlt);
        }
        return mods.ToArray();
    }
}
