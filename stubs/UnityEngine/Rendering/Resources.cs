// Stand-in for UnityEngine.Resources: loads assets from the Resources folder beside the program; fonts only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();

        static Resources() => StandIn.Loop.Resetting += fonts.Clear;

        /// <summary>The asset at Resources/&lt;path&gt; of type T, or null. A font is a placeholder file
        /// &lt;path&gt;.font listing the characters it covers, one hex range a line (e.g. 0020-007E).</summary>
        public static T Load<T>(string path) where T : Object =>
            typeof(T).IsAssignableFrom(typeof(Font)) ? (T)(Object)LoadFont(path) : null;

        static Font LoadFont(string path)
        {
            if (fonts.TryGetValue(path, out Font cached) && cached) return cached;
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".font");
            if (!File.Exists(file)) return null;
            var font = new Font(Path.GetFileName(path));
            foreach (string line in File.ReadAllLines(file))
            {
                string text = line.Trim();
                if (text.Length == 0) continue;
                string[] ends = text.Split('-');
                if (ends.Length > 2 || !int.TryParse(ends[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int first)
                    || !int.TryParse(ends[ends.Length - 1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int last))
                {
                    Debug.LogError("Resources: bad character range '" + text + "' in " + file);
                    continue;
                }
                for (int c = first; c <= last && c <= char.MaxValue; c++) font.characters.Add((char)c);
            }
            return fonts[path] = font;
        }
    }
}
