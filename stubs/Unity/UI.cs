// Stand-in for UnityEngine.UI (uGUI): the controls the dealer menu builds; they hold what is set on them.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => GetComponent<RectTransform>();
    }

    public class Image : Graphic { }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public float verticalNormalizedPosition { get; set; } = 1f;
    }

    public class RectMask2D : UIBehaviour { }

    // Real: BaseRaycaster; lets a canvas's graphics take clicks.
    public class GraphicRaycaster : UIBehaviour { }
}
