using System;
using System.Collections.Generic;
using ChurchGlass.Core;
using HarmonyLib;
using UnityEngine;

namespace ChurchGlass.Gameplay
{
    /// <summary>
    /// The tool belt: which hammer item is active, the pane format and tilt the player
    /// chose, the hotkeys to change them, and the placement preview that shows the piece
    /// at its real size and tilt.
    /// </summary>
    public static class Selection
    {
        public static int Format { get; private set; }
        public static int Tilt { get; private set; }
        public static bool Placing { get; private set; }

        /// <summary>Raised when a choice changes so the hint panel can refresh at once.</summary>
        public static event Action Changed;

        public static bool Active(out Piece selected)
        {
            // selected is set only when a piece is found, but true is returned only for a pane, a
            // picture or the cutter. A false result can still leave selected non-null.
            selected = null;
            Player player = Player.m_localPlayer;
            if (player == null || !player.InPlaceMode() || player.IsDead() || player.m_buildPieces == null)
            {
                return false;
            }
            selected = player.m_buildPieces.GetSelectedPiece();
            return selected != null && (selected.GetComponent<GlassPane>() != null ||
                                        selected.GetComponent<GlassPicture>() != null ||
                                        selected.GetComponent<GlassCutter>() != null);
        }

        /// <summary>The palette index of the glass the active hammer item is set to, or -1.</summary>
        public static int SelectedColor
        {
            get
            {
                // The result is -1 for a picture or the cutter, which have no glass colour.
                return Active(out Piece piece)
                    ? (piece.GetComponent<GlassPane>() is GlassPane pane ? pane.PrefabColor : -1)
                    : -1;
            }
        }

        /// <summary>The cutter behind the active hammer item, or null.</summary>
        public static GlassCutter SelectedCutter
        {
            get { return Active(out Piece piece) ? piece.GetComponent<GlassCutter>() : null; }
        }

        /// <summary>Silhouette of the current format.</summary>
        public static List<V2> GhostShape()
        {
            PaneFormat format = Formats.Get(Format);
            return Outline.Rect(format.W, format.H);
        }

        /// <summary>Unit cost of the current format.</summary>
        public static int GhostUnits()
        {
            return Formats.Get(Format).Units;
        }

        /// <summary>Choose the pane format and redraw the ghost and the hint panel.</summary>
        public static void SetFormat(int format)
        {
            // The value is passed through Next with a step of 0, so a direct choice follows the
            // same rule as stepping with the hotkeys.
            Format = Formats.Next(format, 0);
            Pieces.ApplyPaneCosts();
            // Reshape the ghost at once, while the player is still choosing.
            GlassPane ghost = GhostPane();
            if (ghost != null)
            {
                ghost.SetShape(GhostShape(), GhostUnits());
            }
            // The event is raised last, after the costs and the ghost match the new format.
            Changed?.Invoke();
        }

        /// <summary>Choose the tilt and redraw the hint panel.</summary>
        public static void SetTilt(int tilt)
        {
            Tilt = Orient.NextTilt(tilt, 0);
            Changed?.Invoke();
        }

        /// <summary>The placement ghost's pane, if any.</summary>
        private static GlassPane GhostPane()
        {
            Player player = Player.m_localPlayer;
            return player != null && player.m_placementGhost != null
                ? player.m_placementGhost.GetComponent<GlassPane>()
                : null;
        }

        /// <summary>The glass ghost's flat tilt as a rotation.</summary>
        public static Quaternion TiltRotation()
        {
            return Quaternion.Euler(Orient.TiltDegrees(Tilt), 0f, 0f);
        }

        /// <summary>
        /// Adds the flat tilt to the yaw the game gives the placement ghost, when the ghost
        /// is a pane or a picture.
        /// </summary>
        public static Quaternion AddTurn(Quaternion yaw)
        {
            try
            {
                Player p = Player.m_localPlayer;
                GameObject ghost = p != null ? p.m_placementGhost : null;
                if (ghost == null)
                {
                    return yaw;
                }
                if (ghost.GetComponent<GlassPane>() != null || ghost.GetComponent<GlassPicture>() != null)
                {
                    return yaw * TiltRotation();
                }
            }
            catch (Exception)
            {
                // Called from inside the placement ghost update: a fault here would
                // otherwise stop the ghost updating every frame.
            }
            return yaw;
        }

        /// <summary>
        /// Hotkeys: the size, tilt and recolour keys; shift steps backwards.  While the
        /// cutter is chosen, its own input takes over.
        /// </summary>
        public static void Update()
        {
            if (!Active(out Piece piece))
            {
                return;
            }
            // Hotkeys are ignored while any window or text field has focus, so typing does not
            // change the pane.
            if (Hud.IsPieceSelectionVisible() || Console.IsVisible() ||
                (Chat.instance != null && Chat.instance.HasFocus()) ||
                Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || TextInput.IsVisible())
            {
                return;
            }

            bool backwards = ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true);
            int step = backwards ? -1 : 1;

            GlassCutter cutter = piece.GetComponent<GlassCutter>();
            // The cutter returns before the pane keys, so its input never also resizes or retilts.
            if (cutter != null)
            {
                Cutting.HandleInput(cutter, backwards);
                return;
            }

            bool isPane = piece.GetComponent<GlassPane>() != null;
            // Format and recolour belong to the pane alone; the tilt is shared.
            if (isPane && ZInput.GetKeyDown(Cfg.KeySize.Value, true))
            {
                SetFormat(Formats.Next(Format, step));
            }
            if (ZInput.GetKeyDown(Cfg.KeyTilt.Value, true))
            {
                SetTilt(Orient.NextTilt(Tilt, step));
            }
            if (isPane && ZInput.GetKeyDown(Cfg.KeyRecolor.Value, true))
            {
                // The glass colour of the hammer item is used. Recolor rejects -1.
                Recolor(Player.m_localPlayer, SelectedColor);
            }
        }

        /// <summary>
        /// Recolour the pane being aimed at: the chosen glass is taken, the old glass given
        /// back.  Nothing happens unless the colour differs and there is enough of the new
        /// glass.  Building for free neither charges nor refunds.
        /// </summary>
        public static bool Recolor(Player player, int color)
        {
            GlassPane pane = Aimed(player);
            if (pane == null || color < 0)
            {
                return false;
            }
            // The same-colour case is rejected before any permission check or inventory change.
            if (pane.ColorId == color)
            {
                player.Message(MessageHud.MessageType.Center, Lang.T("sg_msg_samecolor"));
                return false;
            }
            if (!Cutting.MayChange(player, pane))
            {
                return false;
            }

            bool free = player.NoCostCheat() ||
                (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost));
            ItemDrop wanted = Items.Drop(color);
            ItemDrop returned = Items.Drop(pane.StoredColor);
            // Both items are resolved before anything is taken, so a missing item leaves the
            // inventory untouched.
            if (wanted == null || returned == null)
            {
                return false;
            }

            int units = pane.Units;
            // With zero units, nothing is charged or refunded, even when building is not free.
            if (!free && units > 0)
            {
                Inventory inv = player.GetInventory();
                string wantedName = wanted.m_itemData.m_shared.m_name;
                // The count is checked before removal, so a short player loses nothing.
                if (inv.CountItems(wantedName, -1, true) < units)
                {
                    player.Message(MessageHud.MessageType.Center,
                        Lang.T("sg_msg_noglass", units + " × " + Lang.L(wantedName)));
                    return false;
                }
                // The new glass is removed first, which can free the room the refund needs.
                inv.RemoveItem(wantedName, units, -1, true);
                // Give it back; if there is no room, drop the pile in front of the player.
                if (inv.CanAddItem(returned.gameObject, units))
                {
                    inv.AddItem(returned.gameObject.name, units, 1, 0, 0, "", false, false);
                }
                else
                {
                    // The drop appears half a metre in front of the player and one metre up.
                    GameObject dropped = UnityEngine.Object.Instantiate(returned.gameObject,
                        player.transform.position + player.transform.forward * 0.5f + Vector3.up,
                        Quaternion.identity);
                    if (dropped.GetComponent<ItemDrop>() is ItemDrop drop)
                    {
                        drop.SetStack(units);
                    }
                }
            }

            // The colour is requested only after the inventory has settled. Every early return
            // above leaves the pane as it was.
            pane.RequestColor(color);
            // Only the player's no-cost cheat marks the pane. The global no-build-cost key does
            // not.
            if (player.NoCostCheat() && units > 0)
            {
                ZNetView netview = pane.GetComponent<ZNetView>();
                if (netview != null && netview.IsValid())
                {
                    CheatUtils.SetCheated(netview.GetZDO(), true);
                }
            }

            player.Message(MessageHud.MessageType.TopLeft,
                Lang.T("sg_msg_recolored", Lang.T("sg_color_" + Palette.Get(color).Key)));
            return true;
        }

        /// <summary>The glass pane under the player's crosshair, following the build ray mask.</summary>
        public static GlassPane Aimed(Player player)
        {
            return Aimed(player, out _);
        }

        /// <summary>As <see cref="Aimed(Player)"/>, and the hit itself, for tools that draw on it.</summary>
        public static GlassPane Aimed(Player player, out RaycastHit hit)
        {
            hit = default;
            if (player == null || GameCamera.instance == null)
            {
                return null;
            }
            Transform cam = GameCamera.instance.transform;
            // The ray reaches up to 50 m, but the hit must also lie closer to the eye than the
            // player's placing distance.
            if (!Physics.Raycast(cam.position, cam.forward, out hit, 50f, player.m_removeRayMask) ||
                Vector3.Distance(hit.point, player.m_eye.position) >= player.m_maxPlaceDistance)
            {
                return null;
            }
            // The search walks up the hierarchy, so a hit on a child collider still finds its
            // pane.
            return hit.collider.GetComponentInParent<GlassPane>();
        }

        /// <summary>
        /// The tilt a placed pane stores: the tilt and flat turn whose Euler rotation
        /// reproduces it best, and the yaw they leave.
        /// </summary>
        public static bool FindTilt(Quaternion rot, out int tilt, out float yaw)
        {
            // This tries every tilt with each of the four quarter rolls. It strips that flat part
            // off the rotation and measures how far the rest tips the up axis away from vertical.
            // A pure yaw leaves 0°.
            tilt = 0;
            yaw = 0f;
            float bestAngle = float.MaxValue;
            for (int t = 0; t < Orient.Tilts.Length; t++)
            {
                for (int r = 0; r < 4; r++)
                {
                    Quaternion flat = Quaternion.Euler(Orient.TiltDegrees(t), 0f, 0f) *
                                      Quaternion.Euler(0f, 0f, Orient.RollDegrees(r));
                    // This removes the flat part from the right, the reverse of how AddTurn builds
                    // yaw * TiltRotation(). For example, rot = Euler(0, 90, 0) * flat(t, 0) gives yawOnly
                    // = Euler(0, 90, 0), an angle of 0 and a yaw of 90.
                    Quaternion yawOnly = rot * Quaternion.Inverse(flat);
                    float angle = Vector3.Angle(yawOnly * Vector3.up, Vector3.up);
                    if (angle < bestAngle)
                    {
                        bestAngle = angle;
                        tilt = t;
                        yaw = yawOnly.eulerAngles.y;
                    }
                }
            }
            // Only a fit within 2° counts. On false, tilt and yaw still hold the closest
            // candidate, and callers must not use them.
            return bestAngle < 2f;
        }

        /// <summary>The socket the ghost is held on, by name, or automatic.</summary>
        public static string SnapPointName(Player p)
        {
            if (p == null || p.m_placementGhost == null || p.m_manualSnapPoint < 0)
            {
                return Lang.T("sg_hud_snap_auto");
            }
            List<Transform> points = new List<Transform>();
            p.m_placementGhost.GetComponent<Piece>()?.GetSnapPoints(points);
            // A stored socket index past the ghost's socket count shows as automatic.
            return p.m_manualSnapPoint >= points.Count
                ? Lang.T("sg_hud_snap_auto")
                : Lang.L(points[p.m_manualSnapPoint].name);
        }

        /// <summary>True when the player has learned at least one kind of glass.</summary>
        private static bool KnowsAnyGlass(Player p)
        {
            foreach (GlassColor c in Palette.All)
            {
                if (p.m_knownMaterial.Contains("$" + c.ItemPrefab))
                {
                    return true;
                }
            }
            return false;
        }

        // ----- the cutter takes the mouse wheel -----

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.Internal_GetMouseScrollWheel))]
        private static class SwallowWheel
        {
            private static void Postfix(ref float __result)
            {
                // A zero wheel value needs no change. When WheelPassThrough is set, the real value
                // is returned.
                if (__result == 0f || WheelPassThrough)
                {
                    return;
                }
                // A window above the gameplay is open: the wheel belongs to it.
                if (Hud.IsPieceSelectionVisible() || Minimap.IsOpen() || InventoryGui.IsVisible() ||
                    Menu.IsVisible() || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()))
                {
                    return;
                }
                // Zeroing the result hides the wheel from everything else reading it this frame,
                // while the cutter is chosen.
                if (Active(out Piece piece) && piece.GetComponent<GlassCutter>() != null)
                {
                    // The cutter takes the wheel for itself.
                    __result = 0f;
                }
            }
        }

        /// <summary>When set, the mouse wheel passes through untouched.</summary>
        internal static bool WheelPassThrough;

        // ----- middle click picks up the glass, not only the bare piece -----

        [HarmonyPatch(typeof(Player), nameof(Player.CopyPiece))]
        private static class Pipette
        {
            private static bool Prefix(Player __instance, ref bool __result)
            {
                try
                {
                    GlassPane pane = Aimed(__instance);
                    if (pane == null)
                    {
                        // Returning true lets the game's own CopyPiece run for anything that is
                        // not one of our panes.
                        return true;
                    }
                    GameObject prefab = Pieces.PanePrefab(pane.ColorId);
                    Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                    // Select the hammer item of the pane's colour, its format and its tilt.
                    if (piece == null || !__instance.SetSelectedPiece(piece))
                    {
                        __instance.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                        __result = false;
                        // Returning false skips the original, and __result reports that the copy
                        // failed.
                        return false;
                    }
                    int format = Formats.Of(pane.Shape);
                    if (format >= 0)
                    {
                        SetFormat(format);
                    }
                    if (FindTilt(pane.transform.rotation, out int tilt, out float yaw))
                    {
                        SetTilt(tilt);
                        // This turns the yaw back into the game's rotation steps. For example,
                        // 135° at 22.5° per step gives 6. 350° gives 15.56, which rounds to 16, a
                        // full turn that is equivalent to 0°.
                        __instance.m_placeRotation = Mathf.RoundToInt(yaw / __instance.m_placeRotationDegrees);
                    }
                    __result = true;
                    return false;
                }
                catch (Exception e)
                {
                    ChurchGlassPlugin.Log.LogWarning($"Pipette: {e.Message}");
                    // On a fault, the game's own copy runs instead, so middle click still works.
                    return true;
                }
            }
        }

        // ----- keep the chosen socket while switching between colours -----

        [HarmonyPatch(typeof(Player), nameof(Player.SetupPlacementGhost))]
        private static class KeepSnapPointAcrossGlass
        {
            // The game resets the chosen socket whenever the ghost is rebuilt.  When the
            // last ghost was one of our panes, put it back.
            private static void Prefix(Player __instance, out int __state)
            {
                // Judge by the kind the game last built the ghost for.
                string last = __instance.m_placementGhostLast;
                // -2 marks "do not restore". -1 is a real value meaning the automatic socket, so
                // it must stay distinct from -2.
                __state = last != null && last.StartsWith("sg_pane_") ? __instance.m_manualSnapPoint : -2;
            }

            private static void Postfix(Player __instance, int __state)
            {
                // The socket is restored only when the new ghost is also a pane. A switch to any
                // other piece keeps the game's reset.
                if (__state < -1 || __instance.m_placementGhost == null ||
                    __instance.m_placementGhost.GetComponent<GlassPane>() == null)
                {
                    return;
                }
                __instance.m_manualSnapPoint = __state;
            }
        }

        // Announce while a piece is being placed.
        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        private static class MarkPlacing
        {
            private static void Prefix()
            {
                Selection.Placing = true;
            }

            /// <summary>
            /// The finalizer runs even when PlacePiece throws, so Placing can never stay true.
            /// </summary>
            private static void Finalizer()
            {
                Selection.Placing = false;
            }
        }

        // ----- a pane wears its rotation -----

        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        private static class TurnGhost
        {
            // The game sets the ghost's rotation to a bare yaw every frame, which would
            // undo the tilt.  Only the line that does that is changed.
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // The transpiler hooks the first call to Quaternion.Euler(float, float, float) in
                // the game's method. Its result is still on the stack when AddTurn is called, so
                // AddTurn takes that yaw and leaves the tilted rotation in its place.
                System.Reflection.MethodInfo euler = AccessTools.Method(
                    typeof(Quaternion), nameof(Quaternion.Euler), new[] { typeof(float), typeof(float), typeof(float) });
                System.Reflection.MethodInfo add = AccessTools.Method(typeof(Selection), nameof(AddTurn));
                // Only the first matching call is hooked. Later Euler calls in the same method
                // pass through unchanged.
                bool done = false;
                foreach (CodeInstruction ci in instructions)
                {
                    yield return ci;
                    if (!done && ci.Calls(euler))
                    {
                        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, add);
                        done = true;
                    }
                }
                // When no call matched, the instructions have already been returned unchanged, so
                // the ghost simply stays untilted.
                if (!done)
                {
                    ChurchGlassPlugin.Log.LogWarning("Could not hook the placement ghost: panes cannot be tilted.");
                }
            }

            // A pane or picture aimed at another pane or picture is marked invalid by the
            // game.  Look once more and accept it.
            private static void Postfix(Player __instance)
            {
                try
                {
                    GameObject ghost = __instance.m_placementGhost;
                    // Only an Invalid status is reconsidered. Other reasons the game gives are
                    // left alone.
                    if (ghost == null || __instance.m_placementStatus != Player.PlacementStatus.Invalid)
                    {
                        return;
                    }
                    if (ghost.GetComponent<GlassPane>() == null && ghost.GetComponent<GlassPicture>() == null)
                    {
                        return;
                    }
                    Piece gp = ghost.GetComponent<Piece>();
                    // This passes the same water rule as the game uses for the piece.
                    bool waterOk = gp.m_waterPiece || gp.m_noInWater;
                    if (!__instance.PieceRayTest(out _, out _, out Piece hitPiece, out _, out _, waterOk) ||
                        hitPiece == null)
                    {
                        return;
                    }
                    if (hitPiece.GetComponent<GlassPane>() == null && hitPiece.GetComponent<GlassPicture>() == null)
                    {
                        return;
                    }
                    // The status and the ghost's look are set together so they agree.
                    __instance.m_placementStatus = Player.PlacementStatus.Valid;
                    __instance.SetPlacementGhostValid(true);
                }
                catch (Exception)
                {
                    // After the ghost search: a fault here is not worth a broken frame.
                }
            }
        }

        // ----- glass pieces are known once crystal or glass is known -----

        /// <summary>
        /// A pane, picture or cutter counts as known when its crafting station is known and
        /// the player has learnt crystal or any kind of glass.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class KnownByCrystal
        {
            private static bool Prefix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
            {
                // Only the IsKnown check is taken over. Every other mode, and every piece that is
                // not glass, goes to the game.
                if (mode != Player.RequirementMode.IsKnown || piece == null ||
                    (piece.GetComponent<GlassPane>() == null && piece.GetComponent<GlassPicture>() == null &&
                     piece.GetComponent<GlassCutter>() == null))
                {
                    return true;
                }
                // The crafting station must be known.
                if (piece.m_craftingStation != null && !__instance.m_knownStations.ContainsKey(piece.m_craftingStation.m_name))
                {
                    __result = false;
                    return false;
                }
                if (__instance.m_noPlacementCost)
                {
                    __result = true;
                    return false;
                }
                // Known once crystal or any glass colour has been learnt.
                __result = __instance.m_knownMaterial.Contains("$item_crystal") || KnowsAnyGlass(__instance);
                return false;
            }
        }
    }
}
