// Stand-in of the game's building pieces for the ChurchGlass mod: Piece, PieceTable, WearNTear, CraftingStation, EffectList.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>A buildable piece: its build menu entry, cost, station and snap points.</summary>
public class Piece : MonoBehaviour
{
    /// <summary>Build menu tabs of the stand-in's pieces; tabs added by name take the values after these.</summary>
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
        /// <summary>Given back when the piece is taken down.</summary>
        public bool m_recover;
    }

    /// <summary>Placed pieces of the world (not prefabs, not the placement ghost).</summary>
    public static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    /// <summary>Placing it with the tool repairs (or, for the mod's cutters, cuts) instead of building.</summary>
    public bool m_repairPiece;
    public bool m_canBeRemoved = true;

    // Text and placement rules the mod sets or reads; nothing here shows the text or heeds the rules.
    public string m_description;
    public bool m_canRotate;
    public bool m_allowRotatedOverlap;
    public bool m_groundOnly;
    public bool m_groundPiece;
    public bool m_allowedInDungeons;
    public bool m_noClipping;
    public bool m_waterPiece;
    public bool m_noInWater;

    [NonSerialized]
    public long m_creator;
    /// <summary>Set by the mod; nothing here reads it.</summary>
    [NonSerialized]
    public int m_creatorPlatformUserIDIndex;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        s_allPieces.Add(this);
        m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
        }
    }

    public long GetCreator()
    {
        return m_creator;
    }

    /// <summary>The snap points: direct children tagged "snappoint" (inactive objects).</summary>
    public void GetSnapPoints(List<Transform> points)
    {
        foreach (Transform t in transform)
        {
            if (t.CompareTag("snappoint"))
            {
                points.Add(t);
            }
        }
    }

    public bool CanBeRemoved()
    {
        return m_canBeRemoved;
    }

    /// <summary>Puts the recoverable requirements beside the piece as item stacks; nothing for a piece built for free.</summary>
    public void DropResources()
    {
        if (m_nview != null && CheatUtils.IsCheated(m_nview.GetZDO()))
        {
            return;
        }
        Vector3 at = transform.position + Vector3.up * 0.5f;
        foreach (Requirement req in m_resources)
        {
            if (req.m_resItem == null || !req.m_recover || req.m_amount <= 0)
            {
                continue;
            }
            ItemDrop.ItemData data = req.m_resItem.m_itemData.Clone();
            data.m_dropPrefab = req.m_resItem.gameObject;
            int max = Math.Max(1, data.m_shared.m_maxStackSize);
            for (int left = req.m_amount; left > 0; left -= max)
            {
                ItemDrop.DropItem(data, Math.Min(left, max), at, Quaternion.identity);
            }
        }
    }
}

/// <summary>
/// The pieces a tool builds, and the build menu: the pieces the player may choose, by tab, and
/// the chosen one of each tab.
/// </summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();

    /// <summary>Offered pieces per tab (index = category value).</summary>
    [NonSerialized]
    public List<List<Piece>> m_availablePieces = new List<List<Piece>>();
    [NonSerialized]
    public Piece.PieceCategory m_selectedCategory;

    private readonly Dictionary<int, int> m_selectedPiece = new Dictionary<int, int>();

    /// <summary>Offers the pieces the player knows (HaveRequirements with IsKnown).</summary>
    public void UpdateAvailable(Player player)
    {
        m_availablePieces.Clear();
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null || !player.HaveRequirements(piece, Player.RequirementMode.IsKnown))
            {
                continue;
            }
            int c = Math.Max(0, (int)piece.m_category);
            while (m_availablePieces.Count <= c)
            {
                m_availablePieces.Add(new List<Piece>());
            }
            m_availablePieces[c].Add(piece);
        }
        // An empty tab gives way to the first tab that has pieces.
        if (GetPiecesInCategory(m_selectedCategory).Count == 0)
        {
            int first = m_availablePieces.FindIndex(l => l.Count > 0);
            if (first >= 0)
            {
                m_selectedCategory = (Piece.PieceCategory)first;
            }
        }
    }

    public List<Piece> GetPiecesInCategory(Piece.PieceCategory category)
    {
        int c = (int)category;
        return c >= 0 && c < m_availablePieces.Count ? m_availablePieces[c] : new List<Piece>();
    }

    public void SetCategory(Piece.PieceCategory category)
    {
        m_selectedCategory = category;
    }

    /// <summary>Chooses the piece at index.x of the current tab.</summary>
    public void SetSelected(Vector2Int index)
    {
        m_selectedPiece[(int)m_selectedCategory] = index.x;
    }

    public Piece GetSelectedPiece()
    {
        List<Piece> list = GetPiecesInCategory(m_selectedCategory);
        if (list.Count == 0)
        {
            return null;
        }
        m_selectedPiece.TryGetValue((int)m_selectedCategory, out int i);
        return list[Mathf.Clamp(i, 0, list.Count - 1)];
    }

    /// <summary>Where an offered piece sits: its tab and its place in the tab (x).</summary>
    public bool GetPieceIndex(Piece piece, out Vector2Int index, out Piece.PieceCategory category)
    {
        for (int c = 0; c < m_availablePieces.Count; c++)
        {
            List<Piece> list = m_availablePieces[c];
            int i = list.FindIndex(p => p == piece || (piece != null && p != null && p.gameObject.name == piece.gameObject.name));
            if (i >= 0)
            {
                index = new Vector2Int(i, 0);
                category = (Piece.PieceCategory)c;
                return true;
            }
        }
        index = new Vector2Int(0, 0);
        category = Piece.PieceCategory.Misc;
        return false;
    }
}

/// <summary>Health and looks of a placed piece; taking it down drops its resources.</summary>
public class WearNTear : MonoBehaviour
{
    /// <summary>What a piece is made of; the mod makes its pieces of stone.</summary>
    public enum MaterialType
    {
        Stone
    }

    // Looks, weathering, support and damage: the mod sets or reads them; nothing wears, falls or takes damage here.
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject[] m_fragmentRoots;
    public bool m_noRoofWear;
    public bool m_noSupportWear;
    public bool m_supports;
    public MaterialType m_materialType;
    public HitData.DamageModifiers m_damages;

    /// <summary>Full health.</summary>
    public float m_health = 100f;

    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
    }

    /// <summary>A newly placed piece starts at full health.</summary>
    public void OnPlaced()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        }
    }

    public float GetHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    }

    /// <summary>Back to full health; false when it was not damaged.</summary>
    public bool Repair()
    {
        if (GetHealth() >= m_health)
        {
            return false;
        }
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        return true;
    }

    /// <summary>Takes the piece down; its recoverable resources drop beside it unless blockDrop.</summary>
    public bool Remove(bool blockDrop)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        if (!blockDrop && m_piece != null)
        {
            m_piece.DropResources();
        }
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }
}

/// <summary>How a piece takes each kind of damage. Nothing deals damage here, so every piece takes it normally.</summary>
public class HitData
{
    public enum DamageModifier
    {
        Normal
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
    }
}

/// <summary>A crafting station: the player learns it when near, and building with it needs one in range.</summary>
public class CraftingStation : MonoBehaviour
{
    /// <summary>Placed stations of the world.</summary>
    public static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 20f;

    private void Awake()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview == null || nview.IsValid())
        {
            s_allStations.Add(this);
        }
    }

    private void OnDestroy()
    {
        s_allStations.Remove(this);
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        return s_allStations.FirstOrDefault(s => s != null && s.m_name == name
            && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
    }
}

/// <summary>Effects (sound, particles) made when something happens. Nothing is heard or drawn here, so none are made.</summary>
public class EffectList
{
    public void Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID owner)
    {
    }
}
