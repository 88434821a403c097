/*
 * Declares the callback signature for album-selection events, which carry AlbumSelectedEventArgs.
 */
namespace PhotoBeamer
{
  public delegate void AlbumSelectedEventHandler(object sender, AlbumSelectedEventArgs e);
}
