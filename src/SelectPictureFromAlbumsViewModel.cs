/*
 * Wraps an AlbumList for data binding. The constructor or SetPictureAlbum builds the list from a
 * picture album and the row sizes, subscribes to its picture and album selection events, and
 * raises PropertyChanged for AlbumListbox. Selection events from the list are raised again with
 * this view model as sender. GoBack and SelectItem forward to the list and raise PropertyChanged
 * for PageTitle only when the list returns true. PageTitle, IsSubAlbum and IsCameraRoll read their
 * state from the list.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace PhotoBeamer
{

    public class SelectPictureFromAlbumsViewModel : INotifyPropertyChanged
    {
        private AlbumList m_AlbumList;
        /// <summary>
        /// Backing delegate for PropertyChanged; it is null until a handler is added, so
        /// NotifyPropertyChanged checks it before invoking.
        /// </summary>
        private PropertyChangedEventHandler propertyChanged;
        private PictureSelectedEventHandler pictureSelected;
        private AlbumSelectedEventHandler albumSelected;

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                this.propertyChanged += value;
            }
            remove
            {
                this.propertyChanged -= value;
            }
        }

        public event PictureSelectedEventHandler PictureSelected
        {
            add
            {
                pictureSelected += value;
            }
            remove
            {
                pictureSelected -= value;
            }
        }

        public event AlbumSelectedEventHandler AlbumSelected
        {
            add
            {
                this.albumSelected += value;
            }
            remove
            {
                this.albumSelected -= value;
            }
        }

        public SelectPictureFromAlbumsViewModel(IPictureAlbum pictureAlbum, int albumsPerRow, int picturesPerRow)
        {
            this.m_AlbumList = new AlbumList(pictureAlbum, albumsPerRow, picturesPerRow, true);
            m_AlbumList.PictureSelected += new PictureSelectedEventHandler(AlbumList_PictureSelected);
            m_AlbumList.AlbumSelected += new AlbumSelectedEventHandler(AlbumList_AlbumSelected);
            this.NotifyPropertyChanged("AlbumListbox");
        }

        public bool hasPictureAlbumSet()
        {
            return m_AlbumList != null;
        }

        /// <summary>
        /// Replaces the whole list and notifies AlbumListbox so that bound controls pick up the new
        /// list.
        /// </summary>
        public void SetPictureAlbum(IPictureAlbum pictureAlbum, int albumsPerRow, int picturesPerRow)
        {
            m_AlbumList = new AlbumList(pictureAlbum, albumsPerRow, picturesPerRow, true);
            m_AlbumList.PictureSelected += new PictureSelectedEventHandler(AlbumList_PictureSelected);
            m_AlbumList.AlbumSelected += new AlbumSelectedEventHandler(AlbumList_AlbumSelected);
            this.NotifyPropertyChanged("AlbumListbox");
        }

        /// <summary>
        /// Raises the event again with this view model as sender, so subscribers never see the
        /// AlbumList itself; the event args pass through unchanged.
        /// </summary>
        void AlbumList_AlbumSelected(object sender, AlbumSelectedEventArgs e)
        {
            if (albumSelected != null)
            {
                this.albumSelected(this, e);
            }
        }

        void AlbumList_PictureSelected(object sender, PictureSelectedEventArgs e)
        {
            if (pictureSelected != null)
            {
                this.pictureSelected(this, e);
            }
        }

        /// <summary>
        /// Returned as IList, so binding sees the AlbumList through its list interface.
        /// </summary>
        public IList AlbumListbox
        {
            get 
            { 
                return m_AlbumList;
            }
        }

        /// <summary>
        /// Reads the name of the list's current album; bound controls learn of a new value through
        /// the notifications raised in GoBack and SelectItem.
        /// </summary>
        public string PageTitle
        {
            get
            {
                return m_AlbumList.Album.Name;
            }
        }

        public bool IsSubAlbum
        {
            get { return m_AlbumList.IsSubAlbum; }
        }

        /// <summary>
        /// Matches any album whose lower-cased name begins with "camera", so "Camera Roll" gives
        /// true; it gives false when the list has no album.
        /// </summary>
        public bool IsCameraRoll
        {
            get { return (m_AlbumList.Album != null && m_AlbumList.Album.Name.ToLower().StartsWith("camera")); }
        }

        /// <summary>
        /// A true result from the list means the current album may have changed, so PageTitle is
        /// notified before returning.
        /// </summary>
        public bool GoBack()
        {
            if (m_AlbumList.GoBack())
            {
                this.NotifyPropertyChanged("PageTitle");
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// rowObject and rowIndex go to AlbumList.SelectItem unchanged; only a true result triggers
        /// the PageTitle notification.
        /// </summary>
        public bool SelectItem(object rowObject, int rowIndex)
        {
            if (m_AlbumList.SelectItem(rowObject, rowIndex))
            {
                this.NotifyPropertyChanged("PageTitle");
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Static helpers delegate to AlbumList, so callers can classify a row without an instance.
        /// </summary>
        public static bool IsAlbumRow(object rowObject)
        {
            return AlbumList.IsAlbumRow(rowObject);
        }

        public static bool IsPictureRow(object rowObject)
        {
            return AlbumList.IsPictureRow(rowObject);
        }

        private void NotifyPropertyChanged(string property)
        {
            if (this.propertyChanged != null)
            {
                this.propertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
