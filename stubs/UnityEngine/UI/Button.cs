// Stand-in for the Unity engine: Button. A click on it (press and release on it, left button) calls onClick
// while it is interactable.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Button : Selectable, IPointerClickHandler
    {
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        void IPointerClickHandler.OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (!isActiveAndEnabled || !interactable) return;
            onClick.Invoke();
        }

        public class ButtonClickedEvent : UnityEvent
        {
        }
    }
}
