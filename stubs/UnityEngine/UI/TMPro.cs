// Stand-in for Unity's TextMeshPro (TMPro: TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_FontAsset and enums)
// (see README): text components hold their values and draw nothing; GetParsedText() gives the text without
// rich-text tags (what the screen would show).
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040,
        BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056,
        BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112,
        MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208,
        CaplineGeoAligned = 8224,
        Converted = 65535
    }

    public enum HorizontalAlignmentOptions
    {
        Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32
    }

    public enum VerticalAlignmentOptions
    {
        Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32,
        Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512
    }

    public enum TextOverflowModes
    {
        Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked
    }

    public enum TextWrappingModes
    {
        NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap
    }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        static readonly Regex s_Tags = new Regex("<[^<>]*>", RegexOptions.Compiled);
        static readonly Regex s_Args = new Regex(@"\{(\d)(?::(\d+))?\}", RegexOptions.Compiled);

        [SerializeField] protected string m_text = string.Empty;

        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public float fontSizeMin = 18f;
        public float fontSizeMax = 72f;
        public bool enableAutoSizing;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool richText = true;
        public bool enableWordWrapping = true;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public float characterSpacing;
        public float wordSpacing;
        public float lineSpacing;
        public float paragraphSpacing;
        public Vector4 margin;
        public bool isRightToLeftText;
        public bool enableVertexGradient;
        public int maxVisibleCharacters = 99999;
        public int maxVisibleLines = 99999;
        public float outlineWidth;
        public Color32 outlineColor = new Color32(0, 0, 0, 255);
        public Color32 faceColor = new Color32(255, 255, 255, 255);

        public virtual string text
        {
            get => m_text;
            set => m_text = value ?? string.Empty;
        }

        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)alignment & 0xFF);
            set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF00) | (int)value);
        }

        public VerticalAlignmentOptions verticalAlignment
        {
            get => (VerticalAlignmentOptions)((int)alignment & 0xFF00);
            set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF) | (int)value);
        }

        public void SetText(string sourceText)
        {
            text = sourceText;
        }

        public void SetText(string sourceText, bool syncTextInputBox)
        {
            text = sourceText;
        }

        public void SetText(StringBuilder sourceText)
        {
            text = sourceText?.ToString();
        }

        public void SetText(string sourceText, float arg0) { SetText(sourceText, arg0, 0f, 0f); }
        public void SetText(string sourceText, float arg0, float arg1) { SetText(sourceText, arg0, arg1, 0f); }

        /// <summary>TMP's number formatting: {n} is argument n, {n:d} shows it with d decimals.</summary>
        public void SetText(string sourceText, float arg0, float arg1, float arg2)
        {
            float[] args = { arg0, arg1, arg2 };
            text = s_Args.Replace(sourceText ?? string.Empty, m =>
            {
                int i = m.Groups[1].Value[0] - '0';
                if (i > 2) return m.Value;
                int decimals = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
                return args[i].ToString("F" + decimals, CultureInfo.InvariantCulture);
            });
        }

        /// <summary>The text without rich-text tags (tags kept when richText is off).</summary>
        public string GetParsedText()
        {
            return richText ? s_Tags.Replace(m_text ?? string.Empty, string.Empty) : m_text;
        }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }

        public Vector2 GetPreferredValues()
        {
            return GetPreferredValues(text);
        }

        /// <summary>Rough size: 0.55 em per character of the longest line, 1.2 em per line.</summary>
        public Vector2 GetPreferredValues(string value)
        {
            string[] lines = (richText ? s_Tags.Replace(value ?? string.Empty, string.Empty) : value ?? string.Empty).Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * fontSize * 0.55f, lines.Length * fontSize * 1.2f);
        }

        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>World-space text (no canvas).</summary>
    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder;
        public int sortingLayerID;
    }
}
