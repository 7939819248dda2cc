// Stand-in for UnityEngine's text generation (TextGenerator, TextGenerationSettings, text enums) and UIVertex.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public struct TextGenerationSettings
    {
        /// <summary>
        /// The font is never read by the generator below, so a measurement depends only on size,
        /// style, spacing, wrap and scale; Unity's TextGenerator measures the font's own glyphs.
        /// </summary>
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public TextAnchor textAnchor;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
    }

    /// <summary>
    /// Lays text out with a plain metric: every character advances half the font size (bold ones a tenth more),
    /// lines are 1.2 font sizes tall times lineSpacing. Sizes come out in pixels (units times scaleFactor).
    /// </summary>
    public sealed class TextGenerator : IDisposable
    {
        const float Advance = .5f, BoldAdvance = .55f, LineHeight = 1.2f;
        static readonly Regex Tags = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.Compiled);

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            settings.horizontalOverflow = HorizontalWrapMode.Overflow;
            return Measure(str, settings).x;
        }

        public float GetPreferredHeight(string str, TextGenerationSettings settings) => Measure(str, settings).y;

        public void Dispose() { }

        internal static string Visible(string str, bool richText) => richText ? Tags.Replace(str ?? "", "") : str ?? "";

        static float CharAdvance(TextGenerationSettings s)
        {
            float size = s.fontSize > 0 ? s.fontSize : 14;
            bool bold = s.fontStyle == FontStyle.Bold || s.fontStyle == FontStyle.BoldAndItalic;
            return size * (bold ? BoldAdvance : Advance);
        }

        internal static Vector2 Measure(string str, TextGenerationSettings s)
        {
            List<string> lines = Lines(str, s);
            float advance = CharAdvance(s), size = s.fontSize > 0 ? s.fontSize : 14, width = 0;
            foreach (string line in lines) width = Mathf.Max(width, line.Length * advance);
            float height = lines.Count == 0 ? 0 : size * LineHeight * (1 + (lines.Count - 1) * s.lineSpacing);
            float scale = s.scaleFactor > 0 ? s.scaleFactor : 1;
            return new Vector2(width * scale, height * scale);
        }

        /// <summary>The visible lines: explicit breaks, then word wrap at the extents' width when wrapping.</summary>
        internal static List<string> Lines(string str, TextGenerationSettings s)
        {
            string text = Visible(str, s.richText);
            var lines = new List<string>();
            if (text.Length == 0) return lines;
            bool wrap = s.horizontalOverflow == HorizontalWrapMode.Wrap && s.generationExtents.x > 0;
            int perLine = wrap ? Math.Max(1, Mathf.FloorToInt(s.generationExtents.x / CharAdvance(s))) : int.MaxValue;
            foreach (string raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                if (raw.Length <= perLine) { lines.Add(raw); continue; }
                string line = "";
                foreach (string part in raw.Split(' '))
                {
                    string word = part;
                    string joined = line.Length == 0 ? word : line + " " + word;
                    if (joined.Length <= perLine) { line = joined; continue; }
                    if (line.Length > 0) lines.Add(line);
                    while (word.Length > perLine) { lines.Add(word.Substring(0, perLine)); word = word.Substring(perLine); }
                    line = word;
                }
                lines.Add(line);
            }
            return lines;
        }
    }

    /// <summary>
    /// Only position, colour and the first UV are held here; Unity's UIVertex also carries a
    /// normal, a tangent and further UV channels.
    /// </summary>
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
        public static UIVertex simpleVert = new UIVertex { color = new Color32(255, 255, 255, 255) };
    }
}
