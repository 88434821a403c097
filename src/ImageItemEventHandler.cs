/*
 * Handler signature receiving an ImageItemEventArgs together with the raising sender object.
 */
using System;

namespace PhotoBeamer
{
    public delegate void ImageItemEventHandler(Object sender, ImageItemEventArgs e);
}
