/*
 * Turns a GDI+ bitmap into a WPF cursor. It scales the bitmap to fit 64 pixels, redraws it as
 * 32-bit ARGB and copies the pixels out. It then writes a one-image cursor file into a memory
 * stream, which the Cursor constructor reads. The hotspot is scaled with the image and kept inside
 * it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace Zallatra.Visio.Controls
{
    /// <summary>
    /// Builds a WPF cursor from a bitmap by writing a .cur file (32-bit DIB) in memory.
    /// </summary>
    internal static class CursorHelper
    {
        private const int MaxSize = 64;

        public static Cursor CreateCursor(Bitmap bmp, int xHotSpot, int yHotSpot)
        {
            // Большие картинки уменьшаются с сохранением пропорций.
            double scale = Math.Min(1.0, (double)MaxSize / Math.Max(bmp.Width, bmp.Height));
            // A 128×32 bitmap gives scale 0.5 and a 64×16 cursor, while a 20×20 one keeps scale 1;
            // Max(1, …) keeps a very thin side at least one pixel.
            int width = Math.Max(1, (int)(bmp.Width * scale));
            int height = Math.Max(1, (int)(bmp.Height * scale));

            using (var image = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (var graphics = Graphics.FromImage(image))
                {
                    graphics.Clear(Color.Transparent);
                    graphics.DrawImage(bmp, 0, 0, width, height);
                }

                // Rows are addressed by Stride, not width×4, in case lines are padded.
                var data = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                var pixels = new byte[data.Stride * height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                image.UnlockBits(data);

                // The mask takes 1 bit a pixel, padded to 32 bits: width 20 gives 4 bytes a row.
                int maskStride = (width + 31) / 32 * 4;
                int imageSize = 40 + width * 4 * height + maskStride * height;
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream);

                // ICONDIR и ICONDIRENTRY (тип 2 — курсор, вместо плоскостей и бит — горячая точка).
                writer.Write((short)0);
                writer.Write((short)2);
                writer.Write((short)1);
                writer.Write((byte)width);
                writer.Write((byte)height);
                writer.Write((byte)0);
                writer.Write((byte)0);
                // In the 128×32 example, hotspot (10,40) scales to (5,20) and is clamped to
                // (5,15).
                writer.Write((short)Math.Min((int)(xHotSpot * scale), width - 1));
                writer.Write((short)Math.Min((int)(yHotSpot * scale), height - 1));
                writer.Write(imageSize);
                // Image data starts after the 6-byte header and one 16-byte entry.
                writer.Write(22);

                // BITMAPINFOHEADER: высота удвоена (цвет + маска).
                writer.Write(40);
                writer.Write(width);
                writer.Write(height * 2);
                writer.Write((short)1);
                writer.Write((short)32);
                writer.Write(0);
                writer.Write(0);
                writer.Write(0);
                writer.Write(0);
                writer.Write(0);
                writer.Write(0);

                // Строки пикселей BGRA снизу вверх, затем пустая маска AND (прозрачность даёт альфа).
                for (int y = height - 1; y >= 0; y--)
                {
                    // A positive DIB height means the first stored row is the bottom one.
                    writer.Write(pixels, y * data.Stride, width * 4);
                }
                writer.Write(new byte[maskStride * height]);
                writer.Flush();

                // Rewound so Cursor reads the file from its start.
                stream.Position = 0;
                return new Cursor(stream);
            }
        }
    }
}
