/*
 * Groups pictures under a name, for use as one group of a grouped list. The given pictures are
 * copied into a new list and wrapped in an AlbumList, and both Items and enumeration go through
 * that AlbumList rather than the raw pictures. Equality and hashing use only Key, so two groups
 * with the same name compare equal whatever pictures they hold.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace PhotoBeamer
{
    /// <summary>
    /// Wraps a name and a list into one object, serving as the source for each long list selector.
    /// <list>
    /// <item>Key</item>
    /// <item>Pictures</item>
    /// </list>
    /// </summary>
    public class ImageListGroup : IEnumerable
    {
        private readonly AlbumList m_AlbumListForGroup;

        public ImageListGroup(string name, IEnumerable<IPicture> items, int numberOfAlbumsPerRow, int numberOfPicturesPerRow)
        {
            Key = name;
            Pictures = new List<IPicture>(items);
            // The per-row counts and the false flag are passed straight to AlbumList, which is
            // built once here and not rebuilt if Pictures changes later.
            m_AlbumListForGroup = new AlbumList(Pictures, numberOfAlbumsPerRow, numberOfPicturesPerRow, false);
        }

        public override bool Equals(object obj)
        {
            var otherImageListGroup = obj as ImageListGroup;

            // Key must not be null, or this call and GetHashCode throw.
            return otherImageListGroup != null && Key.Equals(otherImageListGroup.Key);
        }

        public override int GetHashCode()
        {
            return Key.GetHashCode();
        }

        public string Key { get; private set; }

        public IList<IPicture> Pictures { get; private set; }

        public IList Items
        {
            get { return m_AlbumListForGroup; }
        }

        #region IEnumerable members

        public IEnumerator GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        #endregion
    }
}
