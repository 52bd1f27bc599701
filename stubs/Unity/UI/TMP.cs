// Stand-in for Il2CppTMPro (TextMesh Pro): TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_FontAsset and the text enums.
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        MidlineLeft = 4097,
    }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    // A stand-in font asset has every glyph.
    public class TMP_FontAsset : Object
    {
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => true;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool richText = true, enableWordWrapping = true;
        public float outlineWidth;
        public Color32 outlineColor;

        // Rough measure: one line per text line, 1.2 x font size each.
        public float preferredHeight => (string.IsNullOrEmpty(text) ? 0 : text.Split('\n').Length) * fontSize * 1.2f;
    }

    public class TextMeshProUGUI : TMP_Text { }

    // World-space TMP text (a MeshRenderer-based component in the engine).
    public class TextMeshPro : TMP_Text { }
}
