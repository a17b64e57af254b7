using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ChurchGlass.Gameplay
{
    /// <summary>
    /// Lets the player see and work through their own glass.
    ///
    /// Glass is the part that is transparent anyway, so it is the part where pulling the camera
    /// forward looks right.
    /// </summary>
    internal static class CameraGlass
    {
        // Panes farther than this, in metres, from the anchor point are never touched.
        private const float Range = 12f;

        // Panes moved off the "piece" layer for this camera update; the finalizer puts them back.
        private static readonly List<GameObject> Moved = new List<GameObject>();
        /// <summary>
        /// -1 marks a layer not looked up yet. NameToLayer also returns -1 for an unknown name.
        /// </summary>
        private static int _pieceLayer = -1;
        private static int _throughLayer = -1;

        /// <summary>
        /// Before the camera update, panes near the line from the player's eye back to the camera
        /// are moved onto a layer the camera does not collide with; afterwards they are restored.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
        private static class SeeThroughGlass
        {
            private static void Prefix(GameCamera __instance)
            {
                // Emptied first so an early return leaves the finalizer nothing to restore.
                Moved.Clear();
                if (!Cfg.CameraThroughGlass.Value || __instance == null) return;

                if (_pieceLayer < 0)
                {
                    _pieceLayer = LayerMask.NameToLayer("piece");
                    _throughLayer = LayerMask.NameToLayer("piece_nonsolid");
                }
                if (_pieceLayer < 0 || _throughLayer < 0) return;

                // If the camera already collides with the see-through layer, moving panes onto it
                // would change nothing.
                if ((__instance.m_blockCameraMask.value & (1 << _throughLayer)) != 0) return;

                Player player = Player.m_localPlayer;
                Vector3 anchor = player != null ? player.m_eye.position : __instance.transform.position;
                // The segment runs from the anchor straight back past the camera's farthest
                // distance, with 1 m to spare.
                Vector3 toward = -__instance.transform.forward * (__instance.m_maxDistance + 1f);

                foreach (GlassPane pane in GlassPane.Live)
                {
                    if (pane == null) continue;
                    GameObject go = pane.gameObject;
                    if (go.layer != _pieceLayer) continue;

                    Vector3 at = go.transform.position;
                    if ((at - anchor).sqrMagnitude > Range * Range) continue;

                    // Distance from the pane to the segment running from the anchor back toward the
                    // camera, so only panes in the camera's way are made see-through.
                    float along = Mathf.Clamp01(Vector3.Dot(at - anchor, toward) / toward.sqrMagnitude);
                    // The pane's own reach gets a 1.2 m margin.
                    float reach = pane.Reach + 1.2f;
                    if ((anchor + toward * along - at).sqrMagnitude > reach * reach) continue;

                    go.layer = _throughLayer;
                    Moved.Add(go);
                }
            }

            /// <summary>
            /// A finalizer runs even if UpdateCamera throws, so a moved pane is never left on the
            /// see-through layer.
            /// </summary>
            private static void Finalizer()
            {
                foreach (GameObject go in Moved)
                    if (go != null) go.layer = _pieceLayer;
                Moved.Clear();
            }
        }
    }
}
