using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZallaNix
{
    /// <summary>The finishing of a captured window's pixels (32-bit BGRA, top row first): the frame border,
    /// the rounded corners, and the PNG.</summary>
    internal static class CaptureImage
    {
        /// <summary>The pixels as a PNG that keeps their transparency.</summary>
        public static byte[] EncodePng(byte[] bgra, int width, int height)
        {
            // Stride `width * 4` means packed rows with no padding, so `bgra` must hold at least
            // width×height×4 bytes. 96 DPI keeps the image at its pixel size.
            BitmapSource source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bgra, width * 4);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }

        /// <summary>Makes the four corners round, as Windows draws a window: a pixel outside the circle of the
        /// given radius is transparent, one on its edge partly so.</summary>
        public static void MaskCorners(byte[] bgra, int width, int height, int radius)
        {
            // The radius is clamped to half the shorter side so opposite corners never overlap;
            // e.g. 8 on a 10×6 image becomes 3.
            radius = Math.Min(radius, Math.Min(width, height) / 2);
            if (radius <= 0) return;
            for (int y = 0; y < radius; y++)
            {
                for (int x = 0; x < radius; x++)
                {
                    // Coverage is radius minus the distance from the pixel centre to the corner
                    // circle's centre, plus 0.5, clamped to 0..1. With radius 8, pixel (0,0) has
                    // distance ≈10.61, so coverage is 0 (transparent); pixel (7,7) has ≈0.71, so
                    // coverage is 1.
                    double dx = radius - (x + 0.5), dy = radius - (y + 0.5);
                    double cover = Math.Max(0, Math.Min(1, radius - Math.Sqrt(dx * dx + dy * dy) + 0.5));
                    if (cover >= 1) continue;
                    Fade(bgra, width, x, y, cover);
                    Fade(bgra, width, width - 1 - x, y, cover);
                    Fade(bgra, width, x, height - 1 - y, cover);
                    Fade(bgra, width, width - 1 - x, height - 1 - y, cover);
                }
            }
        }

        /// <summary>Draws the one-pixel gray frame Windows puts around a window, which a window's own pixels
        /// leave out.</summary>
        public static void PaintFrameBorder(byte[] bgra, int width, int height)
        {
            for (int x = 0; x < width; x++)
            {
                Paint(bgra, width, x, 0);
                Paint(bgra, width, x, height - 1);
            }
            for (int y = 0; y < height; y++)
            {
                Paint(bgra, width, 0, y);
                Paint(bgra, width, width - 1, y);
            }
        }

        private static void Fade(byte[] bgra, int width, int x, int y, double cover)
        {
            int p = (y * width + x) * 4 + 3;
            // Only alpha is scaled and the colour is kept, matching Bgra32's straight,
            // non-premultiplied alpha.
            bgra[p] = (byte)Math.Round(bgra[p] * cover);
        }

        private static void Paint(byte[] bgra, int width, int x, int y)
        {
            int p = (y * width + x) * 4;
            // Opaque mid-gray. Corner pixels are painted twice with the same value.
            bgra[p] = bgra[p + 1] = bgra[p + 2] = 0x80;
            bgra[p + 3] = 0xFF;
        }
    }
}
