/*
 * Event data naming an ImageItem and the resolution it was sent at; the one-argument constructor
 * records 0×0, the same value ImageItem uses for HighestResolution before any update.
 */
using System;
using System.Windows;

namespace PhotoBeamer
{
    public class ImageItemEventArgs : EventArgs
    {
        public ImageItem ImageItem { get; private set; }
        public Size Resolution { get; private set; }

        /// <param name="imageItem">Das betroffene ImageItem</param>
        /// <param name="resolution">Die höchste Auflösung beim Senden</param>
        public ImageItemEventArgs(ImageItem imageItem, Size resolution)
        {
            this.ImageItem = imageItem;
            this.Resolution = resolution;
        }
        public ImageItemEventArgs(ImageItem imageItem)
        {
            this.ImageItem = imageItem;
            this.Resolution = new Size(0, 0);
        }
    }
}
