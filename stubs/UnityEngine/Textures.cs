// Stand-in for Unity's API (textures, render textures, Graphics.Blit), written from the plug-in's
// calls: not Unity rebuilt. Pixels are real, rows bottom-up as in Unity; StbImageSharp decodes
// PNG/JPG and StbImageWriteSharp encodes PNG.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    /// <summary>
    /// Holds each texture as a flat Color array that Resize allocates and replaces, and copies
    /// between those arrays on the CPU, with RenderTexture.active as the source that ReadPixels
    /// reads.
    /// </summary>
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public enum ScaleMode { ScaleToFit = 2 }

    public class Texture : Object
    {
        internal Color[] pixels = new Color[0];

        public int width { get; private set; }
        public int height { get; private set; }

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            pixels = new Color[newWidth * newHeight];
        }
    }

    public class Texture2D : Texture
    {
        private readonly TextureFormat format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored and no mip levels are made, whereas Unity builds a mip chain when it
        /// is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
        }

        public bool isReadable => true;

        /// <summary>Decodes a PNG or JPG and takes the image's size; false for data it can't decode.</summary>
        public bool LoadImage(byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            Resize(image.Width, image.Height);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = ((height - 1 - y) * width + x) * 4;
                    byte[] d = image.Data;
                    pixels[y * width + x] = new Color(d[i] / 255f, d[i + 1] / 255f, d[i + 2] / 255f, d[i + 3] / 255f);
                }
            }
            return true;
        }

        public byte[] EncodeToPNG()
        {
            int channels = format == TextureFormat.RGB24 ? 3 : 4;
            byte[] data = new byte[width * height * channels];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Color c = pixels[(height - 1 - y) * width + x];
                    int i = (y * width + x) * channels;
                    data[i] = ToByte(c.r);
                    data[i + 1] = ToByte(c.g);
                    data[i + 2] = ToByte(c.b);
                    if (channels == 4) data[i + 3] = ToByte(c.a);
                }
            }
            using (MemoryStream stream = new MemoryStream())
            {
                var components = channels == 3 ? StbImageWriteSharp.ColorComponents.RedGreenBlue : StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha;
                new ImageWriter().WritePng(data, width, height, components, stream);
                return stream.ToArray();
            }
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Color[] block = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
            {
                Array.Copy(pixels, (y + row) * width + x, block, row * blockWidth, blockWidth);
            }
            return block;
        }

        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, pixels.Length);

        /// <summary>Copies a block of RenderTexture.active into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Texture from = RenderTexture.active;
            for (int row = 0; row < (int)source.height; row++)
            {
                Array.Copy(from.pixels, ((int)source.y + row) * from.width + (int)source.x,
                    pixels, (destY + row) * width + destX, (int)source.width);
            }
        }

        /// <summary>Pixels are used as they are set, so there is nothing to upload.</summary>
        public void Apply() { }

        private static byte ToByte(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { Resize(width, height); }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture(width, height, depthBuffer);

        /// <summary>
        /// Does nothing here, whereas Unity returns the texture to its temporary pool.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>Scales the source into the destination, each pixel sampled at its centre.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
            {
                // Takes the nearest source pixel with no filtering, whereas Unity samples through
                // the source's filter mode.
                int sy = (int)((y + 0.5f) * source.height / dest.height);
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = (int)((x + 0.5f) * source.width / dest.width);
                    dest.pixels[y * dest.width + x] = source.pixels[sy * source.width + sx];
                }
            }
        }
    }
}
