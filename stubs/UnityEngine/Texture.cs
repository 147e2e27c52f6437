// Stand-in for the engine's textures and rectangles: a texture takes the size of the PNG loaded into it.
namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }

        public float x { get; set; }

        public float y { get; set; }

        public float width { get; set; }

        public float height { get; set; }

        public Vector2 size => new Vector2(width, height);
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }

        public int height { get; private set; }

        public TextureWrapMode wrapMode { get; set; }

        // Reads a PNG's size from its header; anything else is not an image.
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            // Unity's LoadImage also takes JPG data and fills the pixels; this stub refuses JPG
            // and keeps only the width and height.
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data.Length < 24 || !System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Take(data, 8), signature))
            {
                return false;
            }
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }
}
