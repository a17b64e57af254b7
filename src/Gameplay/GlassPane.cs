/*
 * Networked stained-glass pane. On Awake it reads its outline, unit cost and colour from the ZDO,
 * or first seeds them from a pending spawn or from the current placement ghost, then builds
 * meshes, colliders and snap points and joins the shared Live list. Colour changes go through
 * RequestColor, which writes the ZDO and broadcasts an RPC that each client applies, while cuts
 * arrive by RPC and only the owner splits the pane. Version is bumped when a networked pane
 * appears or disappears or an outline changes, and SunGlass.MarkDirty follows visible changes.
 * Instances without a ZDO are ghosts that never join Live or register RPCs.
 */
using System.Collections.Generic;
using ChurchGlass.Core;
using ChurchGlass.Visual;
using UnityEngine;

namespace ChurchGlass.Gameplay
{
    /// <summary>Stained glass pane. Keeps its outline, unit cost and colour in its network state.</summary>
    public class GlassPane : MonoBehaviour
    {
        public ShapeKind Kind;
        public PaneSize Size;
        public bool Legacy;

        /// <summary>
        /// -1 means no colour applied yet; SetShape's glass rebuild and UpdateCost both skip while
        /// it is negative.
        /// </summary>
        public int ColorId { get; private set; } = -1;
        public bool Gone { get; internal set; }
        public bool IsGhost { get; private set; }

        public List<V2> Shape { get; private set; }
        public int Units { get; private set; }
        public float Reach { get; private set; }

        /// <summary>
        /// Holds only networked panes: ghosts are never added, and OnDestroy removes the rest.
        /// </summary>
        public static readonly List<GlassPane> Live = new List<GlassPane>();

        /// <summary>
        /// Incremented on each networked pane's Awake and OnDestroy and on each outline-key change
        /// in SetShape.
        /// </summary>
        public static int Version;

        /// <summary>
        /// One-shot handoff: the next networked pane to Awake writes these values into its ZDO and
        /// clears this field.
        /// </summary>
        internal static Spawn Pending;
        internal sealed class Spawn
        {
            public List<V2> Outline;
            public int Units;
            public int Color;
        }

        public int PrefabColor = -1;

        ZNetView _nview;
        MeshFilter _glass;
        MeshFilter _lead;
        MeshFilter _shadow;
        MeshRenderer _glassR;
        Piece _piece;
        Material _glow;
        /// <summary>
        /// Key of the outline the current meshes were built from; it is seeded with the prefab
        /// shape's key, so a stored shape equal to the prefab one skips the rebuild.
        /// </summary>
        string _outlineKey;

        /// <summary>
        /// Colour as persisted, normalised through Palette; without a valid view, or when the key
        /// is unset, it falls back to ColorId.
        /// </summary>
        public int StoredColor
        {
            get
            {
                var zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
                if (zdo == null) return ColorId;
                return Palette.Get(zdo.GetInt(Keys.Color, ColorId)).Id;
            }
        }

        public long Creator => _piece != null ? _piece.GetCreator() : 0L;

        public Plane Plane => new Plane(transform.forward, transform.position);

        /// <summary>
        /// Legacy panes take their outline from the Kind/Size table; others default to a 1×1
        /// rectangle.
        /// </summary>
        public List<V2> PrefabShape => Legacy ? Shapes.Get(Kind, Size).Outline : Outline.Rect(1, 1);

        /// <summary>
        /// Legacy cost comes from the table; otherwise it is derived from the outline's signed
        /// area.
        /// </summary>
        int DefaultUnits(List<V2> shape) => Legacy ? Shapes.Cost(Kind, Size) : Outline.Units(Poly.SignedArea(shape));

        void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            // A missing child yields null, and each later mesh update checks for that.
            _glass = Find("visual/glass", out _glassR);
            _lead = Find("visual/lead", out _);
            _shadow = Find("visual/shadow", out _);
            _outlineKey = Outline.Key(PrefabShape);

            var zdo = _nview != null ? _nview.GetZDO() : null;
            // No ZDO means a placement preview: it shows the selection's ghost shape and units and
            // stays out of Live and RPCs.
            if (zdo == null)
            {
                IsGhost = true;
                Shape = PrefabShape;
                Units = DefaultUnits(Shape);
                if (!Legacy) SetShape(Selection.GhostShape(), Selection.GhostUnits());
                ApplyColor(PrefabColor >= 0 ? PrefabColor : 0);
                return;
            }

            // A pending spawn wins over placement seeding and is cleared, so it applies to one
            // pane only.
            if (Pending != null)
            {
                zdo.Set(Keys.Outline, Outline.Encode(Pending.Outline));
                zdo.Set(Keys.Units, Pending.Units);
                zdo.Set(Keys.Color, Pending.Color);
                Pending = null;
            }
            else if (Selection.Placing && !Legacy && zdo.GetInt(Keys.Color, -1) < 0)
            {
                zdo.Set(Keys.Color, PrefabColor);
                var shape = Selection.GhostShape();
                if (Formats.Of(shape) != 0) zdo.Set(Keys.Outline, Outline.Encode(shape));
                zdo.Set(Keys.Units, Selection.GhostUnits());
            }

            // A missing or undecodable outline falls back to the prefab shape, and units of -1
            // mean unset, so the cost is recomputed from the shape.
            var shapeNow = Outline.Decode(zdo.GetByteArray(Keys.Outline)) ?? PrefabShape;
            var unitsNow = zdo.GetInt(Keys.Units, -1);
            SetShape(shapeNow, unitsNow >= 0 ? unitsNow : DefaultUnits(shapeNow));

            var colorId = zdo.GetInt(Keys.Color, -1);
            if (colorId < 0)
            {
                colorId = PrefabColor >= 0 ? PrefabColor : 0;
                // Only the owner persists the default, so other clients do not write to a ZDO they
                // don't own.
                if (_nview.IsOwner()) zdo.Set(Keys.Color, colorId);
            }

            _nview.Register<int>(Keys.RpcSetColor, RPC_SetColor);
            _nview.Register<ZPackage>(Keys.RpcCut, RPC_Cut);

            // Runs after SetShape, whose glass rebuild was skipped because ColorId was still -1,
            // so the glass mesh is built here from the stored shape.
            ApplyColor(colorId);
            Live.Add(this);
            Version++;
            SunGlass.MarkDirty();
        }

        MeshFilter Find(string path, out MeshRenderer r)
        {
            var t = transform.Find(path);
            r = t != null ? t.GetComponent<MeshRenderer>() : null;
            return t != null ? t.GetComponent<MeshFilter>() : null;
        }

        void OnDestroy()
        {
            if (!IsGhost) { Version++; Live.Remove(this); SunGlass.MarkDirty(); }
        }

        /// <summary>
        /// Ownership is claimed before the ZDO write; the broadcast then makes every client, this
        /// one included, apply the colour.
        /// </summary>
        public void RequestColor(int colorId)
        {
            if (_nview == null || !_nview.IsValid()) return;
            colorId = Palette.Get(colorId).Id;
            _nview.ClaimOwnership();
            _nview.GetZDO().Set(Keys.Color, colorId);
            _nview.InvokeRPC(ZNetView.Everybody, Keys.RpcSetColor, colorId);
        }

        /// <summary>
        /// Redraws only when the persisted colour differs from the one shown.
        /// </summary>
        public void Resync()
        {
            if (IsGhost || _nview == null || !_nview.IsValid()) return;
            var stored = StoredColor;
            if (stored == ColorId) return;
            ApplyColor(stored);
            SunGlass.MarkDirty();
        }

        void RPC_Cut(long sender, ZPackage pkg)
        {
            // Only the owner of a pane not yet Gone splits it, so the cut happens once.
            if (!_nview.IsValid() || !_nview.IsOwner() || Gone) return;
            // At most 160 outlines are read; undecodable ones are dropped, and fewer than two
            // valid parts cancel the cut.
            const int MaxPieces = 160;
            var parts = new List<List<V2>>();
            var count = pkg.ReadInt();
            for (var i = 0; i < count && i < MaxPieces; i++)
            {
                var o = Outline.Decode(pkg.ReadByteArray());
                if (o != null) parts.Add(o);
            }
            if (parts.Count < 2) return;
            Cutting.SpawnPieces(this, parts);
        }

        void RPC_SetColor(long sender, int colorId)
        {
            colorId = Palette.Get(colorId).Id;
            // Every client redraws, but only the owner persists.
            if (_nview.IsOwner()) _nview.GetZDO().Set(Keys.Color, colorId);
            ApplyColor(colorId);
            SunGlass.MarkDirty();
        }

        public void ApplyColor(int colorId)
        {
            colorId = Palette.Get(colorId).Id;
            // Ids that normalise to the shown colour cause no mesh rebuild.
            if (colorId == ColorId) return;
            ColorId = colorId;

            if (_glass != null) _glass.sharedMesh = PaneMesh.Glass(Shape, colorId);
            UpdateCost();
        }

        public void SetShape(List<V2> shape, int units)
        {
            // Negative units clamp to 0, which UpdateCost turns into an empty resource list.
            Units = Mathf.Max(0, units);
            var key = Outline.Key(shape);
            // Meshes, colliders and snap points are rebuilt only when the outline key changes;
            // Units and Reach always update.
            var rebuild = key != _outlineKey;
            Shape = shape;
            Reach = (float)Outline.Reach(shape);

            if (rebuild)
            {
                _outlineKey = key;
                Version++;
                if (_glass != null && ColorId >= 0) _glass.sharedMesh = PaneMesh.Glass(shape, ColorId);
                if (_lead != null) _lead.sharedMesh = PaneMesh.Lead(shape);
                if (_shadow != null) _shadow.sharedMesh = PaneMesh.Shadow(shape);

                // DestroyImmediate removes the old colliders and snap points at once, before their
                // replacements are added in the same call.
                foreach (var old in GetComponents<MeshCollider>()) DestroyImmediate(old);
                foreach (var part in PaneMesh.Colliders(shape))
                {
                    var col = gameObject.AddComponent<MeshCollider>();
                    col.sharedMesh = part;
                    col.convex = true;
                }

                // Iterates backwards because destroying a child shifts the indices of later ones.
                for (var i = transform.childCount - 1; i >= 0; i--)
                {
                    var child = transform.GetChild(i);
                    if (child.CompareTag("snappoint")) DestroyImmediate(child.gameObject);
                }
                Pieces.AddSnapPoints(gameObject, Outline.SnapPoints(shape));
            }

            UpdateCost();
        }

        void UpdateCost()
        {
            // No cost is set until a colour is known; if the colour has no drop item, the previous
            // resources stay.
            if (_piece == null || ColorId < 0) return;
            var item = Items.Drop(ColorId);
            if (item == null) return;
            // Cost is Units of the colour's item, recovered on deconstruction.
            _piece.m_resources = Units > 0
                ? new[] { new Piece.Requirement { m_resItem = item, m_amount = Units, m_recover = true } }
                : System.Array.Empty<Piece.Requirement>();
        }

        public void SetGlow(Material glow)
        {
            if (_glassR == null) return;
            // Reassigning the same non-null material is a no-op; null always reapplies the default
            // Mats.Glow.
            if (glow != null && glow == _glow) return;
            _glow = glow;
            _glassR.sharedMaterials = new[] { Mats.Shine, glow != null ? glow : Mats.Glow, Mats.Multiply };
        }

        /// <summary>World positions of the outline, in order, for marching ants.</summary>
        public void WorldOutline(List<Vector3> into)
        {
            into.Clear();
            foreach (var p in Shape)
                into.Add(transform.TransformPoint(PaneMesh.V(p, 0f)));
        }

        /// <summary>
        /// Appearance key: outline key plus colour id, so panes with equal shape and colour share
        /// it.
        /// </summary>
        public string Look => _outlineKey + "/" + ColorId;
    }
}
