// Stand-in for Il2CppTMPro (TextMesh Pro): TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_FontAsset and the text enums.
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
    }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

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
        public TextOverflowModes overflowMode;
        public float outlineWidth;
        public Color32 outlineColor;

        public void SetText(string sourceText) => text = sourceText;
        // Rough measure: one line per text line, 1.2 x font size each.
        public float preferredHeight => (string.IsNullOrEmpty(text) ? 0 : text.Split('\n').Length) * fontSize * 1.2f;
        public float preferredWidth
        {
            get { int w = 0; foreach (var l in (text ?? "").Split('\n')) w = System.Math.Max(w, l.Length); return w * fontSize * 0.55f; }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    // World-space TMP text (a MeshRenderer-based component in the engine).
    public class TextMeshPro : TMP_Text { }
}
