// Stand-in of the game's content for the ChurchGlass mod: layers, shaders, materials, the item and piece prefabs, and the world.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds what the game ships: layers, shaders, materials and the prefabs the mod names (Build,
/// once, for the start menu), and a world (BuildWorld): flat meadow ground, sun, camera, HUD,
/// a stonecutter, a forge and a workbench beside the spawn. Prefabs are kept under the inactive root
/// "_GamePrefabs", so they never wake and Instantiate gives active copies.
/// </summary>
public static class GameContent
{
    public static GameObject PrefabRoot { get; private set; }

    /// <summary>Where the player appears.</summary>
    public static readonly Vector3 SpawnPoint = Vector3.zero;

    private static Mesh s_cube;
    private static readonly Dictionary<string, Material> s_materials = new Dictionary<string, Material>();

    public static void Build()
    {
        if (PrefabRoot != null)
        {
            return;
        }
        SetUpLayers();
        SetUpShaders();
        SetUpMaterials();

        PrefabRoot = new GameObject("_GamePrefabs");
        PrefabRoot.SetActive(false);
        Object.DontDestroyOnLoad(PrefabRoot);

        var managers = new GameObject("_GameManagers");
        Object.DontDestroyOnLoad(managers);
        ObjectDB db = managers.AddComponent<ObjectDB>();
        ZNetScene scene = managers.AddComponent<ZNetScene>();

        // Items: prefab name and model material.
        var items = new (string name, string mat)[]
        {
            ("BronzeNails", "metalwall"),
            ("IronNails", "ironnails"),
            ("Crystal", "crystal_window"),
            ("Tin", "metalwall"),
            ("Stone", "stone_mat"),
            ("Wood", "wood"),
            ("Coal", "stone_mat"),
            ("BoneFragments", "stone_mat"),
            ("Raspberry", "plants"),
            ("Bloodbag", "plants"),
            ("Dandelion", "plants"),
            ("Resin", "plants"),
            ("Honey", "plants"),
            ("Guck", "plants"),
            ("Blueberries", "plants"),
            ("Thistle", "plants"),
        };
        foreach (var i in items)
        {
            GameObject item = Item(i.name, i.mat);
            db.m_items.Add(item);
            scene.m_prefabs.Add(item);
        }

        // Stations first: the pieces name them.
        CraftingStation workbench = Station("piece_workbench", new Vector3(2f, 1f, 1f), null, ("Wood", 10));
        CraftingStation stonecutter = Station("piece_stonecutter", new Vector3(1.5f, 1f, 1f), workbench, ("Wood", 10), ("Stone", 4));
        CraftingStation forge = Station("forge", new Vector3(2f, 1.5f, 1.5f), workbench, ("Stone", 4), ("Coal", 4));

        var pieces = new List<GameObject>
        {
            Wall("woodwall", new Vector3(2f, 2f, 0.2f), "wood", Piece.PieceCategory.BuildingWorkbench, workbench, ("Wood", 2)),
            Wall("wood_window", new Vector3(1f, 1f, 0.2f), "wood", Piece.PieceCategory.BuildingWorkbench, workbench, ("Wood", 2)),
            Wall("stone_wall_1x1", new Vector3(1f, 1f, 1f), "stone_mat", Piece.PieceCategory.BuildingStonecutter, stonecutter,
                ("Stone", 6)),
            Wall("crystal_wall_1x1", new Vector3(1f, 1f, 0.1f), "crystal_window", Piece.PieceCategory.BuildingStonecutter,
                stonecutter, ("Crystal", 2)),
            Wall("iron_grate", new Vector3(1f, 1f, 0.1f), "metalwall", Piece.PieceCategory.Misc, forge, ("IronNails", 4)),
            workbench.gameObject,
            stonecutter.gameObject,
            forge.gameObject,
        };
        foreach (GameObject p in pieces)
        {
            scene.m_prefabs.Add(p);
        }

        // The hammer and its piece table.
        var tableGo = new GameObject("_HammerPieceTable");
        tableGo.transform.SetParent(PrefabRoot.transform, false);
        PieceTable table = tableGo.AddComponent<PieceTable>();
        table.m_pieces.AddRange(pieces);
        GameObject hammer = Item("Hammer", "wood");
        ItemDrop.ItemData.SharedData hs = hammer.GetComponent<ItemDrop>().m_itemData.m_shared;
        hs.m_maxStackSize = 1;
        hs.m_buildPieces = table;
        db.m_items.Add(hammer);
        scene.m_prefabs.Add(hammer);

        scene.m_prefabs.Add(PlayerPrefab());
    }

    /// <summary>Starts a world: its managers, flat meadow ground, sun, camera, HUD, and the stations beside the spawn.</summary>
    public static void BuildWorld(World world)
    {
        Build();
        new ZDOMan();
        new WorldGenerator();

        var ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        BoxCollider box = ground.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, -1f, 0f);
        box.size = new Vector3(4000f, 2f, 4000f);
        ground.AddComponent<Heightmap>();

        var env = new GameObject("_Environment");
        var sun = new GameObject("Sun");
        sun.transform.SetParent(env.transform, false);
        Light light = sun.AddComponent<Light>();
        light.type = LightType.Directional;
        env.AddComponent<ZoneSystem>();
        // The light is set before EnvMan wakes, so it is lit for the start time at once.
        env.SetActive(false);
        env.AddComponent<EnvMan>().m_dirLight = light;
        env.SetActive(true);

        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();

        var hud = new GameObject("_Hud");
        hud.AddComponent<Hud>();
        hud.AddComponent<MessageHud>();

        Object.Instantiate(ZNetScene.instance.GetPrefab("piece_stonecutter"), SpawnPoint + new Vector3(3f, 0f, 3f),
            Quaternion.Euler(0f, 180f, 0f));
        Object.Instantiate(ZNetScene.instance.GetPrefab("forge"), SpawnPoint + new Vector3(-3f, 0f, 3f),
            Quaternion.Euler(0f, 180f, 0f));
        Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), SpawnPoint + new Vector3(0f, 0f, -4f),
            Quaternion.identity);

        // Game.Start (first frame) spawns the player.
        new GameObject("_Game").AddComponent<Game>();
    }

    // ---- layers, shaders, materials ---------------------------------------

    /// <summary>Names the layers the mod and the stand-in look up, each on the next unnamed layer.</summary>
    private static void SetUpLayers()
    {
        int layer = 0;
        foreach (string name in new[] { "character", "piece", "piece_nonsolid", "terrain", "item", "ghost", "static_solid", "Default_small", "vehicle" })
        {
            if (LayerMask.NameToLayer(name) >= 0)
            {
                continue;
            }
            while (LayerMask.LayerToName(layer) != "")
            {
                layer++;
            }
            // Unity itself has no call to name a layer at run time; there, layer names come only
            // from the project's Tags and Layers settings.
            LayerMask.SetLayerName(layer, name);
        }
    }

    private static void SetUpShaders()
    {
        // Unity has no Shader.Register; there, Shader.Find finds only shaders already in the
        // build, and their properties come from the shader source rather than a list given at run
        // time.
        Shader.Register("Standard", 2000, "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_BumpMap",
            "_BumpScale", "_EmissionColor", "_Mode");
        Shader.Register("Custom/Piece", 2000, "_Color", "_MainTex", "_BumpMap", "_BumpScale", "_Glossiness", "_Metallic",
            "_ValueNoise", "_EmissionColor");
        Shader.Register("Legacy Shaders/Particles/Multiply", 3000, "_MainTex", "_InvFade");
        Shader.Register("Legacy Shaders/Particles/Additive", 3000, "_TintColor", "_MainTex", "_InvFade");
        Shader.Register("Sprites/Default", 3000, "_Color", "_MainTex");
        Shader.Register("Legacy Shaders/Diffuse", 2000, "_Color", "_MainTex");
    }

    private static void SetUpMaterials()
    {
        Material crystal = Mat("crystal_window", "Standard", new Color(0.75f, 0.85f, 1f, 0.35f));
        crystal.SetFloat("_Mode", 3f);
        crystal.SetFloat("_Glossiness", 0.95f);
        crystal.renderQueue = 3000;
        Mat("metalwall", "Custom/Piece", new Color(0.35f, 0.35f, 0.38f)).SetFloat("_Metallic", 0.8f);
        Mat("stone_mat", "Custom/Piece", new Color(0.6f, 0.6f, 0.58f));
        Mat("wood", "Custom/Piece", new Color(0.55f, 0.38f, 0.22f));
        Mat("ironnails", "Standard", new Color(0.45f, 0.45f, 0.47f)).SetFloat("_Metallic", 0.9f);
        Mat("plants", "Standard", new Color(0.4f, 0.6f, 0.2f));
    }

    private static Material Mat(string name, string shader, Color color)
    {
        var m = new Material(Shader.Find(shader)) { name = name, color = color, hideFlags = HideFlags.DontUnloadUnusedAsset };
        s_materials[name] = m;
        return m;
    }

    private static Mesh Cube()
    {
        if (s_cube == null)
        {
            GameObject prim = GameObject.CreatePrimitive(PrimitiveType.Cube);
            s_cube = prim.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(prim);
        }
        return s_cube;
    }

    // ---- prefabs -------------------------------------------------------------

    private static GameObject Prefab(string name, string layer)
    {
        var go = new GameObject(name);
        go.transform.SetParent(PrefabRoot.transform, false);
        go.layer = LayerMask.NameToLayer(layer);
        return go;
    }

    /// <summary>A box child "model" with the named material, its centre at center and of the given size.</summary>
    private static void Model(GameObject parent, Vector3 center, Vector3 size, string mat)
    {
        var m = new GameObject("model") { layer = parent.layer };
        m.transform.SetParent(parent.transform, false);
        m.transform.localPosition = center;
        m.transform.localScale = size;
        m.AddComponent<MeshFilter>().sharedMesh = Cube();
        m.AddComponent<MeshRenderer>().sharedMaterial = s_materials[mat];
    }

    /// <summary>An item in stacks of 50, named "$item_" and its prefab name in lower case (the mod knows crystal as "$item_crystal").</summary>
    private static GameObject Item(string name, string mat)
    {
        GameObject go = Prefab(name, "item");
        go.AddComponent<ZNetView>();
        ItemDrop.ItemData.SharedData s = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        s.m_name = "$item_" + name.ToLowerInvariant();
        s.m_maxStackSize = 50;
        go.AddComponent<Rigidbody>();
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(0.2f, 0.1f, 0.2f);
        box.center = new Vector3(0f, 0.05f, 0f);
        Model(go, box.center, box.size, mat);
        return go;
    }

    /// <summary>
    /// A wall-like piece named "$" and its prefab name, centred on its pivot, with snap points on
    /// the corners (and edge middles when larger than 1 m).
    /// </summary>
    private static GameObject Wall(string name, Vector3 size, string mat, Piece.PieceCategory category,
        CraftingStation station, params (string item, int amount)[] cost)
    {
        GameObject go = Prefab(name, "piece");
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$" + name;
        piece.m_category = category;
        piece.m_craftingStation = station;
        piece.m_resources = Requirements(cost);
        go.AddComponent<WearNTear>();
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        Model(go, Vector3.zero, size, mat);

        Vector3 h = size * 0.5f;
        bool deep = size.z >= 0.5f;
        foreach (float x in new[] { -h.x, h.x })
        {
            foreach (float y in new[] { -h.y, h.y })
            {
                foreach (float z in deep ? new[] { -h.z, h.z } : new[] { 0f })
                {
                    SnapPoint(go, new Vector3(x, y, z));
                }
            }
        }
        if (size.x > 1f)
        {
            SnapPoint(go, new Vector3(0f, -h.y, 0f));
            SnapPoint(go, new Vector3(0f, h.y, 0f));
            SnapPoint(go, new Vector3(-h.x, 0f, 0f));
            SnapPoint(go, new Vector3(h.x, 0f, 0f));
        }
        return go;
    }

    private static void SnapPoint(GameObject piece, Vector3 at)
    {
        var sp = new GameObject("snappoint") { tag = "snappoint" };
        sp.transform.SetParent(piece.transform, false);
        sp.transform.localPosition = at;
        sp.SetActive(false);
    }

    /// <summary>A crafting station standing on its pivot; piece and station are named "$" and its prefab name.</summary>
    private static CraftingStation Station(string name, Vector3 size, CraftingStation needs, params (string item, int amount)[] cost)
    {
        GameObject go = Prefab(name, "piece");
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$" + name;
        piece.m_category = Piece.PieceCategory.Crafting;
        piece.m_craftingStation = needs;
        piece.m_resources = Requirements(cost);
        go.AddComponent<WearNTear>();
        CraftingStation station = go.AddComponent<CraftingStation>();
        station.m_name = piece.m_name;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y * 0.5f, 0f);
        Model(go, box.center, size, name == "forge" ? "stone_mat" : "wood");
        return station;
    }

    private static Piece.Requirement[] Requirements((string item, int amount)[] cost)
    {
        var list = new List<Piece.Requirement>();
        foreach (var c in cost)
        {
            list.Add(new Piece.Requirement
            {
                m_resItem = ObjectDB.instance.GetItemPrefab(c.item).GetComponent<ItemDrop>(),
                m_amount = c.amount,
                m_recover = true
            });
        }
        return list.ToArray();
    }

    private static GameObject PlayerPrefab()
    {
        GameObject go = Prefab("Player", "character");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncAnimation>();
        Player player = go.AddComponent<Player>();
        var eye = new GameObject("EyePos") { layer = go.layer };
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        player.m_eye = eye.transform;
        return go;
    }
}
