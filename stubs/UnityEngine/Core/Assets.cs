// Stand-in for UnityEngine's asset types: ScriptableObject, Texture, Texture2D, Sprite, Font, Material, Shader.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Behaviour.MessageMethod(type, "Awake")?.Invoke(so, null);
            Behaviour.MessageMethod(type, "OnEnable")?.Invoke(so, null);
            return so;
        }
    }

    public enum TextureFormat { RGB24 = 3, ARGB32 = 5, RGBA32 = 4 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    /// <summary>Holds its size and pixels; images the stand-in produces are blank.</summary>
    public class Texture2D : Texture
    {
        internal Color32[] pixels;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            pixels = new Color32[width * height];
        }
        /// <summary>Copies from the active render target, which the stand-in never draws into: the pixels come out blank.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    if (destX + x < width && destY + y < height) pixels[(destY + y) * width + destX + x] = new Color32(0, 0, 0, 255);
        }
        static Texture2D white;
        /// <summary>
        /// Its pixels keep the default all-zero Color32, unlike Unity's white texture, whose pixels
        /// are white.
        /// </summary>
        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4) { name = "UnityWhite" };
        /// <summary>
        /// Does nothing, while Unity uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture ? texture.name : "" };
    }

    /// <summary>A font holds the characters it can draw; the placeholder font's set comes from its file.</summary>
    public sealed class Font : Object
    {
        internal readonly HashSet<char> characters = new HashSet<char>();
        public Font(string name) { this.name = name; }
        public bool HasCharacter(char c) => characters.Contains(c);
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        /// <summary>
        /// Any name gives a shader, made on first request, unlike Unity, which returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out Shader s)) shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public void SetColor(string name, Color value) => colors[name] = value;
    }
}
