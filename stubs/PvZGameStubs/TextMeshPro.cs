// Stand-in for TextMesh Pro as the game's Il2CppTMPro wrappers name it: a world-space text
// component that only holds its settings, since nothing is rendered here.
using UnityEngine;

namespace Il2CppTMPro
{
    public enum FontStyles { Normal, Bold }
    public enum TextAlignmentOptions { Left, Center, Right }

    public sealed class TMP_FontAsset : UnityEngine.Object { }

    public sealed class TextMeshPro : Renderer
    {
        public string text;
        public float fontSize;
        public FontStyles fontStyle;
        public Color color;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping;
        public TMP_FontAsset font;
    }
}
