namespace PhotoBeamer.Views.QRScanner
{
    /// <summary>
    /// The camera's preview frame as the QR code reader sees it: the camera fills PreviewBufferY
    /// with the luminance (Y) plane, one byte a pixel, width x height.
    /// </summary>
    public class PhotoCameraLuminanceSource : com.google.zxing.LuminanceSource
    {
        public byte[] PreviewBufferY { get; private set; }

        public PhotoCameraLuminanceSource(int width, int height)
            : base(width, height)
        {
            PreviewBufferY = new byte[width * height];
        }

        public override byte[] Matrix
        {
            get { return PreviewBufferY; }
        }
    }
}
