/*
 * Read-only, indexable and enumerable sequence of picture albums that reports its count and
 * disposal state.
 */
using System.Collections.Generic;

namespace PhotoBeamer
{
    public interface IPictureAlbumCollection : IEnumerable<IPictureAlbum>
    {
        int Count { get; }
        bool IsDisposed { get; }

        IPictureAlbum this[int index] { get; }
    }
}
