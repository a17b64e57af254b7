/*
 * Shows a strip of palette colour swatches above the bottom of the screen while a glass pane is
 * selected for building, with the chosen colour framed, its name and any turn or tilt, and the key
 * bindings. Ensure creates one persistent instance, and its LateUpdate then runs every frame.
 * LateUpdate hides the strip when the conditions fail and builds the widgets on first show. Text
 * and layout are refreshed only when a signature of colour, roll, tilt and language changes.
 */
using ChurchGlass.Core;
using ChurchGlass.Gameplay;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ChurchGlass.UI
{
    // A small HUD: a strip of the church-window slides with the selected one
    // marked, the names underneath - so the colours can actually be seen and picked from.
    public class PaletteHud : MonoBehaviour
    {
        /// <summary>
        /// Single instance; Ensure returns early once it is set, and Shown reads it.
        /// </summary>
        private static PaletteHud _instance;

        private GameObject _root;
        private RectTransform _marker;
        private Text _name;
        private Text _keys;
        /// <summary>
        /// Signature of the last drawn state; null forces the next shown frame to redraw, which is
        /// why Build resets it.
        /// </summary>
        private string _last;

        /// <summary>
        /// Swatch side in pixels; Gap is the space between neighbouring swatches.
        /// </summary>
        private const float Swatch = 26f;
        private const float Gap = 5f;

        // The text the HUD is currently showing, "" when it is not shown.
        public static string Shown =>
            _instance != null && _instance._root != null && _instance._root.activeSelf
                ? _instance._name.text + " | " + _instance._keys.text
                : "";

        public static void Ensure()
        {
            // A headless instance has no GUI, so no HUD object is created there.
            if (_instance != null || GUIManager.IsHeadless()) return;
            var go = new GameObject("SG_PaletteHud");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<PaletteHud>();
        }

        private bool Build()
        {
            // Returning false leaves _root null, so LateUpdate retries the build on a later frame
            // once the front canvas exists.
            if (GUIManager.CustomGUIFront == null) return false;
            _swatches.Clear();

            _root = new GameObject("SG_PaletteRoot", typeof(RectTransform));
            var root = (RectTransform)_root.transform;
            root.SetParent(GUIManager.CustomGUIFront.transform, false);
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 0f);
            root.pivot = new Vector2(0.5f, 0f);
            // Strip width is one slot per colour minus the trailing gap: with 10 colours, 10 × 31
            // − 5 = 305, and the root is 329 wide, 12 px of padding per side.
            float width = Palette.All.Length * (Swatch + Gap) - Gap;
            root.anchoredPosition = new Vector2(0f, 300f);
            root.sizeDelta = new Vector2(width + 24f, 110f);

            var bg = new GameObject("bg", typeof(RectTransform), typeof(Image));
            var bgr = (RectTransform)bg.transform;
            bgr.SetParent(root, false);
            bgr.anchorMin = Vector2.zero; bgr.anchorMax = Vector2.one;
            bgr.offsetMax = bgr.offsetMin = Vector2.zero;
            var bgImg = bg.GetComponent<Image>();
            bgImg.color = new Color(0f, 0f, 0f, 0.45f);
            bgImg.raycastTarget = false;

            // The marker is 8 px larger than a swatch and is created first, so later siblings draw
            // over it and only its border shows.
            _marker = Square(root, "marker", new Color(1f, 0.83f, 0.42f), Swatch + 8f);
            for (int i = 0; i < Palette.All.Length; i++)
            {
                var c = Palette.All[i];
                var swatch = Square(root, "swatch_" + c.Key, new Color(c.R, c.G, c.B), Swatch);
                // Centre x of swatch i is 12 + i × 31 + 13, so 25 for the first and 56 for the
                // second.
                swatch.anchoredPosition = new Vector2(12f + i * (Swatch + Gap) + Swatch / 2f, 30f);
                _swatches.Add(swatch);
            }

            _name = GUIManager.Instance.CreateText("", root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -16f), GUIManager.Instance.AveriaSerifBold, 20, GUIManager.Instance.ValheimOrange,
                true, Color.black, width, 28f, false).GetComponent<Text>();
            _name.alignment = TextAnchor.MiddleCenter;
            _name.raycastTarget = false;
            _keys = GUIManager.Instance.CreateText("", root, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 10f), GUIManager.Instance.AveriaSerifBold, 14, new Color(0.92f, 0.9f, 0.85f),
                true, Color.black, width + 20f, 20f, false).GetComponent<Text>();
            _keys.alignment = TextAnchor.MiddleCenter;
            _keys.raycastTarget = false;

            _last = null;
            return true;
        }

        private readonly System.Collections.Generic.List<RectTransform> _swatches
            = new System.Collections.Generic.List<RectTransform>();

        private static RectTransform Square(RectTransform parent, string name, Color c, float size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            var r = (RectTransform)go.transform;
            r.SetParent(parent, false);
            r.anchorMin = r.anchorMax = new Vector2(0f, 0f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(size, size);
            var img = go.GetComponent<Image>();
            img.color = c;
            img.raycastTarget = false;
            return r;
        }

        private void LateUpdate()
        {
            // Shown only if the config allows it, the active selection is a glass pane, the piece
            // menu is closed and the player has not hidden the HUD.
            bool shown = Cfg.ShowPalette.Value && Selection.Active(out var piece)
                && piece.GetComponent<GlassPane>() != null
                && !Hud.IsPieceSelectionVisible()
                && (Hud.instance == null || !Hud.instance.m_userHidden);
            if (!shown)
            {
                // Deactivating rather than destroying keeps the built widgets for the next time
                // they are shown.
                if (_root != null && _root.activeSelf) _root.SetActive(false);
                return;
            }
            if (_root == null && !Build()) return;
            if (!_root.activeSelf) _root.SetActive(true);

            string sig = Selection.Color + "/" + Selection.Roll + "/" + Selection.Tilt + "/"
                         + Localization.instance?.GetSelectedLanguage();
            // Unchanged state skips all layout and localisation work for this frame.
            if (sig == _last) return;
            _last = sig;

            // The selected one is made a little larger and lifted above the others.
            for (int i = 0; i < _swatches.Count; i++)
            {
                bool on = i == Selection.Color;
                _swatches[i].sizeDelta = Vector2.one * (on ? Swatch + 2f : Swatch);
                var pos = _swatches[i].anchoredPosition;
                // The selected swatch sits at y = 32 + 4 = 36 instead of 30; the marker takes the
                // same centre, so its 34 px square frames the 28 px swatch with 3 px on each side.
                _swatches[i].anchoredPosition = new Vector2(pos.x, on ? 32f + (Swatch + 8f - Swatch) / 2f : 30f);
                if (on) _marker.anchoredPosition = _swatches[i].anchoredPosition;
            }
            var c = Palette.Get(Selection.Color);
            // Turn and tilt notes are added only for a non-zero roll or tilt, with the angle shown
            // in whole degrees.
            string extra = (Selection.Roll == 0 ? "" : "   " + Lang.T("sg_hud_turned", Orient.RollDegrees(Selection.Roll).ToString("0")))
                         + (Selection.Tilt == 0 ? "" : "   " + Lang.T("sg_hud_tilted", Orient.TiltDegrees(Selection.Tilt).ToString("0")));
            _name.text = Lang.T("sg_color_" + c.Key) + extra;
            // When wheel colour selection is on, the wheel hint is put in front of the colour key
            // in the key line.
            string wheel = Cfg.WheelColor.Value ? Lang.T("sg_hud_key_wheel") + " / " : "";
            _keys.text = Lang.T("sg_hud_keys", wheel + Cfg.KeyColor.Value.ToString(), Cfg.KeyTurn.Value, Cfg.KeyTilt.Value, Cfg.KeyRecolor.Value);
        }
    }
}
