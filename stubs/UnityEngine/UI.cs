// Stand-in for the engine's UI components (UnityEngine.UI) and event system
// (UnityEngine.EventSystems): controls keep their values and their events in fields and raise the
// events when their values change. Layout components keep their settings; the stand-in draws
// nothing and moves no child, so positions stay as they are set.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    /// <summary>The last enabled event system is the current one.</summary>
    public class EventSystem : UIBehaviour
    {
        public static EventSystem? current { get; private set; }

        public GameObject? currentSelectedGameObject { get; private set; }

        /// <summary>
        /// Only stores the object; Unity also sends a deselect event to the old selection and a
        /// select event to the new one.
        /// </summary>
        public void SetSelectedGameObject(GameObject? selected) => currentSelectedGameObject = selected;

        private void OnEnable() => current = this;

        private void OnDisable()
        {
            // Here disabling the current one leaves none current even when another is enabled;
            // Unity keeps every enabled event system in a list, so another one becomes current.
            if (current == this) current = null;
        }
    }
}

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4,
        }

        public Mode mode { get; set; }
        public Selectable? selectOnUp { get; set; }
        public Selectable? selectOnDown { get; set; }
        public Selectable? selectOnLeft { get; set; }
        public Selectable? selectOnRight { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public Navigation navigation { get; set; } = new() { mode = Navigation.Mode.Automatic };
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        private ButtonClickedEvent m_onClick = new();

        public ButtonClickedEvent onClick
        {
            get => m_onClick;
            set => m_onClick = value;
        }
    }

    public class Toggle : Selectable
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        public ToggleEvent onValueChanged = new();

        private bool m_isOn;

        public bool isOn
        {
            get => m_isOn;
            set
            {
                if (m_isOn == value) return;
                m_isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => m_isOn = value;
    }

    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        public SliderEvent onValueChanged = new();

        private float m_value;

        /// <summary>
        /// Unlike Unity's Slider, which re-clamps and re-rounds the value (and may raise
        /// onValueChanged) when minValue, maxValue or wholeNumbers change, these setters leave the
        /// value as it is.
        /// </summary>
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }

        /// <summary>Kept within min and max, and whole when wholeNumbers is set.</summary>
        public float value
        {
            get => m_value;
            set
            {
                var old = m_value;
                SetValueWithoutNotify(value);
                if (old != m_value) onValueChanged.Invoke(m_value);
            }
        }

        public void SetValueWithoutNotify(float input)
        {
            var clamped = Math.Max(minValue, Math.Min(maxValue, input));
            m_value = wholeNumbers ? (float)Math.Round(clamped) : clamped;
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom,
        }

        public Direction direction { get; set; }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped,
        }

        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHide,
            AutoHideAndExpandViewport,
        }

        public RectTransform? content { get; set; }
        public RectTransform? viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar? verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
    }

    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material? material { get; set; }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public Sprite? sprite { get; set; }
    }

    public class RectMask2D : UIBehaviour
    {
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize,
        }

        public FitMode verticalFit { get; set; }
    }

    public class LayoutElement : UIBehaviour
    {
        /// <summary>-1: no preference.</summary>
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }
}
