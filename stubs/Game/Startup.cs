// Stand-in of the game's start for the ChurchGlass mod: start menu (FejdStartup), Game, player profiles, worlds, save folder.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class FileHelpers
{
    /// <summary>Where a save comes from; the mod names Legacy. Every save goes to the same folder here.</summary>
    public enum FileSource
    {
        Legacy
    }

    /// <summary>The save sub-folder of a kind ("characters", "worlds").</summary>
    internal static string Folder(string kind)
    {
        string dir = Path.Combine(Utils.GetSaveDataPath(), kind);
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

/// <summary>A character: its name and the id that goes with it. Saved as a "name=..." line.</summary>
public class PlayerProfile
{
    /// <summary>Set by the mod; nothing here treats a first spawn differently.</summary>
    public bool m_firstSpawn;

    private readonly string m_filename;
    private string m_playerName = "Stranger";

    public PlayerProfile(string filename, FileHelpers.FileSource fileSource)
    {
        m_filename = filename;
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
        return Path.Combine(FileHelpers.Folder("characters"), m_filename + ".txt");
    }

    public bool Save()
    {
        File.WriteAllLines(FilePath(), new[] { "name=" + m_playerName });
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
        }
        return true;
    }
}

/// <summary>A world's name and seed; saved as "key=value" lines.</summary>
public class World
{
    public string m_name;
    public string m_seedName;
    /// <summary>Set by the mod; every save goes to the same folder here.</summary>
    public FileHelpers.FileSource m_fileSource;

    public World(string name, string seed)
    {
        m_name = name;
        m_seedName = seed;
    }

    public void SaveWorldFWLData(DateTime now)
    {
        string path = Path.Combine(FileHelpers.Folder("worlds"), m_name + ".txt");
        File.WriteAllLines(path, new[] { "name=" + m_name, "seed=" + m_seedName, "saved=" + now.ToString("o") });
    }
}

/// <summary>The start menu. Its transition starts the chosen world.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    [NonSerialized]
    public World m_world;
    /// <summary>Set by the mod; the transition does not wait for it.</summary>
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
        GameContent.BuildWorld(world);
        Destroy(gameObject);
    }
}

/// <summary>The running world's game: loads the profile and spawns the local player (with a hammer in hand) when it starts.</summary>
public class Game : MonoBehaviour
{
    /// <summary>How fast tools wear; read by the mod, nothing here wears.</summary>
    public static float m_durabilityRate;

    private static string s_profileFilename;
    private static FileHelpers.FileSource s_profileSource;

    /// <summary>The saved profile the next world's player is loaded from.</summary>
    public static void SetProfile(string filename, FileHelpers.FileSource fileSource)
    {
        s_profileFilename = filename;
        s_profileSource = fileSource;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        var profile = new PlayerProfile(s_profileFilename, s_profileSource);
        if (s_profileFilename != null)
        {
            profile.Load();
        }
        SpawnPlayer(profile);
    }

    private static void SpawnPlayer(PlayerProfile profile)
    {
        GameObject go = Instantiate(ZNetScene.instance.GetPrefab("Player"), GameContent.SpawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.m_playerID = profile.GetPlayerID();
        Player.m_localPlayer = player;
        GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
        player.GetInventory().AddItem(hammer, 1);
        ItemDrop.ItemData inHand = player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab == hammer);
        player.EquipItem(inHand);
    }
}
