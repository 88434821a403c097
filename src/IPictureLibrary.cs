/*
 * Abstracts a disposable picture library exposing all pictures, saved pictures and a root album.
 */
using System;

namespace PhotoBeamer
{
    public interface IPictureLibrary : IDisposable
    {
        bool IsDisposed { get; }
        IPictureCollection Pictures { get; }
        IPictureAlbum RootPictureAlbum { get; }
        IPictureCollection SavedPictures { get; }
    }
}
