using System;
using System.Linq;
using ChurchGlass.Core;
using ChurchGlass.Gameplay;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ChurchGlass.UI
{
    /// <summary>
    /// The key guide: a small strip telling the player what the piece under their crosshair is
    /// and what to press. Tools and glass panes keep very different menus.
    /// Built in Jotunn's screen-space GUI layer rather than IMGUI: an IMGUI window shows a title
    /// bar and close button and holds keyboard focus. This has neither, and never takes a click.
    /// </summary>
    public class GlassHud : MonoBehaviour
    {
        private static GlassHud _instance;

        private GameObject _root;
        private Text _name;
        private Text _keys;
        // What was last written in, so the two Text fields are assigned — and the canvas dirtied —
        // only when the answer actually changes, which is most frames.
        private string _last;

        /// <summary>
        /// The line currently showing, as "name | keys", or "" when nothing is.
        /// </summary>
        public static string Shown =>
            _instance != null && _instance._root != null && _instance._root.activeSelf
                ? _instance._name.text + " | " + _instance._keys.text
                : "";

        /// <summary>
        /// Create the singleton GameObject once. Does nothing on a headless instance.
        /// </summary>
        public static void Ensure()
        {
            // Only one strip ever exists, and none on a headless instance, where there is no GUI
            // to draw into.
            if (_instance != null || GUIManager.IsHeadless()) return;

            var go = new GameObject("SG_GlassHud");
            // Kept across scene loads so the single instance is never rebuilt.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<GlassHud>();
        }

        // Children live under the canvas rather than under this object; built lazily once the
        // canvas exists.
        private bool Build()
        {
            // Returns false until Jotunn's front canvas exists, and LateUpdate calls again each
            // frame until this succeeds.
            if (GUIManager.CustomGUIFront == null) return false;

            _root = new GameObject("SG_GlassHudRoot", typeof(RectTransform));
            RectTransform rt = _root.transform as RectTransform;
            rt.SetParent(GUIManager.CustomGUIFront.transform, false);
            // Anchor and pivot both sit at bottom centre, so the anchored y of 300 lifts the
            // strip's lower edge 300 units above the screen's bottom edge.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            // Lifted well above the hotbar so it never reads as part of it.
            rt.anchoredPosition = new Vector2(0f, 300f);
            rt.sizeDelta = new Vector2(640f, 62f);

            // A scrim rather than a window frame: the text has to stay legible over bright grass and
            // snow as well as over the dark ground a building usually sits on.
            GameObject bg = new GameObject("bg", typeof(RectTransform), typeof(Image));
            RectTransform bgRT = bg.transform as RectTransform;
            bgRT.SetParent(rt, false);
            bgRT.anchorMin = Vector2.zero;
            bgRT.anchorMax = Vector2.one;
            // Zero offsets stretch the scrim to fill the whole strip.
            bgRT.offsetMin = bgRT.offsetMax = Vector2.zero;
            Image bgImage = bg.GetComponent<Image>();
            bgImage.color = new Color(0f, 0f, 0f, 0.45f);
            // Neither the scrim nor the two texts take raycasts, so clicks pass through to the
            // game.
            bgImage.raycastTarget = false;

            _name = GUIManager.Instance.CreateText(
                text: "",
                parent: rt,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: new Vector2(0f, -17f),
                font: GUIManager.Instance.AveriaSerifBold,
                fontSize: 19,
                color: GUIManager.Instance.ValheimOrange,
                outline: true,
                outlineColor: Color.black,
                width: 620f,
                height: 28f,
                addContentSizeFitter: false)
                .GetComponent<Text>();
            _name.alignment = TextAnchor.MiddleCenter;
            _name.raycastTarget = false;

            _keys = GUIManager.Instance.CreateText(
                text: "",
                parent: rt,
                anchorMin: new Vector2(0.5f, 0f),
                anchorMax: new Vector2(0.5f, 0f),
                position: new Vector2(0f, 15f),
                font: GUIManager.Instance.AveriaSerifBold,
                fontSize: 14,
                color: new Color(0.92f, 0.90f, 0.85f),
                outline: true,
                outlineColor: Color.black,
                width: 630f,
                height: 20f,
                addContentSizeFitter: false)
                .GetComponent<Text>();
            _keys.alignment = TextAnchor.MiddleCenter;
            _keys.raycastTarget = false;

            // Cleared so the new Text fields are always written on the first shown frame, even
            // when the line matches the one before.
            _last = null;
            return true;
        }

        /// <summary>
        /// LateUpdate rather than Update: it reads <see cref="Selection.Active"/>, which has to
        /// settle first, and so the hint never lags the build bar's highlight by a frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!Cfg.ShowHelp.Value ||
                !Selection.Active(out Piece selected) ||
                // The build menu is already listing the same keys below it.
                Hud.IsPieceSelectionVisible() ||
                (Hud.instance != null && Hud.instance.m_userHidden))
            {
                // Only hidden, never destroyed, so showing it again needs no rebuild.
                if (_root != null && _root.activeSelf) _root.SetActive(false);
                return;
            }

            if (_root == null && !Build()) return;

            if (!_root.activeSelf) _root.SetActive(true);

            string name, keys;
            Describe(selected, out name, out keys);
            // Compared as one string so a single check covers both fields.
            string line = name + "|" + keys;
            if (line == _last) return;
            _last = line;
            _name.text = name;
            _keys.text = keys;
        }

        /// <summary>
        /// A tilt of exactly 0 reads as upright. Any other value shows as whole degrees, so an
        /// angle of 22.5 reads as 23 (or 22, depending on rounding).
        /// </summary>
        private static string Tilt() => Selection.Tilt == 0
            ? Lang.T("sg_hud_upright")
            : Lang.T("sg_hud_tilted", Orient.TiltDegrees(Selection.Tilt).ToString("0"));

        private static void Describe(Piece selected, out string name, out string keys)
        {
            GlassCutter cutter = selected.GetComponent<GlassCutter>();
            GlassPane pane = selected.GetComponent<GlassPane>();
            string scope = Lang.T(Cutting.WholeWindow ? "sg_hud_window" : "sg_hud_onepane");

            if (cutter != null)
            {
                string step;
                switch (cutter.Tool)
                {
                    case CutTool.Straight:
                        // The format "0.#" keeps at most one decimal, so 22.5 shows as 22.5 and 45
                        // as 45.
                        step = Lang.T("sg_hud_angle", Glazing.Angles[Cutting.AngleIndex].ToString("0.#"));
                        break;
                    case CutTool.Compass:
                        step = Lang.T("sg_hud_radius", FormatLength(Glazing.Radius(Cutting.RadiusSteps)));
                        break;
                    default:
                        step = Lang.T("sg_template_" + Cutting.Template.ToString().ToLowerInvariant());
                        break;
                }

                Cutting.Plan plan = Cutting.Current;
                // No plan means nothing is aimed at. A plan with zero cuts is reported apart from
                // one that yields pieces.
                string result = plan == null
                    ? Lang.T("sg_hud_aim")
                    : plan.Cuts.Count == 0
                        ? Lang.T("sg_hud_nocut")
                        : Lang.T("sg_hud_result", plan.Pieces, plan.Cuts.Count);

                name = Lang.L(selected.m_name) + "  ·  " + step + "  ·  " + scope + "  ·  " + result;
                string tool = Lang.T(cutter.Tool == CutTool.Straight
                    ? "sg_hud_key_angle"
                    : cutter.Tool == CutTool.Compass
                        ? "sg_hud_key_radius"
                        : "sg_hud_key_template");
                keys = Lang.T("sg_hud_keys_cutter", tool, Cfg.KeyScope.Value, Lang.L("$KEY_AltPlace"));
                // The free-hand note goes at the end of the top line only. The key line stays the
                // same.
                if (Cutting.FreeHand()) name += "  ·  " + Lang.T("sg_hud_free");
                return;
            }

            if (pane != null)
            {
                var fmt = Formats.Get(Selection.Format);
                name = Lang.L(selected.m_name) + "  ·  " + fmt.Label + "  ·  " + Tilt() +
                       "  ·  " + Lang.T("sg_hud_snap", Selection.SnapPointName(Player.m_localPlayer));
                keys = Lang.T("sg_hud_keys_pane", Cfg.KeySize.Value, Cfg.KeyTilt.Value,
                    TabKeys(), Cfg.KeyRecolor.Value);
                return;
            }

            // A selected piece that is neither cutter nor pane gets only its tilt and the tilt
            // key.
            name = Lang.L(selected.m_name) + "  ·  " + Tilt();
            keys = Lang.T("sg_hud_keys_picture", Cfg.KeyTilt.Value);
        }

        /// <summary>
        /// The previous and next tab keys as the game names them, joined with "/".
        /// </summary>
        private static string TabKeys() => Lang.L("$KEY_TabLeft") + "/" + Lang.L("$KEY_TabRight");

        /// <summary>
        /// Values under 1 m show in centimetres, so 0.255 gives "25.5 cm" and 1.25 gives "1.25 m".
        /// A NaN also takes the centimetre branch.
        /// </summary>
        private static string FormatLength(double m) => !(m >= 1.0) ? (m * 100.0).ToString("0.#") + " cm" : m.ToString("0.###") + " m";
    }
}
