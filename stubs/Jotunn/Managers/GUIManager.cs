// Small working replacement of the Jotunn library for the ChurchGlass mod: the screen-space
// canvas mods put their GUI on, and making text elements. Nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        private static GameObject _front;
        private Font _averiaSerifBold;

        /// <summary>
        /// Set by the host to play a dedicated server, which has no GUI. It is not taken from the
        /// engine's batch mode: the host runs without graphics but plays a client whose GUI
        /// (help line, icons) is built and read.
        /// </summary>
        public static bool Headless { get; set; }

        public static bool IsHeadless() => Headless;

        /// <summary>
        /// The front screen-space canvas (full screen, drawn over the game's own GUI); null on a
        /// headless instance. Made when first asked for and kept across scenes.
        /// </summary>
        public static GameObject CustomGUIFront
        {
            get
            {
                if (Headless) return null;
                if (_front == null)
                {
                    _front = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas));
                    Canvas canvas = _front.GetComponent<Canvas>();
                    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    canvas.sortingOrder = 2;
                    RectTransform rt = (RectTransform)_front.transform;
                    rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
                    rt.sizeDelta = new Vector2(Screen.width, Screen.height);
                    Object.DontDestroyOnLoad(_front);
                }
                return _front;
            }
        }

        /// <summary>The game's bold serif font.</summary>
        public Font AveriaSerifBold => _averiaSerifBold ?? (_averiaSerifBold = new Font("AveriaSerifLibre-Bold"));

        /// <summary>The orange of the game's headings.</summary>
        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);

        /// <summary>
        /// A GameObject named "Text" under parent with a RectTransform (anchors, anchored position,
        /// width × height) and a Text; with an Outline and a ContentSizeFitter when asked for.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor,
            float width, float height, bool addContentSizeFitter)
        {
            GameObject go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);

            Text t = go.GetComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;

            if (outline) go.AddComponent<Outline>().effectColor = outlineColor;
            if (addContentSizeFitter)
            {
                ContentSizeFitter fitter = go.AddComponent<ContentSizeFitter>();
                fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            return go;
        }
    }
}
