// Stand-in for the Unity engine's UI, not the engine: graphics and the canvas scaler hold their values.
namespace UnityEngine.UI
{
    /// <summary>
    /// Imitates Unity UI components as plain value holders; nothing is drawn, raycast or scaled.
    /// </summary>
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; }

        public Font font { get; set; }

        public int fontSize { get; set; }

        public TextAnchor alignment { get; set; }

        public HorizontalWrapMode horizontalOverflow { get; set; }

        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public enum ScreenMatchMode { MatchWidthOrHeight }

        public ScaleMode uiScaleMode { get; set; }

        public Vector2 referenceResolution { get; set; }

        public ScreenMatchMode screenMatchMode { get; set; }

        public float matchWidthOrHeight { get; set; }
    }
}
