// Stand-in for TextMeshPro: a text component whose values are held as set; nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public sealed class TMP_FontAsset : Object
    {
    }

    public enum TextAlignmentOptions
    {
        MidlineLeft,
        Center,
        MidlineRight,
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal,
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
    }

    /// <summary>
    /// These are plain fields here; in TextMeshPro they are properties whose setters mark the text
    /// for a rebuild.
    /// </summary>
    public class TMP_Text : Graphic
    {
        public TMP_FontAsset font;
        public string text;
        public float fontSize = 36f;
        public bool enableAutoSizing;
        public float characterSpacing;
        public bool richText = true;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
