// Stand-in of the game's start for the ChurchGlass mod: start menu (FejdStartup), Game, player profiles, worlds, save folder.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class FileHelpers
{
    public enum FileSource
    {
        Auto,
        Local,
        Legacy,
        Cloud
    }

    /// <summary>The save sub-folder of a kind ("characters", "worlds"): legacy files sit in the old folder, others in "_local".</summary>
    internal static string Folder(FileSource source, string kind)
    {
        string dir = Path.Combine(Utils.GetSaveDataPath(), source == FileSource.Legacy ? kind : kind + "_local");
        Directory.CreateDirectory(dir);
        return dir;
    }
}

public static class Utils
{
    private static string s_saveDataPath;

    /// <summary>Where profiles and worlds are saved (the -savedir folder).</summary>
    public static void SetSaveDataPath(string path)
    {
        s_saveDataPath = path;
    }

    public static string GetSaveDataPath()
    {
        return s_saveDataPath ?? Path.Combine(Directory.GetCurrentDirectory(), "saves");
    }

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static Camera GetMainCamera()
    {
        return GameCamera.instance != null && GameCamera.instance.m_camera != null ? GameCamera.instance.m_camera : Camera.main;
    }
}

/// <summary>A character: its name, id and whether it spawns for the first time. Saved as "key=value" lines.</summary>
public class PlayerProfile
{
    public string m_filename;
    public FileHelpers.FileSource m_fileSource;
    public bool m_firstSpawn = true;

    private string m_playerName = "Stranger";

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Auto)
    {
        m_filename = string.IsNullOrEmpty(filename) ? "player" : filename;
        m_fileSource = fileSource;
    }

    public void SetName(string name)
    {
        m_playerName = name;
    }

    /// <summary>The id pieces record as their creator; the same for the same name.</summary>
    public long GetPlayerID()
    {
        return ("player:" + m_playerName).GetStableHashCode() & 0x7fffffffL;
    }

    private string FilePath()
    {
        return Path.Combine(FileHelpers.Folder(m_fileSource, "characters"), m_filename + ".fch");
    }

    public bool Save()
    {
        File.WriteAllLines(FilePath(), new[] { "name=" + m_playerName, "firstSpawn=" + m_firstSpawn });
        return true;
    }

    public bool Load()
    {
        string path = FilePath();
        if (!File.Exists(path))
        {
            return false;
        }
        foreach (string line in File.ReadAllLines(path))
        {
            int eq = line.IndexOf('=');
            if (eq < 0)
            {
                continue;
            }
            string key = line.Substring(0, eq);
            string value = line.Substring(eq + 1);
            if (key == "name")
            {
                m_playerName = value;
            }
            else if (key == "firstSpawn")
            {
                m_firstSpawn = value == "True";
            }
        }
        return true;
    }
}

/// <summary>A world's name and seed; its metadata is saved as "key=value" lines.</summary>
public class World
{
    public string m_name;
    public string m_seedName;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    public World(string name, string seed)
    {
        m_name = name;
        m_seedName = seed;
    }

    public void SaveWorldFWLData(DateTime now)
    {
        string path = Path.Combine(FileHelpers.Folder(m_fileSource, "worlds"), m_name + ".fwl");
        File.WriteAllLines(path, new[] { "name=" + m_name, "seed=" + m_seedName, "saved=" + now.ToString("o") });
    }
}

/// <summary>The start menu. Its transition starts the chosen world.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    [NonSerialized]
    public World m_world;
    [NonSerialized]
    public bool m_startingWorld;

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

    /// <summary>Leaves the menu for the world (the one chosen, else the server's, else a new one).</summary>
    public void TransitionToMainScene()
    {
        World world = m_world ?? ZNet.s_world ?? new World("ChurchGlass", "churchglass");
        m_startingWorld = true;
        GameContent.BuildWorld(world);
        Destroy(gameObject);
    }
}

/// <summary>The running world's game: loads the profile and spawns the local player (with a hammer in hand) when it starts.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;

    /// <summary>How fast tools wear.</summary>
    public static float m_durabilityRate = 1f;

    private static string s_profileFilename;
    private static FileHelpers.FileSource s_profileSource = FileHelpers.FileSource.Auto;

    [NonSerialized]
    public PlayerProfile m_playerProfile;

    public static void SetProfile(string filename, FileHelpers.FileSource fileSource)
    {
        s_profileFilename = filename;
        s_profileSource = fileSource;
    }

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

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        m_playerProfile = new PlayerProfile(s_profileFilename, s_profileSource);
        if (s_profileFilename != null)
        {
            m_playerProfile.Load();
        }
        SpawnPlayer(GameContent.SpawnPoint);
        m_playerProfile.m_firstSpawn = false;
    }

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = Instantiate(ZNetScene.instance.GetPrefab("Player"), spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.m_playerID = m_playerProfile.GetPlayerID();
        Player.m_localPlayer = player;
        GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
        player.GetInventory().AddItem(hammer, 1);
        ItemDrop.ItemData inHand = player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab == hammer);
        player.EquipItem(inHand);
        return player;
    }
}
