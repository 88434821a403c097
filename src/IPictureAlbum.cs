/*
 * Sets the contract for a disposable album with a parent, holding sub-albums and pictures.
 */
using System;

namespace PhotoBeamer
{
  public interface IPictureAlbum : IEquatable<IPictureAlbum>, IDisposable
  {
    IPictureAlbumCollection Albums { get; }
    bool IsDisposed { get; }
    String Name { get; }
    IPictureAlbum Parent { get; }
    IPictureCollection Pictures { get; }
  }
}
