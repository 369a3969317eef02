// Stand-in for the engine's UI: texts, images and buttons whose click runs their listeners, and the events
// they use. Nothing is drawn; the host reads the texts and clicks buttons by their label.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T>(T arg);

    public partial class UnityEvent
    {
        readonly List<UnityAction> m_listeners = new List<UnityAction>();
        public void AddListener(UnityAction a) => m_listeners.Add(a);
        public void RemoveListener(UnityAction a) => m_listeners.Remove(a);
        public void RemoveAllListeners() => m_listeners.Clear();
        public void Invoke() { foreach (UnityAction a in m_listeners.ToArray()) a(); }
    }

    public partial class UnityEvent<T>
    {
        readonly List<UnityAction<T>> m_listeners = new List<UnityAction<T>>();
        public void AddListener(UnityAction<T> a) => m_listeners.Add(a);
        public void RemoveListener(UnityAction<T> a) => m_listeners.Remove(a);
        public void RemoveAllListeners() => m_listeners.Clear();
        public void Invoke(T arg) { foreach (UnityAction<T> a in m_listeners.ToArray()) a(arg); }
    }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public partial class Canvas : Behaviour { public RenderMode renderMode; public int sortingOrder; }
    public partial class CanvasGroup : Component { public float alpha = 1f; public bool interactable = true, blocksRaycasts = true; }
}

namespace UnityEngine.UI
{
    public partial class Graphic : Behaviour { public Color color = Color.white; public bool raycastTarget = true; }
    public partial class MaskableGraphic : Graphic { }

    public partial class Text : MaskableGraphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool resizeTextForBestFit, supportRichText = true;
    }

    public partial class Image : MaskableGraphic { public Sprite sprite; public bool preserveAspect; }

    public partial struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public partial class Selectable : Behaviour
    {
        internal static Selectable s_selected;
        public bool interactable = true;
        public Navigation navigation = Navigation.defaultNavigation;
        public Graphic targetGraphic;
        public virtual void Select() => s_selected = this;
        public static Selectable Current => s_selected;
    }

    public partial class Button : Selectable
    {
        public partial class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        /// <summary>A click: runs the listeners when the button can be used.</summary>
        public void Press() { if (isActiveAndEnabled && interactable) onClick.Invoke(); }
    }

    public partial class Outline : Behaviour { public Color effectColor = Color.black; public Vector2 effectDistance = new Vector2(1f, -1f); }
    public partial class Shadow : Behaviour { public Color effectColor = Color.black; }
    public partial class CanvasScaler : Behaviour { }
    public partial class GraphicRaycaster : Behaviour { }
    public partial class LayoutElement : Behaviour { public float minWidth, minHeight, preferredWidth, preferredHeight; }
}
