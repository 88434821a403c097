// Replacement of the com.google.zxing calls that the QR scanner makes (that port is served by no
// registry): a luminance source, the hybrid binarizer, the binary bitmap, and the QR code reader
// with its hints. Decoding is handed on to the ZXing.Net package.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace com.google.zxing
{
    /// <summary>
    /// The grey levels of a width x height frame, one byte a pixel, row after row.
    /// </summary>
    public abstract class LuminanceSource
    {
        protected LuminanceSource(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }

        public abstract byte[] Matrix { get; }
    }

    public class BinaryBitmap
    {
        internal readonly ZXing.BinaryBitmap Bitmap;

        public BinaryBitmap(common.HybridBinarizer binarizer)
        {
            Bitmap = new ZXing.BinaryBitmap(binarizer.Binarizer);
        }
    }

    public class Result
    {
        public Result(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    public enum BarcodeFormat
    {
        QR_CODE
    }

    public enum DecodeHintType
    {
        POSSIBLE_FORMATS,
        ALLOWED_LENGTHS,
        ASSUME_CODE_39_CHECK_DIGIT
    }

    /// <summary>
    /// Thrown when the frame holds no code that can be read.
    /// </summary>
    public class ReaderException : Exception
    {
        public ReaderException(string message) : base(message) { }
    }
}

namespace com.google.zxing.common
{
    public class HybridBinarizer
    {
        internal readonly ZXing.Common.HybridBinarizer Binarizer;

        public HybridBinarizer(LuminanceSource source)
        {
            Binarizer = new ZXing.Common.HybridBinarizer(new ZXing.RGBLuminanceSource(source.Matrix, source.Width, source.Height, ZXing.RGBLuminanceSource.BitmapFormat.Gray8));
        }
    }
}

namespace com.google.zxing.qrcode
{
    public class QRCodeReader
    {
        private readonly ZXing.QrCode.QRCodeReader m_Reader = new ZXing.QrCode.QRCodeReader();

        public Result decode(BinaryBitmap image, Dictionary<object, object> hints)
        {
            Dictionary<ZXing.DecodeHintType, object> zxingHints = new Dictionary<ZXing.DecodeHintType, object>();
            foreach (KeyValuePair<object, object> hint in hints)
            {
                switch ((DecodeHintType)hint.Key)
                {
                    case DecodeHintType.POSSIBLE_FORMATS:
                        zxingHints[ZXing.DecodeHintType.POSSIBLE_FORMATS] = ((IEnumerable)hint.Value).Cast<BarcodeFormat>()
                            .Select(f => (ZXing.BarcodeFormat)Enum.Parse(typeof(ZXing.BarcodeFormat), f.ToString())).ToList();
                        break;
                    case DecodeHintType.ALLOWED_LENGTHS:
                        zxingHints[ZXing.DecodeHintType.ALLOWED_LENGTHS] = hint.Value;
                        break;
                    case DecodeHintType.ASSUME_CODE_39_CHECK_DIGIT:
                        zxingHints[ZXing.DecodeHintType.ASSUME_CODE_39_CHECK_DIGIT] = hint.Value;
                        break;
                }
            }
            ZXing.Result result = m_Reader.decode(image.Bitmap, zxingHints);
            if (result == null)
            {
                throw new ReaderException("No QR code found");
            }
            return new Result(result.Text);
        }
    }
}
