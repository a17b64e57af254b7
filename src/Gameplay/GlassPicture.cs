/*
 * Networked glass picture whose spec, grid and glow material are looked up from Pictures by Key.
 * Networked instances join the shared Live list and mark SunGlass dirty on creation and
 * destruction; ghosts without a ZDO do neither.
 */
using System.Collections.Generic;
using ChurchGlass.Core;
using ChurchGlass.Visual;
using UnityEngine;

namespace ChurchGlass.Gameplay
{
    /// <summary>A picture in the glass.</summary>
    public class GlassPicture : MonoBehaviour
    {
        public string Key;

        MeshRenderer _glassR;
        Material _glow;
        bool _ghost;

        public static readonly List<GlassPicture> Live = new List<GlassPicture>();

        public PictureSpec Spec => Pictures.SpecOf(Key);
        public Vector3 GlassCenter => transform.position;
        public PlaneGrid Grid => Pictures.GridOf(Key);
        /// <summary>
        /// Half the spec's diagonal; for example, a 3×4 picture gives 0.5 × 5 = 2.5.
        /// </summary>
        public float Radius => 0.5f * Mathf.Sqrt((float)(Spec.Width * Spec.Width + Spec.Height * Spec.Height));

        void Awake()
        {
            var t = transform.Find("visual/glass");
            if (t != null)
            {
                _glassR = t.GetComponent<MeshRenderer>();
            }
            var nview = GetComponent<ZNetView>();
            _ghost = nview == null || nview.GetZDO() == null;
            if (!_ghost)
            {
                Live.Add(this);
                SunGlass.MarkDirty();
            }
        }

        void OnDestroy()
        {
            if (_ghost) return;
            Live.Remove(this);
            SunGlass.MarkDirty();
        }

        public Material NewGlow() => Pictures.NewGlow(Key);

        public void SetGlow(Material glow)
        {
            // Setting the same non-null material again is skipped.
            if (_glassR == null || (glow != null && glow == _glow)) return;
            _glow = glow;
            var mats = _glassR.sharedMaterials;
            // Only a three-material renderer gets slot 1 swapped; the array is written back
            // because sharedMaterials returns a copy.
            if (mats.Length == 3) { mats[1] = glow; _glassR.sharedMaterials = mats; }
        }
    }
}
