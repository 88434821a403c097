/*
 * Event data that carries one picture album, fixed when the args are built and read back through
 * PictureAlbum.
 */
using System;

namespace PhotoBeamer
{
    public class AlbumSelectedEventArgs : EventArgs
    {
        private readonly IPictureAlbum m_PictureAlbum;

        public AlbumSelectedEventArgs(IPictureAlbum pictureAlbum)
        {
            m_PictureAlbum = pictureAlbum;
        }

        public IPictureAlbum PictureAlbum
        {
            get { return m_PictureAlbum; }
        }
    }
}
