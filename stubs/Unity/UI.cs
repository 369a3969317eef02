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
        public void Invoke() { foreach (UnityAction a in m_listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : Behaviour { public Color color = Color.white; }
    public partial class MaskableGraphic : Graphic { }

    public partial class Text : MaskableGraphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
    }

    public partial struct Navigation
    {
        public enum Mode { Automatic = 3, Explicit = 4 }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown;
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public partial class Selectable : Behaviour
    {
        internal static Selectable s_selected;
        public bool interactable = true;
        public Navigation navigation = Navigation.defaultNavigation;
        public virtual void Select() => s_selected = this;
    }

    public partial class Button : Selectable
    {
        public partial class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        /// <summary>A click: runs the listeners when the button can be used.</summary>
        public void Press() { if (isActiveAndEnabled && interactable) onClick.Invoke(); }
    }
}
