// Stand-in for the Unity engine: ScrollRect, content moved up and down behind a viewport.
// verticalNormalizedPosition moves the content as Unity's does: 0 shows its bottom, 1 its top.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        internal override bool NeedsRectTransform { get { return true; } }

        RectTransform View { get { return viewport != null ? viewport : (RectTransform)transform; } }

        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null) return 0f;
                Rect c = UguiScene.ScreenRect(content, Vector4.zero);
                Rect v = UguiScene.ScreenRect(View, Vector4.zero);
                float hidden = c.height - v.height;
                if (hidden <= 0f) return v.yMin > c.yMin ? 1f : 0f;
                return (v.yMin - c.yMin) / hidden;
            }
            set
            {
                if (content == null) return;
                Rect c = UguiScene.ScreenRect(content, Vector4.zero);
                Rect v = UguiScene.ScreenRect(View, Vector4.zero);
                float hidden = c.height - v.height;
                if (hidden <= 0f) return;
                float delta = (v.yMin - value * hidden) - c.yMin;
                // Unity measures both bounds in the viewport's space and adds the offset
                // unchanged; here they are screen pixels, so the offset is divided by the parent's
                // vertical scale to give anchored units.
                float scale = content.parent != null ? content.parent.lossyScale.y : 1f;
                if (scale == 0f) return;
                content.anchoredPosition += new Vector2(0f, delta / scale);
            }
        }

        public enum MovementType
        {
            Elastic = 1,
            Clamped = 2
        }

        public enum ScrollbarVisibility
        {
            AutoHide = 1
        }
    }
}
