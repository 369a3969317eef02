// Stand-in for the engine's UI: texts, images and buttons whose click runs their listeners, and the events
// they use. Nothing is drawn; the host reads the texts and clicks buttons by their label.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public partial class UnityEvent
    {
        readonly List<UnityAction> m_listeners = new List<UnityAction>();
        public void AddListener(UnityAction a) => m_listeners.Add(a);
        public void RemoveListener(UnityAction a) => m_listeners.Remove(a);
        public void RemoveAllListeners() => m_listeners.Clear();
        public void Invoke() { foreach (UnityAction a in m_listeners.ToArray()) a(); }
    }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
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
        public TextAnchor alignment;
    }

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
}
