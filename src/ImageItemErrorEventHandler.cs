/*
 * Handler signature for image-item failures, such as ImageServerImageUploadFailed.
 */
using System;

namespace PhotoBeamer
{
    public delegate void ImageItemErrorEventHandler(Object sender, ImageItemErrorEventArgs e);
}
