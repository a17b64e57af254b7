using System;
using ChurchGlass.Core;
using HarmonyLib;
using UnityEngine;

namespace ChurchGlass.Gameplay
{
    // What is selected for the next placement.
    public static class Selection
    {
        private static bool _wheelPassThrough;

        /// <summary>
        /// The colour starts at palette id 4.
        /// </summary>
        public static int Color { get; private set; } = 4;
        public static int Roll { get; private set; }
        public static int Tilt { get; private set; }

        // Set while the game places a piece, so a new pane takes the colour it was paid for.
        public static bool Placing { get; private set; }

        public static event Action Changed;

        public static bool Active(out Piece selected)
        {
            selected = null;
            var player = Player.m_localPlayer;
            if (player == null || !player.InPlaceMode() || player.IsDead() || player.m_buildPieces == null)
                return false;
            selected = player.m_buildPieces.GetSelectedPiece();
            return selected != null && (selected.GetComponent<GlassPane>() != null
                                        || selected.GetComponent<GlassPicture>() != null);
        }

        public static void SetColor(int id)
        {
            // Whatever the id's source, it is brought onto the palette.
            id = Palette.Get(id).Id;
            // An unchanged colour skips the recost and the Changed event.
            if (id == Color) return;
            Color = id;
            // Piece costs are recomputed first, so the build menu and the ghost agree with the new
            // colour.
            Pieces.ApplyPaneCosts();
            GhostPane()?.ApplyColor(id);
            Changed?.Invoke();
        }

        // Both parts of the turn together, announced once.
        public static void SetTurn(int roll, int tilt)
        {
            // NextRoll and NextTilt with a step of 0 bring the values into the allowed range.
            Roll = Orient.NextRoll(roll, 0);
            Tilt = Orient.NextTilt(tilt, 0);
            Changed?.Invoke();
        }

        private static GlassPane GhostPane()
        {
            var player = Player.m_localPlayer;
            return player != null && player.m_placementGhost != null
                ? player.m_placementGhost.GetComponent<GlassPane>() : null;
        }

        // The turn the selected piece carries on top of the yaw the camera gives it.
        public static Quaternion Extra(bool pane)
        {
            var tilt = Quaternion.Euler(Orient.TiltDegrees(Tilt), 0f, 0f);
            // The roll is applied inside the tilt; pictures get the tilt only.
            return tilt * (pane
                ? Quaternion.Euler(0f, 0f, Orient.RollDegrees(Roll))
                : Quaternion.identity);
        }

        public static Quaternion AddTurn(Quaternion yaw)
        {
            // The ghost can have been destroyed with a placement; never let the hook throw.
            try
            {
                var player = Player.m_localPlayer;
                var ghost = player != null ? player.m_placementGhost : null;
                if (ghost == null) return yaw;
                if (ghost.GetComponent<GlassPane>() != null) return yaw * Extra(true);
                if (ghost.GetComponent<GlassPicture>() != null) return yaw * Extra(false);
            }
            catch (Exception) { }
            return yaw;
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class TurnGhost
        {
            // The turn is applied right after the first Euler call, which builds the yaw, so the
            // ghost shows the selected roll and tilt.
            private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction>
                Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
            {
                var euler = AccessTools.Method(typeof(Quaternion), nameof(Quaternion.Euler),
                    new[] { typeof(float), typeof(float), typeof(float) });
                var add = AccessTools.Method(typeof(Selection), nameof(AddTurn));
                bool done = false;
                foreach (var ci in instructions)
                {
                    yield return ci;
                    // Only the first Euler call is followed, the one that builds the yaw; the
                    // added call takes that quaternion off the stack and leaves the turned one in
                    // its place.
                    if (!done && ci.Calls(euler))
                    {
                        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, add);
                        done = true;
                    }
                }
                // If the call is not found, placement still works, only without the turn.
                if (!done) ChurchGlassPlugin.Log.LogWarning("Could not hook the placement ghost: panes cannot be turned or tilted.");
            }
        }

        public static void Update()
        {
            if (!Active(out var piece)) return;
            // Keys typed into menus, chat or text fields must not change the selection.
            if (Hud.IsPieceSelectionVisible() || Console.IsVisible()
                || (Chat.instance != null && Chat.instance.HasFocus())
                || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || TextInput.IsVisible())
                return;

            // With Shift held, every key steps backwards.
            int dir = ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift) ? -1 : 1;
            bool isPane = piece.GetComponent<GlassPane>() != null;
            if (isPane && ZInput.GetKeyDown(Cfg.KeyColor.Value))
                SetColor(Palette.Next(Color, dir));
            if (isPane && Cfg.WheelColor.Value && AltHeld())
            {
                // While this flag is set, SwallowWheel lets the real scroll value through so this
                // code can read it.
                _wheelPassThrough = true;
                float wheel = ZInput.GetMouseScrollWheel();
                _wheelPassThrough = false;
                if (wheel > 0f) SetColor(Palette.Next(Color, 1));
                else if (wheel < 0f) SetColor(Palette.Next(Color, -1));
            }
            if (isPane && ZInput.GetKeyDown(Cfg.KeyTurn.Value)) SetTurn(Orient.NextRoll(Roll, dir), Tilt);
            // Tilt also applies to pictures, unlike the other keys.
            if (ZInput.GetKeyDown(Cfg.KeyTilt.Value)) SetTurn(Roll, Orient.NextTilt(Tilt, dir));
            if (isPane && ZInput.GetKeyDown(Cfg.KeyRecolor.Value)) Recolor(Player.m_localPlayer);
        }

        private static bool AltHeld() =>
            ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.AltGr);

        // With Cfg.WheelColor on, Alt+scroll changes the colour of a selected pane and does not
        // reach the game.
        [HarmonyPatch(typeof(ZInput), "Internal_GetMouseScrollWheel")]
        private static class SwallowWheel
        {
            private static void Postfix(ref float __result)
            {
                // Everything but Alt+scroll over a selected pane reaches the game unchanged.
                if (__result == 0f || _wheelPassThrough || !Cfg.WheelColor.Value || !AltHeld()) return;
                if (Active(out var piece) && piece.GetComponent<GlassPane>() != null) __result = 0f;
            }
        }

        // Puts the colour and turn of the aimed pane into the selection after "Copy piece".
        [HarmonyPatch(typeof(Player), "CopyPiece")]
        private static class Pipette
        {
            private static void Postfix(Player __instance, bool __result)
            {
                if (!__result) return;
                try
                {
                    var pane = Aimed(__instance);
                    if (pane == null) return;
                    SetColor(pane.ColorId); // <SetColor> lands the id on the palette
                    if (FindTurn(pane.transform.rotation, out int roll, out int tilt, out float yaw))
                    {
                        SetTurn(roll, tilt);
                        // Put back the yaw the pane had, in placement steps.
                        __instance.m_placeRotation = Mathf.RoundToInt(yaw / __instance.m_placeRotationDegrees);
                    }
                }
                catch (Exception e) { ChurchGlassPlugin.Log.LogWarning("Pipette: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static class MarkPlacing
        {
            /// <summary>
            /// A finalizer clears the flag even when PlacePiece throws.
            /// </summary>
            private static void Prefix() { Placing = true; }
            private static void Finalizer() { Placing = false; }
        }

        // The roll of a rotation, or -1 when it matches no turn.
        public static int FindTurnRoll(Quaternion rot) =>
            FindTurn(rot, out int roll, out _, out _) ? roll : -1;

        public static bool FindTurn(Quaternion rot, out int roll, out int tilt, out float yaw)
        {
            roll = 0; tilt = 0; yaw = 0f;
            // Walk the turns and keep the one that, taken off the rotation, leaves the pane most
            // nearly upright; what is left of the rotation is the yaw.
            float best = float.MaxValue;
            for (int t = 0; t < Orient.Tilts.Length; t++)
                for (int roll2 = 0; roll2 < 4; roll2++)
                {
                    // This uses the same order as Extra(true), so the turn that is found matches
                    // the one the ghost would get.
                    var turn = Quaternion.Euler(Orient.TiltDegrees(t), 0f, 0f) * Quaternion.Euler(0f, 0f, Orient.RollDegrees(roll2));
                    var rel = rot * Quaternion.Inverse(turn);
                    float ang = Vector3.Angle(rel * Vector3.up, Vector3.up);
                    if (ang < best)
                    {
                        best = ang;
                        roll = roll2; tilt = t;
                        yaw = rel.eulerAngles.y;
                    }
                }
            // Only a match within 2 degrees of upright counts, so a rotation that no turn could
            // give is rejected.
            return best < 2f;
        }

        private static bool KnowsAnyGlass(Player p)
        {
            foreach (var c in Palette.All)
                if (p.m_knownMaterial.Contains("$" + c.ItemPrefab)) return true;
            return false;
        }

        // Panes and pictures are known once crystal or any glass is known, and their station is.
        [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class KnownByCrystal
        {
            private static bool Prefix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
            {
                // Only the known check of glass pieces is taken over; all other requirement checks
                // run as usual.
                if (mode != Player.RequirementMode.IsKnown || piece == null) return true;
                if (piece.GetComponent<GlassPane>() == null && piece.GetComponent<GlassPicture>() == null) return true;
                if (piece.m_craftingStation != null && !__instance.m_knownStations.ContainsKey(piece.m_craftingStation.m_name))
                {
                    __result = false;
                    return false;
                }
                // With no placement cost, a known station is enough.
                if (__instance.m_noPlacementCost)
                {
                    __result = true;
                    return false;
                }
                __result = __instance.m_knownMaterial.Contains("$item_crystal") || KnowsAnyGlass(__instance);
                return false;
            }
        }

        // Repaints the aimed pane in the selected colour: the new colour's glass is paid and the
        // old colour's is given back, unless building costs nothing.
        public static bool Recolor(Player player)
        {
            var pane = Aimed(player);
            if (pane == null) return false;
            if (pane.ColorId == Color)
            {
                player.Message(MessageHud.MessageType.Center, Lang.T("sg_msg_samecolor"));
                return false;
            }
            if (!PrivateArea.CheckAccess(pane.transform.position, 0f, true, false))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                return false;
            }

            bool free = player.NoCostCheat()
                        || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost);
            var cost = Pieces.PaneCost(pane.Kind, pane.Size, Color);
            // The refund is worked out from the stored colour, not the shown one, so the glass
            // given back is the glass that is on record.
            var back = Pieces.PaneCost(pane.Kind, pane.Size, pane.StoredColor);

            if (!free)
            {
                var inv = player.GetInventory();
                // Every item is checked before anything is taken, so a failed recolour takes
                // nothing.
                foreach (var req in cost)
                {
                    if (req.m_resItem == null) continue;
                    if (inv.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount)
                    {
                        player.Message(MessageHud.MessageType.Center,
                            Lang.T("sg_msg_noglass", Lang.L(req.m_resItem.m_itemData.m_shared.m_name)));
                        return false;
                    }
                }
                foreach (var req in cost)
                    if (req.m_resItem != null)
                        inv.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);

                // Given back by prefab name; what does not fit is dropped at the player's feet.
                foreach (var req in back)
                {
                    if (req.m_resItem == null) continue;
                    if (inv.CanAddItem(req.m_resItem.gameObject, req.m_amount))
                        inv.AddItem(req.m_resItem.gameObject.name, req.m_amount, 1, 0, 0L, "");
                    else
                    {
                        var drop = UnityEngine.Object.Instantiate(req.m_resItem.gameObject,
                            player.transform.position + player.transform.forward * 0.5f + Vector3.up,
                            Quaternion.identity).GetComponent<ItemDrop>();
                        if (drop != null) drop.SetStack(req.m_amount);
                    }
                }
            }

            // The colour is only asked for after payment has been taken.
            pane.RequestColor(Color);
            player.Message(MessageHud.MessageType.TopLeft,
                Lang.T("sg_msg_recolored", Lang.T("sg_color_" + Palette.Get(Color).Key)));
            return true;
        }

        // The slide under the crosshair, within reach.
        public static GlassPane Aimed(Player player)
        {
            if (player == null || GameCamera.instance == null) return null;
            var cam = GameCamera.instance.transform;
            if (!Physics.Raycast(cam.position, cam.forward, out var hit, 50f, player.m_removeRayMask))
                return null;
            // A hit out of building reach is ignored, even though the ray goes out to 50.
            if (Vector3.Distance(hit.point, player.m_eye.position) >= player.m_maxPlaceDistance)
                return null;
            return hit.collider.GetComponentInParent<GlassPane>();
        }
    }
}
