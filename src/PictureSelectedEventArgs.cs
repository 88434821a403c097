/*
 * Immutable event data for a chosen picture: the picture, the collection it came from and its
 * index there, set once in the constructor and exposed read-only.
 */
using System;

namespace PhotoBeamer {
    public class PictureSelectedEventArgs : EventArgs {
        private readonly IPictureCollection m_PictureCollection;
        private readonly IPicture m_Picture;
        private readonly int m_PictureIndex;

        public PictureSelectedEventArgs(IPictureCollection pictureCollection, IPicture picture, int pictureIndex) {
            m_PictureCollection = pictureCollection;
            m_Picture = picture;
            m_PictureIndex = pictureIndex;
        }

        public IPictureCollection PictureCollection { get { return m_PictureCollection; } }

        public IPicture Picture { get { return m_Picture; } }

        public int PictureIndex { get { return m_PictureIndex; } }
    }
}
