/*
 * Handler signature carrying a PictureSelectedEventArgs payload plus the raising sender object.
 */
using Microsoft.Xna.Framework.Media;
using System;

namespace PhotoBeamer
{
    public delegate void PictureSelectedEventHandler(Object sender, PictureSelectedEventArgs e);
}
