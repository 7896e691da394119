// A stand-in for Unity's engine, which can't be had here: cameras, textures, materials and
// resources, with only the members that the project calls. A camera draws nothing, so every
// texture stays blank, and a shader is a placeholder with a name.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Component
    {
        public RenderTexture targetTexture;

        public static Camera main => Object.Live<Camera>().FirstOrDefault();
    }

    public class Texture : Object
    {
        internal Color32[] pixels;

        public int width, height;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) => (this.width, this.height, pixels) = (width, height, new Color32[width * height]);

        public void Apply()
        {
        }

        /// <summary>
        /// Rows are bottom-up, as Unity's.
        /// </summary>
        public Color32[] GetPixels32() => (Color32[]) pixels.Clone();

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (var row = 0; row < (int) source.height; ++row)
            {
                Array.Copy(from.pixels, (row + (int) source.y) * from.width + (int) source.x, pixels, (row + destY) * width + destX, (int) source.width);
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;

        public RenderTexture(int width, int height, int depth) => (this.width, this.height) = (width, height);

        public void Create() => pixels = new Color32[width * height];

        public void Release() => pixels = null;
    }

    public class Shader : Object
    {
        public static Shader Find(string name) => new() { name = name };

        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> _values = new();

        public Material(Shader shader) => this.shader = shader;

        public Shader shader { get; }

        public Color GetColor(int nameID) => (Color) _values[nameID];

        public float GetFloat(int nameID) => (float) _values[nameID];

        public Texture GetTexture(int nameID) => (Texture) _values[nameID];

        public void SetColor(int nameID, Color value) => _values[nameID] = value;

        public void SetFloat(int nameID, float value) => _values[nameID] = value;

        public void SetTexture(int nameID, Texture value) => _values[nameID] = value;
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public static class Resources
    {
        /// <summary>
        /// Loads Resources/&lt;path&gt;.png beside the program, or gives null.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".png");
            if (!File.Exists(file)) return null;
            // The PNG header holds the width and the height at bytes 16 and 20, big-endian.
            byte[] png = File.ReadAllBytes(file);
            return new Texture2D(BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))) { name = path } as T;
        }
    }
}
