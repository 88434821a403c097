using System;
using System.Windows.Media.Imaging;

namespace PhotoBeamer.Views.ImageBrowser
{
    /// <summary>
    /// The index of a picture in the browsed collection and its bitmap, null when it has none yet.
    /// </summary>
    public class BitmapEventArgs : EventArgs
    {
        public int Index { get; private set; }
        public WriteableBitmap BitmapImage { get; private set; }

        public BitmapEventArgs(int index, WriteableBitmap bitmapImage)
        {
            Index = index;
            BitmapImage = bitmapImage;
        }
    }
}
