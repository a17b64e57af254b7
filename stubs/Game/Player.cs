// Stand-in of the game's characters for the ChurchGlass mod: Character, Humanoid and the local Player with its build mode.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    /// <summary>The eye: a child at head height; its rotation is the look direction.</summary>
    public Transform m_eye;

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public Rigidbody m_body;
    [NonSerialized]
    public ZSyncAnimation m_zanim;

    /// <summary>Yaw of the look (the body turns with it) and pitch in degrees, positive looking down.</summary>
    [NonSerialized]
    public Quaternion m_lookYaw = Quaternion.identity;
    [NonSerialized]
    public float m_lookPitch;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_lookYaw = Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f);
    }

    /// <summary>Nothing harms a character here.</summary>
    public bool IsDead()
    {
        return false;
    }

    /// <summary>Nothing moves a character from place to place here.</summary>
    public bool IsTeleporting()
    {
        return false;
    }

    public ZDOID GetZDOID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    /// <summary>Looks along dir: the body turns to its yaw, the eye to its pitch.</summary>
    public void SetLookDir(Vector3 dir)
    {
        if (dir.sqrMagnitude < 1e-8f)
        {
            return;
        }
        dir = dir.normalized;
        var flat = new Vector3(dir.x, 0f, dir.z);
        if (flat.sqrMagnitude > 1e-8f)
        {
            m_lookYaw = Quaternion.LookRotation(flat);
        }
        m_lookPitch = -Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg;
        transform.rotation = m_lookYaw;
        UpdateEyeRotation();
    }

    public void UpdateEyeRotation()
    {
        if (m_eye != null)
        {
            m_eye.rotation = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f);
        }
    }

    public void FaceLookDirection()
    {
        transform.rotation = m_lookYaw;
    }
}

/// <summary>A character with an inventory and an item in the right hand.</summary>
public class Humanoid : Character
{
    [NonSerialized]
    public Inventory m_inventory = new Inventory(8, 4);
    [NonSerialized]
    public ItemDrop.ItemData m_rightItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory.m_onChanged = OnInventoryChanged;
    }

    protected virtual void OnInventoryChanged()
    {
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    /// <summary>Takes an item of the inventory into the right hand.</summary>
    public virtual bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.GetAllItems().Contains(item))
        {
            return false;
        }
        if (m_rightItem != null)
        {
            UnequipItem(m_rightItem);
        }
        m_rightItem = item;
        return true;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item)
    {
        if (item != null && item == m_rightItem)
        {
            m_rightItem = null;
        }
    }
}

/// <summary>
/// The local player. With a tool that has a piece table in the right hand it is in build mode:
/// the placement ghost follows the place ray from the camera and snaps onto nearby snap points;
/// the place button builds (or repairs with a repair-style piece), the remove button takes the
/// aimed piece down, the copy button selects the aimed piece's prefab.
/// </summary>
public class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild,
        IsKnown
    }

    public enum PlacementStatus
    {
        Valid,
        Invalid
    }

    public static Player m_localPlayer;

    public float m_maxPlaceDistance = 8f;
    public float m_placeRotationDegrees = 22.5f;
    /// <summary>How far from the aim point another piece's snap point may be to snap onto it.</summary>
    public float m_snapRange = 1f;

    [NonSerialized]
    public int m_placeRayMask;
    [NonSerialized]
    public int m_removeRayMask;
    [NonSerialized]
    public PieceTable m_buildPieces;
    [NonSerialized]
    public GameObject m_placementGhost;
    /// <summary>The prefab name the ghost was last built for.</summary>
    [NonSerialized]
    public string m_placementGhostLast;
    [NonSerialized]
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    /// <summary>Rotation of the ghost in steps of m_placeRotationDegrees.</summary>
    [NonSerialized]
    public int m_placeRotation;
    /// <summary>The ghost's snap point to snap with, or -1 for the nearest.</summary>
    [NonSerialized]
    public int m_manualSnapPoint = -1;
    /// <summary>Build for free: no station, no materials, nothing taken.</summary>
    [NonSerialized]
    public bool m_noPlacementCost;
    [NonSerialized]
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    [NonSerialized]
    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    [NonSerialized]
    public long m_playerID;

    protected override void Awake()
    {
        base.Awake();
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_placeRayMask = mask;
        m_removeRayMask = mask;
    }

    private void OnDestroy()
    {
        if (m_placementGhost != null)
        {
            Destroy(m_placementGhost);
        }
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    private void Update()
    {
        if (m_localPlayer != this)
        {
            return;
        }
        UpdateEyeRotation();
        UpdateKnownStations();
        UpdatePlacement();
    }

    // ---- modes and messages -----------------------------------------------

    public bool InPlaceMode()
    {
        return m_buildPieces != null;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public bool NoCostCheat()
    {
        return m_noPlacementCost;
    }

    /// <summary>Nothing harms or sees the player here, so this changes nothing.</summary>
    public void SetGodMode(bool godMode)
    {
    }

    /// <summary>Nothing harms or sees the player here, so this changes nothing.</summary>
    public void SetGhostMode(bool ghostMode)
    {
    }

    /// <summary>The player here does not tire: using stamina changes nothing.</summary>
    public void UseStamina(float v)
    {
    }

    /// <summary>Building costs no stamina here.</summary>
    public float GetBuildStamina()
    {
        return 0f;
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg);
        }
    }

    // ---- equipment and knowledge -----------------------------------------

    public override bool EquipItem(ItemDrop.ItemData item)
    {
        if (!base.EquipItem(item))
        {
            return false;
        }
        m_buildPieces = item.m_shared.m_buildPieces;
        if (m_buildPieces != null)
        {
            UpdateAvailablePiecesList();
            SetupPlacementGhost();
        }
        return true;
    }

    public override void UnequipItem(ItemDrop.ItemData item)
    {
        bool wasRight = item != null && item == m_rightItem;
        base.UnequipItem(item);
        if (wasRight)
        {
            m_buildPieces = null;
            DestroyGhost();
        }
    }

    protected override void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
        {
            AddKnownItem(item);
        }
        if (m_rightItem != null && !m_inventory.GetAllItems().Contains(m_rightItem))
        {
            UnequipItem(m_rightItem);
        }
    }

    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (item != null && m_knownMaterial.Add(item.m_shared.m_name))
        {
            UpdateAvailablePiecesList();
        }
    }

    public void AddKnownStation(CraftingStation station)
    {
        if (station != null && !m_knownStations.ContainsKey(station.m_name))
        {
            m_knownStations[station.m_name] = 1;
            UpdateAvailablePiecesList();
        }
    }

    /// <summary>Stations within their build range are learnt.</summary>
    private void UpdateKnownStations()
    {
        foreach (CraftingStation s in CraftingStation.s_allStations.ToList())
        {
            if (s != null && Vector3.Distance(s.transform.position, transform.position) <= s.m_rangeBuild)
            {
                AddKnownStation(s);
            }
        }
    }

    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null)
        {
            m_buildPieces.UpdateAvailable(this);
        }
    }

    /// <summary>
    /// IsKnown: the station is known, then (unless building is free) every material is known.
    /// CanBuild: a station in range and the materials in the inventory, unless building is free.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null)
        {
            return false;
        }
        if (piece.m_craftingStation != null)
        {
            if (mode == RequirementMode.IsKnown)
            {
                if (!m_knownStations.ContainsKey(piece.m_craftingStation.m_name))
                {
                    return false;
                }
            }
            else if (!m_noPlacementCost && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null)
            {
                return false;
            }
        }
        if (m_noPlacementCost)
        {
            return true;
        }
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null)
            {
                continue;
            }
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown ? !m_knownMaterial.Contains(name) : m_inventory.CountItems(name) < req.m_amount)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Takes the requirements (for one build or craft) out of the inventory.</summary>
    public void ConsumeResources(Piece.Requirement[] requirements)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem != null && req.m_amount > 0)
            {
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
            }
        }
    }

    /// <summary>Puts items into the inventory as far as there is room; the rest is dropped in front.</summary>
    public void GiveItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return;
        }
        while (amount > 0 && m_inventory.CanAddItem(prefab, 1))
        {
            m_inventory.AddItem(prefab, 1);
            amount--;
        }
        if (amount <= 0)
        {
            return;
        }
        Message(MessageHud.MessageType.Center, "$inventory_full");
        ItemDrop.ItemData data = drop.m_itemData.Clone();
        data.m_dropPrefab = prefab;
        int max = Math.Max(1, data.m_shared.m_maxStackSize);
        Vector3 at = transform.position + transform.forward * 0.5f + Vector3.up;
        for (; amount > 0; amount -= max)
        {
            ItemDrop.DropItem(data, Math.Min(amount, max), at, Quaternion.identity);
        }
    }

    // ---- build menu ---------------------------------------------------------

    public bool SetSelectedPiece(Piece piece)
    {
        if (m_buildPieces == null || !m_buildPieces.GetPieceIndex(piece, out Vector2Int index, out Piece.PieceCategory category))
        {
            return false;
        }
        SetBuildCategory(category);
        SetSelectedPiece(index);
        return true;
    }

    public void SetSelectedPiece(Vector2Int p)
    {
        if (m_buildPieces == null)
        {
            return;
        }
        m_buildPieces.SetSelected(p);
        SetupPlacementGhost();
    }

    public void SetBuildCategory(Piece.PieceCategory category)
    {
        if (m_buildPieces == null || m_buildPieces.m_selectedCategory == category)
        {
            return;
        }
        m_buildPieces.SetCategory(category);
        SetupPlacementGhost();
    }

    // ---- placement ---------------------------------------------------------

    private void UpdatePlacement()
    {
        if (!InPlaceMode())
        {
            DestroyGhost();
            return;
        }
        Piece selected = m_buildPieces.GetSelectedPiece();
        if (selected == null)
        {
            DestroyGhost();
        }
        else if (m_placementGhost == null || m_placementGhostLast != selected.gameObject.name)
        {
            SetupPlacementGhost();
        }

        float wheel = ZInput.GetMouseScrollWheel();
        if (wheel > 0f)
        {
            m_placeRotation++;
        }
        else if (wheel < 0f)
        {
            m_placeRotation--;
        }
        if (ZInput.GetButtonDown("TabRight"))
        {
            StepSnapPoint(1);
        }
        if (ZInput.GetButtonDown("TabLeft"))
        {
            StepSnapPoint(-1);
        }

        UpdatePlacementGhost();

        if (ZInput.GetButtonDown("Attack"))
        {
            UsePlaceButton();
        }
        if (ZInput.GetButtonDown("Remove"))
        {
            RemovePiece();
        }
        if (ZInput.GetButtonDown("Copy"))
        {
            CopyPiece();
        }
    }

    /// <summary>Cycles the ghost's snap point: automatic (-1), then each point in turn.</summary>
    private void StepSnapPoint(int step)
    {
        var points = new List<Transform>();
        Piece ghost = m_placementGhost != null ? m_placementGhost.GetComponent<Piece>() : null;
        ghost?.GetSnapPoints(points);
        int n = points.Count + 1;
        m_manualSnapPoint = ((m_manualSnapPoint + 1 + step) % n + n) % n - 1;
    }

    private void UsePlaceButton()
    {
        Piece selected = m_buildPieces.GetSelectedPiece();
        if (selected == null)
        {
            return;
        }
        if (selected.m_repairPiece)
        {
            Repair(m_rightItem, selected);
            return;
        }
        if (m_placementGhost == null || m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return;
        }
        if (!HaveRequirements(selected, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        PlacePiece(selected, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, true);
    }

    private void DestroyGhost()
    {
        if (m_placementGhost != null)
        {
            DestroyImmediate(m_placementGhost);
        }
        m_placementGhost = null;
        m_placementStatus = PlacementStatus.Invalid;
    }

    /// <summary>Builds the ghost of the selected piece: a copy without ZDO on the "ghost" layer. Resets the chosen snap point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPlacementGhost()
    {
        DestroyGhost();
        m_manualSnapPoint = -1;
        Piece selected = m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
        if (selected == null)
        {
            return;
        }
        ZNetView.m_forceDisableInit = true;
        try
        {
            m_placementGhost = Instantiate(selected.gameObject);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
        m_placementGhost.name = selected.gameObject.name;
        SetLayerRecursive(m_placementGhost, LayerMask.NameToLayer("ghost"));
        m_placementGhostLast = selected.gameObject.name;
    }

    private static void SetLayerRecursive(GameObject go, int layer)
    {
        go.layer = layer;
        foreach (Transform t in go.transform)
        {
            SetLayerRecursive(t.gameObject, layer);
        }
    }

    /// <summary>
    /// Poses the ghost where the place ray hits, turned by the placement rotation, and snaps it;
    /// hides it when the ray hits nothing in reach. The ghost is valid wherever it is shown.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost()
    {
        if (m_placementGhost == null)
        {
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        // The ghost's yaw: the first Quaternion.Euler(float, float, float) of this method.
        Quaternion rotation = Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f);
        if (!PieceRayTest(out Vector3 point, out _, out _, out _, out _, false))
        {
            m_placementStatus = PlacementStatus.Invalid;
            m_placementGhost.SetActive(false);
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.rotation = rotation;
        m_placementGhost.transform.position = point;
        Piece ghost = m_placementGhost.GetComponent<Piece>();
        if (ghost != null && !ZInput.GetButton("AltPlace"))
        {
            SnapGhost(ghost, point);
        }
        m_placementStatus = PlacementStatus.Valid;
    }

    /// <summary>
    /// Moves the ghost so that its snap point (the chosen one, or else the one nearest the target)
    /// sits on the snap point of another piece nearest to the aim point, if one is within m_snapRange.
    /// </summary>
    private void SnapGhost(Piece ghost, Vector3 aim)
    {
        var own = new List<Transform>();
        ghost.GetSnapPoints(own);
        if (own.Count == 0)
        {
            return;
        }
        Transform target = null;
        float best = m_snapRange;
        var points = new List<Transform>();
        foreach (Piece p in Piece.s_allPieces)
        {
            if (p == null || (p.transform.position - aim).sqrMagnitude > 100f)
            {
                continue;
            }
            points.Clear();
            p.GetSnapPoints(points);
            foreach (Transform sp in points)
            {
                float d = Vector3.Distance(sp.position, aim);
                if (d < best)
                {
                    best = d;
                    target = sp;
                }
            }
        }
        if (target == null)
        {
            return;
        }
        Transform mine;
        if (m_manualSnapPoint >= 0 && m_manualSnapPoint < own.Count)
        {
            mine = own[m_manualSnapPoint];
        }
        else
        {
            mine = own.OrderBy(t => (t.position - target.position).sqrMagnitude).First();
        }
        m_placementGhost.transform.position += target.position - mine.position;
    }

    /// <summary>Would show whether the ghost may be placed; nothing is drawn, so this changes nothing.</summary>
    public void SetPlacementGhostValid(bool valid)
    {
    }

    /// <summary>
    /// The place ray: from the camera along its view, hitting within reach of the eye; the piece
    /// and the ground it hits. There is no water, so water and waterSurface play no part.
    /// </summary>
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap,
        out Collider waterSurface, bool water)
    {
        point = Vector3.zero;
        normal = Vector3.up;
        piece = null;
        heightmap = null;
        waterSurface = null;
        if (!RayFromCamera(m_placeRayMask, out RaycastHit hit))
        {
            return false;
        }
        point = hit.point;
        normal = hit.normal;
        piece = hit.collider.GetComponentInParent<Piece>();
        heightmap = hit.collider.GetComponent<Heightmap>();
        return true;
    }

    private bool RayFromCamera(int mask, out RaycastHit hit)
    {
        hit = default(RaycastHit);
        if (GameCamera.instance == null || m_eye == null)
        {
            return false;
        }
        Transform cam = GameCamera.instance.transform;
        return Physics.Raycast(cam.position, cam.forward, out hit, 50f, mask)
            && hit.collider != null
            && Vector3.Distance(m_eye.position, hit.point) < m_maxPlaceDistance;
    }

    private Piece GetHoveringPiece()
    {
        return RayFromCamera(m_removeRayMask, out RaycastHit hit) ? hit.collider.GetComponentInParent<Piece>() : null;
    }

    /// <summary>
    /// Builds the piece at the pose and pays its requirements, unless building is free. Nothing is
    /// swung or shown here, whatever doAttack and placeEffects ask.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool placeEffects)
    {
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null)
        {
            placed.SetCreator(GetPlayerID());
        }
        ZNetView nview = go.GetComponent<ZNetView>();
        if (m_noPlacementCost)
        {
            // Built for free: taking it down gives nothing back.
            CheatUtils.SetCheated(nview != null ? nview.GetZDO() : null, true);
        }
        else
        {
            ConsumeResources(piece.m_resources);
        }
        WearNTear wear = go.GetComponent<WearNTear>();
        if (wear != null)
        {
            wear.OnPlaced();
        }
        return true;
    }

    /// <summary>Repairs the aimed piece with the tool.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        if (!InPlaceMode())
        {
            return;
        }
        Piece hovered = GetHoveringPiece();
        WearNTear wear = hovered != null ? hovered.GetComponent<WearNTear>() : null;
        if (wear == null || !CheckCanRemovePiece(hovered))
        {
            return;
        }
        if (wear.Repair())
        {
            Message(MessageHud.MessageType.TopLeft, hovered.m_name + " $msg_repaired");
        }
        else
        {
            Message(MessageHud.MessageType.TopLeft, hovered.m_name + " $msg_doesnotneedrepair");
        }
    }

    /// <summary>Working on a piece that needs a station needs that station in range, unless building is free.</summary>
    public bool CheckCanRemovePiece(Piece piece)
    {
        if (m_noPlacementCost || piece.m_craftingStation == null)
        {
            return true;
        }
        if (CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null)
        {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }
        return true;
    }

    /// <summary>Takes the aimed piece down; its recoverable requirements go to the inventory (or in front of the player).</summary>
    public bool RemovePiece()
    {
        Piece piece = GetHoveringPiece();
        if (piece == null || !piece.CanBeRemoved() || !CheckCanRemovePiece(piece))
        {
            return false;
        }
        ZNetView nview = piece.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid())
        {
            return false;
        }
        if (!CheatUtils.IsCheated(nview.GetZDO()))
        {
            foreach (Piece.Requirement req in piece.m_resources)
            {
                if (req.m_resItem != null && req.m_recover && req.m_amount > 0)
                {
                    GiveItem(req.m_resItem.gameObject, req.m_amount);
                }
            }
        }
        ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }

    /// <summary>Selects the aimed piece's prefab in the build menu, with its rotation.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CopyPiece()
    {
        Piece hovered = GetHoveringPiece();
        ZNetView nview = hovered != null ? hovered.GetComponent<ZNetView>() : null;
        GameObject prefab = nview != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(nview.GetPrefabName()) : null;
        Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
        if (piece == null)
        {
            return false;
        }
        if (!SetSelectedPiece(piece))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        m_placeRotation = Mathf.RoundToInt(hovered.transform.rotation.eulerAngles.y / m_placeRotationDegrees);
        return true;
    }
}

/// <summary>Animation triggers of a character; nothing is animated here, so a trigger changes nothing.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    public void SetTrigger(string name)
    {
    }
}
