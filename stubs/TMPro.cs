// Stand-in for TextMesh Pro (TMPro): a UI text with its string, colour, font material and
// vertex-gradient switch. Nothing is laid out or drawn.
namespace TMPro
{
    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public UnityEngine.Material fontSharedMaterial { get; set; }
        public bool enableVertexGradient { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
