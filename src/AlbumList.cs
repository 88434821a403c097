using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PhotoBeamer
{
    /// <summary>
    /// The rows that the album and picture lists bind to: first the album's sub-albums,
    /// albumsPerRow to a row, then its pictures, picturesPerRow to a row. Made from an album, or
    /// from a list of pictures (then there are only picture rows). Opening a sub-album in place
    /// refills the rows, so the list raises its collection changes.
    /// </summary>
    public class AlbumList : ObservableCollection<AlbumList.Row>
    {
        public event PictureSelectedEventHandler PictureSelected;
        public event AlbumSelectedEventHandler AlbumSelected;

        private readonly int m_AlbumsPerRow;
        private readonly int m_PicturesPerRow;
        private readonly bool m_OpenAlbumsInPlace;
        private readonly Stack<IPictureAlbum> m_ParentAlbums = new Stack<IPictureAlbum>();
        private IPictureAlbum m_Album;

        /// <summary>
        /// openAlbumsInPlace: choosing an album shows it in this list (SelectItem returns true),
        /// else AlbumSelected is raised for the caller to show it.
        /// </summary>
        public AlbumList(IPictureAlbum album, int albumsPerRow, int picturesPerRow, bool openAlbumsInPlace)
            : this(albumsPerRow, picturesPerRow, openAlbumsInPlace)
        {
            ShowAlbum(album);
        }

        public AlbumList(IList<IPicture> pictures, int albumsPerRow, int picturesPerRow, bool openAlbumsInPlace)
            : this(albumsPerRow, picturesPerRow, openAlbumsInPlace)
        {
            AddPictureRows(pictures);
        }

        private AlbumList(int albumsPerRow, int picturesPerRow, bool openAlbumsInPlace)
        {
            m_AlbumsPerRow = albumsPerRow;
            m_PicturesPerRow = picturesPerRow;
            m_OpenAlbumsInPlace = openAlbumsInPlace;
        }

        /// <summary>
        /// The album shown; null for a list of pictures.
        /// </summary>
        public IPictureAlbum Album
        {
            get { return m_Album; }
        }

        public bool IsSubAlbum
        {
            get { return m_ParentAlbums.Count > 0; }
        }

        /// <summary>
        /// Shows the album that the shown sub-album was opened from; false when there is none.
        /// </summary>
        public bool GoBack()
        {
            if (m_ParentAlbums.Count == 0)
            {
                return false;
            }
            ShowAlbum(m_ParentAlbums.Pop());
            return true;
        }

        /// <summary>
        /// Chooses the item at index in the row. True only when a sub-album was opened in place.
        /// </summary>
        public bool SelectItem(object rowObject, int index)
        {
            Row row = (Row)rowObject;
            RowItemForPicture pictureItem = row.RowItems[index] as RowItemForPicture;
            if (pictureItem != null)
            {
                if (PictureSelected != null)
                {
                    IPictureCollection pictures = m_Album != null ? m_Album.Pictures : null;
                    PictureSelected(this, new PictureSelectedEventArgs(pictures, pictureItem.Picture, pictureItem.CollectionIndex));
                }
                return false;
            }

            IPictureAlbum album = ((RowItemForAlbum)row.RowItems[index]).Album;
            if (m_OpenAlbumsInPlace)
            {
                m_ParentAlbums.Push(m_Album);
                ShowAlbum(album);
                return true;
            }
            if (AlbumSelected != null)
            {
                AlbumSelected(this, new AlbumSelectedEventArgs(album));
            }
            return false;
        }

        public static bool IsAlbumRow(object rowObject)
        {
            Row row = rowObject as Row;
            return row != null && row.IsAlbumRow;
        }

        public static bool IsPictureRow(object rowObject)
        {
            Row row = rowObject as Row;
            return row != null && !row.IsAlbumRow;
        }

        private void ShowAlbum(IPictureAlbum album)
        {
            m_Album = album;
            Clear();
            // Libraries may leave an album's albums or pictures null: that counts as none.
            if (album.Albums != null)
            {
                Row row = null;
                foreach (IPictureAlbum subAlbum in album.Albums)
                {
                    if (row == null || row.RowItems.Count == m_AlbumsPerRow)
                    {
                        row = new Row(true);
                        Add(row);
                    }
                    row.RowItems.Add(new RowItemForAlbum(subAlbum));
                }
            }
            if (album.Pictures != null)
            {
                AddPictureRows(new List<IPicture>(album.Pictures));
            }
        }

        private void AddPictureRows(IList<IPicture> pictures)
        {
            Row row = null;
            for (int i = 0; i < pictures.Count; i++)
            {
                if (row == null || row.RowItems.Count == m_PicturesPerRow)
                {
                    row = new Row(false);
                    Add(row);
                }
                row.RowItems.Add(new RowItemForPicture(pictures[i], i));
            }
        }

        /// <summary>
        /// One row of the list: albums only, or pictures only.
        /// </summary>
        public class Row
        {
            private readonly List<object> m_RowItems = new List<object>();

            public Row(bool isAlbumRow)
            {
                IsAlbumRow = isAlbumRow;
            }

            public bool IsAlbumRow { get; private set; }

            public IList<object> RowItems
            {
                get { return m_RowItems; }
            }
        }

        public class RowItemForAlbum
        {
            public RowItemForAlbum(IPictureAlbum album)
            {
                Album = album;
            }

            public IPictureAlbum Album { get; private set; }
        }

        /// <summary>
        /// A picture and its index in the album's pictures, or in the list.
        /// </summary>
        public class RowItemForPicture
        {
            public RowItemForPicture(IPicture picture, int collectionIndex)
            {
                Picture = picture;
                CollectionIndex = collectionIndex;
            }

            public IPicture Picture { get; private set; }
            public int CollectionIndex { get; private set; }
        }
    }
}
