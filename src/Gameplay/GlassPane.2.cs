using System.Collections.Generic;
using ChurchGlass.Core;
using ChurchGlass.Visual;
using UnityEngine;

namespace ChurchGlass.Gameplay
{
    // One church-window slide in the world.
    public class GlassPane : MonoBehaviour
    {
        public ShapeKind Kind;
        public PaneSize Size;

        public bool IsGhost { get; private set; }
        /// <summary>
        /// The geometry is looked up from Kind and Size each time, so it follows any later change
        /// to either.
        /// </summary>
        public ShapeGeom Geom => Shapes.Get(Kind, Size);
        // The plane the slide is set in, usable before the mesh is built (during placement).
        public Plane Plane => new Plane(transform.forward, transform.position);

        /// <summary>
        /// Only panes that have a ZDO are listed; ghosts stay out.
        /// </summary>
        public static readonly List<GlassPane> Live = new List<GlassPane>();

        public int ColorId { get; private set; } = -1;

        // The colour stored on the object, when no change is pending.
        public int StoredColor => _nview != null && _nview.IsValid()
            ? Palette.Get(_nview.GetZDO().GetInt(Keys.Color, ColorId)).Id
            : ColorId;

        private ZNetView _nview;
        private MeshFilter _glass;
        private MeshRenderer _glassR;
        private Piece _piece;
        private Material _glow;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();

            var glass = transform.Find("visual/glass");
            if (glass != null)
            {
                _glass = glass.GetComponent<MeshFilter>();
                _glassR = glass.GetComponent<MeshRenderer>();
            }

            var zdo = _nview != null ? _nview.GetZDO() : null;
            // With no ZDO the object is the placement ghost: it shows the selected colour and is
            // never listed or networked.
            if (zdo == null)
            {
                IsGhost = true;
                ApplyColor(Selection.Color);
                return;
            }

            // The colour is stored by id on first use: at placement it is the one paid for,
            // otherwise the first colour.
            int id = zdo.GetInt(Keys.Color, -1);
            // The colour is only written by the owner; other peers show the computed id until the
            // ZDO brings the owner's value.
            if (id < 0)
            {
                // Selection.Placing is only true inside Player.PlacePiece, so a pane loaded from
                // the world takes colour 0 instead.
                id = Selection.Placing ? PaidColor() : 0;
                if (_nview.IsOwner()) zdo.Set(Keys.Color, id);
            }

            // The RPC must be registered before any peer can send a recolour.
            _nview.Register<int>(Keys.RpcSetColor, RPC_SetColor);
            ApplyColor(id);
            Live.Add(this);
            SunGlass.MarkDirty();
        }

        private void OnDestroy()
        {
            if (IsGhost) return;
            Live.Remove(this);
            SunGlass.MarkDirty();
        }

        // The first requirement tells the colour paid for, by its item prefab name.
        private int PaidColor()
        {
            var req = _piece != null ? _piece.m_resources : null;
            string item = req != null && req.Length > 0 && req[0].m_resItem != null
                ? req[0].m_resItem.gameObject.name : null;
            foreach (var c in Palette.All)
                if (c.ItemPrefab == item) return c.Id;
            // If no paid item matches a palette colour, the current selection is used.
            return Selection.Color;
        }

        // Repaints the placed piece in another colour: takes ownership, stores the colour and
        // tells every peer.
        public void RequestColor(int colorId)
        {
            if (_nview == null || !_nview.IsValid()) return;
            colorId = Palette.Get(colorId).Id;
            // Ownership is claimed before the write so the ZDO change is the one that spreads to
            // other peers.
            _nview.ClaimOwnership();
            _nview.GetZDO().Set(Keys.Color, colorId);
            _nview.InvokeRPC(ZNetView.Everybody, Keys.RpcSetColor, colorId);
        }

        // Picks up a recolour made before this pane's ZDO had arrived on this peer.
        public void Resync()
        {
            if (IsGhost || _nview == null || !_nview.IsValid()) return;
            int stored = StoredColor;
            if (stored != ColorId)
            {
                ApplyColor(stored);
                SunGlass.MarkDirty();
            }
        }

        private void RPC_SetColor(long sender, int colorId)
        {
            colorId = Palette.Get(colorId).Id;
            if (_nview.IsOwner()) _nview.GetZDO().Set(Keys.Color, colorId);
            ApplyColor(colorId);
            SunGlass.MarkDirty();
        }

        public void ApplyColor(int colorId)
        {
            colorId = Palette.Get(colorId).Id;
            // Skipping an unchanged id avoids rebuilding the mesh and the cost array.
            if (colorId == ColorId) return;
            ColorId = colorId;

            if (_glass != null) _glass.sharedMesh = PaneMesh.Glass(Kind, Size, colorId);

            if (_piece != null)
            {
                // Requirements follow the colour, so deconstructing the pane returns the glass of
                // its current colour.
                var cost = Pieces.PaneCost(Kind, Size, colorId);
                if (cost != null) _piece.m_resources = cost;
            }
        }

        public void SetGlow(Material glow)
        {
            if (_glassR == null) return;
            // Setting the same glow again would replace the materials and restart its fade.
            if (glow != null && glow == _glow) return;      // keeps the fade's own progress
            _glow = glow;
            // The glow sits in the middle material slot; null puts back the default glow.
            _glassR.sharedMaterials = new[] { Mats.Shine, glow == null ? Mats.Glow : glow, Mats.Multiply };
        }

        // The outline in world coordinates, into a list the caller reuses.
        public void WorldOutline(List<Vector3> into)
        {
            into.Clear();
            foreach (var v in Geom.Outline)
                into.Add(transform.TransformPoint(PaneMesh.V(v, 0f)));
        }
    }
}
