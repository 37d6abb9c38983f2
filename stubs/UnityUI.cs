// Stand-in for Unity's UI package (UnityEngine.UI): graphics with a colour and material, images with
// sprites, selectables, sliders, and the layout and mask components. Nothing is laid out or drawn.
using System;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual Material material { get; set; }
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    /// <summary>A bar between minValue and maxValue; its value is kept in that range (whole numbers
    /// when asked for).</summary>
    public class Slider : Selectable
    {
        private float _min, _max = 1f, _value;
        private bool _whole;

        public RectTransform fillRect { get; set; }

        public float minValue { get => _min; set { _min = value; this.value = _value; } }
        public float maxValue { get => _max; set { _max = value; this.value = _value; } }
        public bool wholeNumbers { get => _whole; set { _whole = value; this.value = _value; } }

        public float value
        {
            get => _value;
            set
            {
                var v = Mathf.Clamp(value, Math.Min(_min, _max), Math.Max(_min, _max));
                _value = _whole ? MathF.Round(v) : v;
            }
        }
    }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
    }

    public class ContentSizeFitter : MonoBehaviour
    {
    }

    public class Mask : MonoBehaviour
    {
    }

    public class RectMask2D : MonoBehaviour
    {
    }
}
