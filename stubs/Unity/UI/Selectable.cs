// Stand-in for UnityEngine.UI.Selectable, Navigation, ColorBlock, Button, Slider, Scrollbar and ScrollRect (Unity UI package).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>The tints a selectable shows in each state.</summary>
    [Serializable]
    public partial struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color selectedColor;
        public float fadeDuration;

        internal static ColorBlock Default => new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            fadeDuration = 0.1f
        };
    }

    /// <summary>Which selectable is reached from this one in each direction.</summary>
    [Serializable]
    public partial struct Navigation
    {
        [Flags]
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4
        }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
    }

    /// <summary>An interactable UI control; selecting it sets the EventSystem's selection.</summary>
    public partial class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public ColorBlock colors { get; set; } = ColorBlock.Default;
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }

        /// <summary>Interactable, and no CanvasGroup on it or above it turns interaction off.</summary>
        internal bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled && !g.interactable) return false;
            }
            return true;
        }

        public virtual void Select()
        {
            EventSystem es = EventSystem.current;
            if (es == null || es.alreadySelecting) return;
            es.SetSelectedGameObject(gameObject);
        }
    }

    /// <summary>Calls onClick when pressed (Press, the host's stand-in for a click) while active and interactable.</summary>
    public partial class Button : Selectable
    {
        [Serializable]
        public partial class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public void Press()
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    /// <summary>A value kept between minValue and maxValue; a change calls onValueChanged.</summary>
    public partial class Slider : Selectable
    {
        [Serializable]
        public partial class SliderEvent : UnityEvent<float> { }

        float m_MinValue, m_MaxValue = 1f, m_Value;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value); } }
        public float value { get => m_Value; set => Set(value); }

        void Set(float input)
        {
            float v = Mathf.Clamp(input, Mathf.Min(m_MinValue, m_MaxValue), Mathf.Max(m_MinValue, m_MaxValue));
            if (m_Value == v) return;
            m_Value = v;
            onValueChanged.Invoke(v);
        }
    }

    /// <summary>A position between 0 and 1; a change calls onValueChanged.</summary>
    public partial class Scrollbar : Selectable
    {
        [Serializable]
        public partial class ScrollEvent : UnityEvent<float> { }

        float m_Value;

        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

        public float value
        {
            get => m_Value;
            set
            {
                float v = Mathf.Clamp01(value);
                if (m_Value == v) return;
                m_Value = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    /// <summary>Holds its scroll switch. Nothing scrolls by itself here, so there is no movement to stop.</summary>
    public partial class ScrollRect : UIBehaviour
    {
        public bool vertical { get; set; } = true;

        public virtual void StopMovement() { }
    }
}
