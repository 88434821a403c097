/*
 * Error event data that also carries the affected ImageItem and a resolution; the shorter
 * constructor sets the resolution to 0×0, which callers can't tell apart from an explicitly passed
 * zero size.
 */
using System;
using System.Windows;

using ExifLib;

namespace PhotoBeamer
{
    public class ImageItemErrorEventArgs : ErrorEventArgs
    {
        public ImageItem ImageItem { get; private set; }
        public Size Resolution { get; private set; }

        public ImageItemErrorEventArgs(string description, Exception e, ImageItem imageItem, Size resolution)
            : base(description, e)
        {
            this.ImageItem = imageItem;
            this.Resolution = resolution;
        }
        public ImageItemErrorEventArgs(string description, Exception e, ImageItem imageItem)
            : base(description, e)
        {
            this.ImageItem = imageItem;
            this.Resolution = new Size(0, 0);
        }
    }
}
