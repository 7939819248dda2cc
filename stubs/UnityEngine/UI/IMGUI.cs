// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin): each frame's GUI pass records its labels and buttons.
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
        }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };
        internal GUIStyle button = new GUIStyle();
    }

    /// <summary>
    /// This stub's option carries only a fixed height, unlike Unity's GUILayoutOption, which also
    /// covers widths, minimum and maximum sizes and expansion.
    /// </summary>
    public sealed class GUILayoutOption
    {
        internal readonly float height;
        internal GUILayoutOption(float height) { this.height = height; }
    }

    public static class GUI
    {
        static GUISkin skinValue;
        static GUI() => GuiPass.Touch();
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin
        {
            get => skinValue ??= new GUISkin { name = "GameSkin" };
            set => skinValue = value;
        }

        /// <summary>True in the pass after the host clicked a button with this label.</summary>
        public static bool Button(Rect position, string text) => GuiPass.Button(position, text);

        /// <summary>Draws nothing: images come out blank.</summary>
        public static void DrawTexture(Rect position, Texture image) { }

        internal static void ResetState()
        {
            color = backgroundColor = contentColor = Color.white;
            matrix = Matrix4x4.identity;
        }
    }

    /// <summary>Lays entries out top to bottom in the current area (the screen outside any area).</summary>
    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) => GuiPass.BeginArea(screenRect);
        public static void EndArea() => GuiPass.EndArea();
        public static bool Button(string text, params GUILayoutOption[] options) =>
            GuiPass.Button(GuiPass.Next(text, GUI.skin.button, options, 8), text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GuiPass.Label(GuiPass.Next(text, style, options, 4), text);
        public static void Space(float pixels) => GuiPass.Space(pixels);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(height);
    }

    /// <summary>The GUI pass of a frame: between Loop's BeforeGUI and AfterGUI, with what it showed and the host's pending clicks.</summary>
    internal static class GuiPass
    {
        internal struct Entry
        {
            public bool button;
            public string text;
        }

        const float Spacing = 4;
        static List<Entry> current = new List<Entry>(), last = new List<Entry>();
        static readonly List<string> pendingClicks = new List<string>();
        static readonly Stack<Rect> areas = new Stack<Rect>();
        static float cursor;

        static GuiPass()
        {
            StandIn.Loop.BeforeGUI += Begin;
            StandIn.Loop.AfterGUI += End;
            StandIn.Loop.Resetting += () => { last.Clear(); pendingClicks.Clear(); Begin(); };
        }

        internal static void Touch() { }

        internal static IReadOnlyList<Entry> Last => last;

        internal static void QueueClick(string label) => pendingClicks.Add(label);

        static void Begin()
        {
            current.Clear();
            areas.Clear();
            cursor = 0;
            GUI.ResetState();
        }

        static void End()
        {
            var shown = current;
            current = last;
            last = shown;
            current.Clear();
            pendingClicks.Clear();
        }

        static Rect Area => areas.Count > 0 ? areas.Peek() : new Rect(0, 0, Screen.width, Screen.height);

        internal static void BeginArea(Rect rect) { areas.Push(rect); cursor = rect.y; }

        internal static void EndArea()
        {
            if (areas.Count == 0) { Debug.LogError("You are popping more GUIClips than you are pushing. Make sure they are balanced."); return; }
            Rect closed = areas.Pop();
            cursor = areas.Count > 0 ? closed.yMax : 0;
        }

        internal static void Space(float pixels) => cursor += pixels;

        /// <summary>The next row of the layout: as tall as the options say, else as the style's lines of text.</summary>
        internal static Rect Next(string text, GUIStyle style, GUILayoutOption[] options, float padding)
        {
            Rect area = Area;
            float height = -1;
            if (options != null) foreach (GUILayoutOption o in options) if (o != null) height = o.height;
            if (height < 0)
            {
                style ??= new GUIStyle();
                var settings = new TextGenerationSettings
                {
                    fontSize = style.fontSize > 0 ? style.fontSize : 13, fontStyle = style.fontStyle, lineSpacing = 1, scaleFactor = 1,
                    horizontalOverflow = style.wordWrap ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow,
                    generationExtents = new Vector2(area.width, 0)
                };
                height = new TextGenerator().GetPreferredHeight(text, settings) + padding;
            }
            var row = new Rect(area.x, cursor, area.width, height);
            cursor += height + Spacing;
            return row;
        }

        internal static void Label(Rect position, string text) =>
            current.Add(new Entry { text = text ?? "" });

        internal static bool Button(Rect position, string text)
        {
            current.Add(new Entry { button = true, text = text ?? "" });
            int pending = pendingClicks.IndexOf(text ?? "");
            if (pending < 0) return false;
            pendingClicks.RemoveAt(pending);
            return true;
        }
    }
}
