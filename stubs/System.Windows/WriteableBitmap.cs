// Stand-in for System.Windows.Media.Imaging.WriteableBitmap of Windows Phone 8 and its JPEG
// extensions (LoadJpeg, SaveJpeg). Pixels are premultiplied ARGB ints, as on the phone; decoding,
// scaling and encoding are handed on to SkiaSharp.
using System.IO;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource
    {
    }

    public class WriteableBitmap : BitmapSource
    {
        private readonly int m_PixelWidth;
        private readonly int m_PixelHeight;
        private readonly int[] m_Pixels;

        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            m_PixelWidth = pixelWidth;
            m_PixelHeight = pixelHeight;
            m_Pixels = new int[pixelWidth * pixelHeight];
        }

        public int PixelWidth
        {
            get { return m_PixelWidth; }
        }

        public int PixelHeight
        {
            get { return m_PixelHeight; }
        }

        // The bitmap's own buffer: writes into it change the bitmap.
        public int[] Pixels
        {
            get { return m_Pixels; }
        }
    }

    public static class Extensions
    {
        // BGRA bytes in memory read as one little-endian int are 0xAARRGGBB, the phone's layout.
        private static SKImageInfo InfoFor(int width, int height)
        {
            return new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        }

        /// <summary>
        /// Decodes the JPEG and scales it to the bitmap's size. Data that can't be decoded throws
        /// InvalidOperationException.
        /// </summary>
        public static void LoadJpeg(this WriteableBitmap bitmap, Stream source)
        {
            using (SKBitmap decoded = SKBitmap.Decode(source))
            {
                if (decoded == null)
                {
                    throw new InvalidOperationException("The stream holds no decodable JPEG.");
                }
                using (SKBitmap scaled = decoded.Resize(InfoFor(bitmap.PixelWidth, bitmap.PixelHeight), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)))
                {
                    MemoryMarshal.Cast<byte, int>(scaled.GetPixelSpan()).CopyTo(bitmap.Pixels);
                }
            }
        }

        /// <summary>
        /// Encodes the pixels as a JPEG of targetWidth x targetHeight at the given quality (0-100).
        /// The orientation argument is not used by the phone either.
        /// </summary>
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            using (SKBitmap source = new SKBitmap(InfoFor(bitmap.PixelWidth, bitmap.PixelHeight)))
            {
                MemoryMarshal.AsBytes(bitmap.Pixels.AsSpan()).CopyTo(source.GetPixelSpan());
                using (SKBitmap scaled = source.Resize(InfoFor(targetWidth, targetHeight), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)))
                using (SKData data = scaled.Encode(SKEncodedImageFormat.Jpeg, quality))
                {
                    data.SaveTo(targetStream);
                }
            }
        }
    }
}
