// Stand-in for Jotunn's GUI manager: panels, texts and buttons built as real UI objects under one front canvas.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public partial class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        /// <summary>Root of every custom panel; made when a world is ready.</summary>
        public static GameObject CustomGUIFront { get; private set; }

        /// <summary>True while a panel holds the player's input.</summary>
        public static bool InputBlocked { get; private set; }

        public Font AveriaSerif { get; } = new Font { name = "AveriaSerifLibre-Regular" };
        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };
        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);

        internal static void MakeFront()
        {
            if (CustomGUIFront != null) return;
            CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
            Object.DontDestroyOnLoad(CustomGUIFront);
        }

        /// <summary>
        /// This stub only records the flag, while Jotunn also frees the mouse cursor and stops the
        /// player's and camera's input while the block lasts.
        /// </summary>
        public static void BlockInput(bool block) => InputBlocked = block;

        /// <summary>
        /// The draggable flag is ignored and the panel gets no image, while Jotunn draws a
        /// wood-panel sprite and lets a draggable panel be moved with the mouse.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height, bool draggable)
        {
            return Make("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
        }

        /// <summary>
        /// The outline, outlineColor and addContentSizeFitter arguments are ignored here, while
        /// Jotunn adds an Outline and a ContentSizeFitter to the text object when they are asked
        /// for.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = Make("Text", parent, anchorMin, anchorMax, position, width, height);
            Text t = go.AddComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height)
        {
            GameObject go = Make("Button", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Button>();
            CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, Color.white,
                true, Color.black, width, height, false);
            return go;
        }

        static GameObject Make(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }
    }
}
