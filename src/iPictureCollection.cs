/*
 * Same shape for pictures: a count, index access, enumeration and a disposed flag.
 */
using System.Collections.Generic;

namespace PhotoBeamer
{
    public interface IPictureCollection : IEnumerable<IPicture>
    {
        int Count { get; }
        bool IsDisposed { get; }

        IPicture this[int index] { get; }
    }
}
