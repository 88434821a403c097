/*
 * Handler signature carrying a BitmapEventArgs payload plus the raising sender object.
 */
using System;

namespace PhotoBeamer.Views.ImageBrowser
{
    public delegate void BitmapEventHandler(Object sender, BitmapEventArgs e);
}
