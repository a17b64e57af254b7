// Small working replacement of the Jotunn library for the ChurchGlass mod: the object the mod
// hangs its GUI under, and making text elements. Nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        private static GameObject _front;
        private Font _font;

        /// <summary>False: the host always plays a client, whose GUI is built and read.</summary>
        public static bool IsHeadless() => false;

        /// <summary>A GameObject with a RectTransform, made when first asked for and kept across scenes.</summary>
        public static GameObject CustomGUIFront
        {
            get
            {
                if (_front == null)
                {
                    _front = new GameObject("CustomGUIFront", typeof(RectTransform));
                    Object.DontDestroyOnLoad(_front);
                }
                return _front;
            }
        }

        /// <summary>A font for the mod to pass to CreateText.</summary>
        public Font AveriaSerifBold => _font ?? (_font = new Font("Bold serif"));

        /// <summary>An orange for headings.</summary>
        public Color ValheimOrange { get; } = new Color(1f, 0.6f, 0.2f, 1f);

        /// <summary>
        /// A GameObject named "Text" under parent, with a RectTransform (anchors, anchored position,
        /// width × height) and a Text holding text and color. Font, size, outline and fitting only
        /// change how text is drawn, so they are not kept.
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
            t.color = color;
            return go;
        }
    }
}
