/*
 * Sets the contract for a disposable picture in an album, exposing its date, size and name, and
 * streams for the full image, the thumbnail and the preview.
 */
using System;
using System.IO;

namespace PhotoBeamer
{
  public interface IPicture : IEquatable<IPicture>, IDisposable
  {
    IPictureAlbum Album { get; }
    DateTime Date { get; }
    int Height { get; }
    bool IsDisposed { get; }
    String Name { get; }
    int Width { get; }

    Stream GetImage();
    Stream GetThumbnail();
    Stream GetPreviewImage();
  }
}
