// Stand-in for the Unity engine's textures, sprites and PNG loading. A texture keeps its pixels;
// nothing is rendered.
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        Color[] _pixels;

        public Texture2D(int width, int height) { Resize(width, height); }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            _pixels = new Color[w * h];
        }

        public void SetPixel(int x, int y, Color c) { _pixels[y * width + x] = c; }
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        /// <summary>
        /// Does nothing here, while Unity's Apply uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect };
    }

    public static class ImageConversion
    {
        /// <summary>Takes the size from the PNG header (IHDR); the pixels stay blank.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only PNG data is accepted here, while Unity's LoadImage also reads JPG.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            int Be(int i) => data[i] << 24 | data[i + 1] << 16 | data[i + 2] << 8 | data[i + 3];
            tex.Resize(Be(16), Be(20));
            return true;
        }
    }
}
