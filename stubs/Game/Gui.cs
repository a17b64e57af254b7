// Stand-in of the game's screens for the ChurchGlass mod: Hud, MessageHud and the menus (none of which is ever open).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The in-game HUD; nothing is drawn. The build menu opens only through TogglePieceSelection.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;

    /// <summary>The player hid the HUD.</summary>
    public bool m_userHidden;
    /// <summary>Slots showing a piece's requirements; none are drawn here.</summary>
    public GameObject[] m_requirementItems;
    [NonSerialized]
    public BuildMenu m_buildUi = new BuildMenu();

    private bool m_pieceSelectionVisible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsPieceSelectionVisible()
    {
        return instance != null && instance.m_pieceSelectionVisible;
    }

    public void TogglePieceSelection()
    {
        m_pieceSelectionVisible = !m_pieceSelectionVisible;
    }
}

/// <summary>The build menu's tab row.</summary>
public class BuildMenu
{
    public void OnSelectTag(int index)
    {
        Player.m_localPlayer?.SetBuildCategory((Piece.PieceCategory)index);
    }
}

/// <summary>Messages to the player; each is localized and kept so the host can print it.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft,
        Center
    }

    public static MessageHud instance;

    private readonly List<string> m_shown = new List<string>();
    private int m_taken;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text)
    {
        m_shown.Add(type + ": " + Localization.instance.Localize(text));
    }

    /// <summary>The messages shown since the last call, as "Type: text".</summary>
    public List<string> TakeNewMessages()
    {
        List<string> fresh = m_shown.GetRange(m_taken, m_shown.Count - m_taken);
        m_taken = m_shown.Count;
        return fresh;
    }
}

// The menus and text fields below are never opened in the stand-in: their checks answer false.

public class Menu
{
    public static bool IsVisible()
    {
        return false;
    }
}

public class InventoryGui
{
    public static bool IsVisible()
    {
        return false;
    }
}

public class Console
{
    public static bool IsVisible()
    {
        return false;
    }
}

public class TextInput
{
    public static bool IsVisible()
    {
        return false;
    }
}

public class Minimap
{
    public static bool IsOpen()
    {
        return false;
    }
}

public class Chat : MonoBehaviour
{
    /// <summary>No chat window exists in the stand-in.</summary>
    public static Chat instance;

    public bool HasFocus()
    {
        return false;
    }
}
