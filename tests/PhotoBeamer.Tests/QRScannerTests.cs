/*
 * Checks that a QR code shown on a screen can be read back from a camera preview through
 * PhotoCameraLuminanceSource. The test draws a code into the source's luminance buffer and decodes
 * it with Scan, which repeats the scanner page's decode setup. An untouched source must make
 * decode throw instead.
 */
using System.Collections.Generic;
using com.google.zxing;
using com.google.zxing.qrcode;
using PhotoBeamer.Views.QRScanner;
using Xunit;

namespace PhotoBeamer.Tests
{
    public class QRScannerTests
    {
        /// <summary>
        /// Decodes the frame with the calls that the scanner page makes.
        /// </summary>
        private static Result Scan(PhotoCameraLuminanceSource luminance)
        {
            // HybridBinarizer turns the luminance bytes into black and white modules before
            // QRCodeReader sees them.
            var binarizer = new com.google.zxing.common.HybridBinarizer(luminance);
            var binBitmap = new BinaryBitmap(binarizer);
            Dictionary<object, object> hints = new Dictionary<object, object>();
            hints.Add(DecodeHintType.POSSIBLE_FORMATS, new List<object>() { BarcodeFormat.QR_CODE });
            hints.Add(DecodeHintType.ALLOWED_LENGTHS, new int[] { 6 });
            hints.Add(DecodeHintType.ASSUME_CODE_39_CHECK_DIGIT, true);
            return new QRCodeReader().decode(binBitmap, hints);
        }

        [Fact]
        public void AScreensCodeInThePreviewDecodesAndAFrameWithoutOneThrows()
        {
            PhotoCameraLuminanceSource luminance = new PhotoCameraLuminanceSource(320, 240);
            // The screen's code, as the camera sees it: dark modules on a light screen.
            ZXing.Common.BitMatrix code = new ZXing.QrCode.QRCodeWriter().encode("482913", ZXing.BarcodeFormat.QR_CODE, 200, 200);
            for (int y = 0; y < 240; y++)
                for (int x = 0; x < 320; x++)
                {
                    // The 200x200 code is placed at (60, 20), so it covers x 60 to 259 and y 20 to
                    // 219 and lies wholly inside the 320x240 frame. Every pixel outside it is
                    // written light.
                    int cx = x - 60, cy = y - 20;
                    bool dark = cx >= 0 && cy >= 0 && cx < 200 && cy < 200 && code[cx, cy];
                    luminance.PreviewBufferY[y * 320 + x] = (byte)(dark ? 30 : 220);
                }
            Assert.Equal("482913", Scan(luminance).Text);

            // A fresh source has had no code drawn into it, so nothing is found and decode throws
            // ReaderException rather than returning a result.
            Assert.Throws<ReaderException>(() => Scan(new PhotoCameraLuminanceSource(320, 240)));
        }
    }
}
