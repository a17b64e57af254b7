using System.Collections.Generic;
using ChurchGlass.Core;
using UnityEngine;

namespace ChurchGlass.Gameplay
{
    // One painted picture in the world.
    public class GlassPicture : MonoBehaviour
    {
        public static readonly List<GlassPicture> Live = new List<GlassPicture>();

        public string Key;

        public PictureSpec Spec => Pictures.SpecOf(Key);
        public Vector3 GlassCenter => transform.position;
        public PlaneGrid Grid => Pictures.GridOf(Key);
        /// <summary>
        /// Half the diagonal of the picture, so a circle of this radius covers the whole rectangle.
        /// </summary>
        public float Radius => 0.5f * Mathf.Sqrt(Spec.Width * Spec.Width + Spec.Height * Spec.Height);

        private MeshRenderer _glassR;
        // The slot in use now, remembered so the same one is not asked for twice a frame.
        private Material _glow;
        private bool _ghost;

        private void Awake()
        {
            var glass = transform.Find("visual/glass");
            if (glass != null) _glassR = glass.GetComponent<MeshRenderer>();

            var nview = GetComponent<ZNetView>();
            // A piece without a ZDO is the placement ghost, and is kept out of Live.
            _ghost = nview == null || nview.GetZDO() == null;
            if (_ghost) return;
            Live.Add(this);
            SunGlass.MarkDirty();
        }

        private void OnDestroy()
        {
            if (_ghost) return;
            Live.Remove(this);
            SunGlass.MarkDirty();
        }

        // A slot to light this picture with.
        public Material NewGlow() => Pictures.NewGlow(Key);

        // Changing the slot resets it to lights off; asking for the one already in use does not,
        // which is what lets it be refreshed every frame without the fade starting over.
        public void SetGlow(Material glow)
        {
            if (_glassR == null || glow != null && glow == _glow) return;
            _glow = glow;
            var m = _glassR.sharedMaterials;
            // Only a renderer with the three slots of shine, glow and multiply is touched.
            if (m.Length == 3) { m[1] = glow; _glassR.sharedMaterials = m; }
        }
    }
}
