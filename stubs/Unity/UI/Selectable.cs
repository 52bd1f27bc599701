// Stand-in for UnityEngine.UI's Selectable, ColorBlock, Button (real onClick event), Toggle and Slider.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white,
            selectedColor = Color.white, disabledColor = Color.white, colorMultiplier = 1f, fadeDuration = 0.1f
        };
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable = true;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public Transition transition = Transition.ColorTint;
        public Graphic targetGraphic;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public bool IsInteractable() => interactable;
        public virtual void Select() { if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject); }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        // A copy starts without the original's runtime listeners.
        internal override void ResetForClone(GameObject go) { base.ResetForClone(go); onClick = new ButtonClickedEvent(); }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        internal override void ResetForClone(GameObject go) { base.ResetForClone(go); onValueChanged = new ToggleEvent(); }
        public Graphic graphic;
        bool on;
        public bool isOn { get => on; set { if (on == value) return; on = value; onValueChanged.Invoke(value); } }
        public void SetIsOnWithoutNotify(bool value) => on = value;
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        internal override void ResetForClone(GameObject go) { base.ResetForClone(go); onValueChanged = new SliderEvent(); }
        public float minValue, maxValue = 1f;
        public bool wholeNumbers;
        float v;
        public float value
        {
            get => v;
            set
            {
                float n = System.Math.Clamp(value, minValue, maxValue);
                if (wholeNumbers) n = System.MathF.Round(n);
                if (n == v) return;
                v = n; onValueChanged.Invoke(n);
            }
        }
        public float normalizedValue { get => maxValue == minValue ? 0f : (v - minValue) / (maxValue - minValue); set => this.value = minValue + (maxValue - minValue) * value; }
        public void SetValueWithoutNotify(float value) => v = System.Math.Clamp(value, minValue, maxValue);
    }
}
