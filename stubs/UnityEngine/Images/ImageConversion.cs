// Stand-in for part of the Unity engine: ImageConversion (Texture2D.LoadImage, EncodeToPNG) through StbImageSharp and StbImageWriteSharp, the pixel helpers around it, and ScreenCapture.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    /// <summary>Reads and writes image files into and out of textures (rows are stored bottom first, files top first).</summary>
    public static class ImageConversion
    {
        /// <summary>
        /// Replaces the texture's size and pixels with the PNG or JPG image in <paramref name="data"/>;
        /// false (texture unchanged) when the data is empty or not an image.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0)
            {
                return false;
            }

            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }

            if (image == null || image.Width <= 0 || image.Height <= 0)
            {
                return false;
            }

            var pixels = new Color[image.Width * image.Height];
            for (var y = 0; y < image.Height; y++)
            {
                var row = (image.Height - 1 - y) * image.Width * 4;
                for (var x = 0; x < image.Width; x++)
                {
                    var i = row + x * 4;
                    pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            }

            tex.width = image.Width;
            tex.height = image.Height;
            tex.Pixels = pixels;
            return true;
        }

        /// <summary>The texture as a PNG file (RGBA, 8 bits per channel).</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var data = new byte[tex.width * tex.height * 4];
            for (var y = 0; y < tex.height; y++)
            {
                var row = (tex.height - 1 - y) * tex.width * 4;
                for (var x = 0; x < tex.width; x++)
                {
                    Color32 c = tex.Pixels[y * tex.width + x];
                    var i = row + x * 4;
                    data[i] = c.r;
                    data[i + 1] = c.g;
                    data[i + 2] = c.b;
                    data[i + 3] = c.a;
                }
            }

            using (var stream = new MemoryStream())
            {
                new ImageWriter().WritePng(data, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }
    }

    /// <summary>Pixel access by mip level (the stand-in keeps level 0 only) and bilinear sampling.</summary>
    public static class Texture2DPixelExtensions
    {
        public static Color[] GetPixels(this Texture2D tex, int miplevel) => tex.GetPixels();

        public static void SetPixels(this Texture2D tex, Color[] colors, int miplevel) => tex.SetPixels(colors);

        public static Color GetPixel(this Texture2D tex, int x, int y)
        {
            x = Math.Max(0, Math.Min(tex.width - 1, x));
            y = Math.Max(0, Math.Min(tex.height - 1, y));
            return tex.Pixels[y * tex.width + x];
        }

        /// <summary>The colour at normalized coordinates (u, v) in [0, 1], blended from the four nearest pixels (clamped at the edges).</summary>
        public static Color GetPixelBilinear(this Texture2D tex, float u, float v)
        {
            if (tex.width == 0 || tex.height == 0)
            {
                return default;
            }

            var fx = u * tex.width - 0.5f;
            var fy = v * tex.height - 0.5f;
            var x0 = (int)Math.Floor(fx);
            var y0 = (int)Math.Floor(fy);
            var tx = fx - x0;
            var ty = fy - y0;
            var bottom = Lerp(tex.GetPixel(x0, y0), tex.GetPixel(x0 + 1, y0), tx);
            var top = Lerp(tex.GetPixel(x0, y0 + 1), tex.GetPixel(x0 + 1, y0 + 1), tx);
            return Lerp(bottom, top, ty);
        }

        static Color Lerp(Color a, Color b, float t) =>
            new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    }

    /// <summary>Captures the screen. Nothing is drawn, so a capture is a Screen-sized texture of opaque black.</summary>
    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var texture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            var black = new Color(0f, 0f, 0f, 1f);
            var pixels = new Color[Screen.width * Screen.height];
            for (var i = 0; i < pixels.Length; i++)
            {
                pixels[i] = black;
            }

            texture.SetPixels(pixels);
            return texture;
        }
    }
}
