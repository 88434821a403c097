/*
 * Drives a three-slot image carousel: three Image controls form a ring whose rotation is tracked
 * by m_DeltaPos, so a swipe refills only the one slot that scrolled out instead of all three.
 * SetPictureCollection passes the collection and start index to the BitmapProvider and fills every
 * slot through UpdateImages, while ImageGoLeft and ImageGoRight move the index, rotate the ring
 * and refill one slot. A slot receives only a target index and a cleared source; the picture
 * arrives later when the provider raises BitmapDecoded, whose handler matches that index to a slot
 * on the UI dispatcher. Each move and each decode result is also reported to the viewer backend.
 * ShutDown detaches from the provider, waits for it, then releases the slots under the same lock
 * the decode callback takes.
 */
using PhotoBeamer.Views;
using PhotoBeamer.Views.ImageBrowser;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace PhotoBeamer
{
	public class ImageBrowserViewModel : INotifyPropertyChanged
	{
        /// <summary>
        /// The next image sits 480 units to the right of the current one and the previous image 480
        /// to the left; these margins never change, so no change notification is raised for them.
        /// </summary>
        private Thickness m_NextImageMargin = new Thickness(c_NextImageLeftMargin, c_TopMargin, c_RightMargin, c_BottomMargin);
		public Thickness NextImageMargin { get { return m_NextImageMargin; } }

        private Thickness m_PreviousImageMargin = new Thickness(c_PrevImageLeftMargin, c_TopMargin, c_RightMargin, c_BottomMargin);
        public Thickness PreviousImageMargin { get { return m_PreviousImageMargin; } }

        private Thickness m_CurrentImageMargin = new Thickness(0.0, c_TopMargin, c_RightMargin, c_BottomMargin);
        public Thickness CurrentImageMargin { get { return m_CurrentImageMargin; } }

        public event PropertyChangedEventHandler PropertyChanged;

		#region "private class ImageItem"
		// Private Class for holding the Information about a picture
		// i.e. is an Image attached, the Image Index
		private class ImageItem
		{
            public Image TheImage { get; set; }
			public int TheIndex { get; set; }

			public ImageItem(Image image)
			{
				TheImage = image;
			}
		}

		#endregion

		#region Viewer Constants

		private const double c_TopMargin = 0;
		private const double c_BottomMargin = 0;
		private const double c_RightMargin = 0;
		private const double c_PrevImageLeftMargin = -480;
		private const double c_NextImageLeftMargin = 480;

		#endregion

		/// <summary>
		/// Taken by ShutDown while it nulls the slots and by the dispatched part of BitmapDecoded,
		/// so a late decode result cannot reach a slot that is being released.
		/// </summary>
		private object m_ShutdownLock = new Object();

		#region Calculation Constants

		private const double m_BaseV = 15;
		private const double m_DivV = 100;

		#endregion

		private IViewerBackend m_ViewerBackend;
		private IPictureCollection m_PictureCollection;
		private BitmapProvider m_BitmapProvider = new BitmapProvider(11);
		private int m_PictureIndex;

		/// <summary>
		/// Net count of swipes since the slots were filled in order: +1 per step forward, -1 per
		/// step back, reduced modulo 3 by getItem.
		/// </summary>
		private int m_DeltaPos;

		private const int LEFT_ITEM = 0;
		private const int MIDDLE_ITEM = 1;
		private const int RIGHT_ITEM = 2;

		private ImageItem m_ItemA;
		private ImageItem m_ItemB;
		private ImageItem m_ItemC;

        public Image ImageC 
        {
            get { return m_ItemC.TheImage; }
        }

        public Image ImageB
        {
            get { return m_ItemB.TheImage; }
        }

        public Image ImageA
        {
            get { return m_ItemA.TheImage; }
        }

		public ImageBrowserViewModel()
		{
			initialize();
		}

		public void initialize()
		{
			// Requires the running Application to be App.
			m_ViewerBackend = ((App)Application.Current).ViewerBackend;

            m_ItemA = new ImageItem(new Image());
            m_ItemB = new ImageItem(new Image());
            m_ItemC = new ImageItem(new Image());

            m_BitmapProvider.BitmapDecoded += new BitmapEventHandler(BitmapDecoded);
            m_BitmapProvider.BitmapNotAvailable += new BitmapEventHandler(BitmapNotAvailable);

            // The handlers are attached before the threads start, so no early result is missed.
            m_BitmapProvider.StartThreads();
		}

        public async Task ShutDown()
        {
            // Detaching first keeps results that finish during the provider's shutdown from
            // reaching the slots.
            m_BitmapProvider.BitmapDecoded -= new BitmapEventHandler(BitmapDecoded);
            m_BitmapProvider.BitmapNotAvailable -= new BitmapEventHandler(BitmapNotAvailable);
            await m_BitmapProvider.ShutDown();

            lock (m_ShutdownLock)
            {
                if (m_ItemA != null)
                {
                    m_ItemA.TheImage.Source = null;
                    m_ItemA.TheImage = null;
                    m_ItemA = null;
                }

                if (m_ItemB != null)
                {
                    m_ItemB.TheImage.Source = null;
                    m_ItemB.TheImage = null;
                    m_ItemB = null;
                }

                if (m_ItemC != null)
                {
                    m_ItemC.TheImage.Source = null;
                    m_ItemC.TheImage = null;
                    m_ItemC = null;
                }
            }

            // Resetting the rotation lets the next SetPictureCollection fill the slots in plain
            // order.
            m_DeltaPos = 0;
        }

		public void SetPictureCollection(IPictureCollection pictureCollection, int pictureIndex)
		{
            m_PictureCollection = pictureCollection;
            m_BitmapProvider.SetPictureCollection(m_PictureCollection);

			m_PictureIndex = pictureIndex;

            // The slots are filled for an unturned ring, so later swipes refill the right slot.
            m_DeltaPos = 0;

	        UpdateImages();
		}

        public async Task<bool> StartSession(String qrCode)
        {
            if (await m_ViewerBackend.StartSession(qrCode))
            {
                // Reports the current index with no direction once the session starts; when the
                // start fails, nothing is sent.
                m_ViewerBackend.Navigate(Direction.NONE, m_PictureIndex);
                return true;
            }
            return false;
        }

		public void UpdateImages()
		{
            m_BitmapProvider.SetCurrentIndex(m_PictureIndex);

            // Slots are picked through the current rotation, so their positions stay consistent
            // with later swipes.
            SetBitmapToItem(getItem(LEFT_ITEM, m_DeltaPos), m_PictureIndex - 1);
            SetBitmapToItem(getItem(MIDDLE_ITEM, m_DeltaPos), m_PictureIndex);
            SetBitmapToItem(getItem(RIGHT_ITEM, m_DeltaPos), m_PictureIndex + 1);

            PropertyChanged(this, new PropertyChangedEventArgs("ImageA"));
            PropertyChanged(this, new PropertyChangedEventArgs("ImageC"));
            PropertyChanged(this, new PropertyChangedEventArgs("ImageB"));
		}

        public bool IsLeftEndReached
        {
            get
            {
                return m_PictureIndex == 0;
            }
        }

        public bool IsRightEndReached 
        {
            get
            {
                // Needs SetPictureCollection to have run first; with an empty collection this is
                // true at index 0.
                return m_PictureIndex >= m_PictureCollection.Count - 1;
            }
        }

		private ImageItem getItem(int idx, int deltaPos)
		{
            // Adding 3 before the second modulo keeps the result in 0..2 for negative sums:
            // deltaPos -1 with LEFT_ITEM gives -1 % 3 = -1, then 2, so the left slot is m_ItemC.
            int selectedItem = ((deltaPos + idx) % 3 + 3) % 3; 

            switch (selectedItem)
			{
				case 0:
					return m_ItemA;
				case 1:
					return m_ItemB;
				case 2:
					return m_ItemC;
				default:
					return null;
			}
		}

		/// <summary>
		/// Moves to the next picture. Example: at index 4 with delta 0 the slots hold A=3, B=4,
		/// C=5; afterwards the index is 5 and delta is 1, so B is left, C is middle and A, the slot
		/// that fell off, becomes right and is set to 6. Only that slot is cleared; the others keep
		/// their bitmaps. At the last picture nothing happens.
		/// </summary>
		public void ImageGoLeft()
		{
            if (m_PictureIndex < m_PictureCollection.Count - 1)
			{
				m_PictureIndex = m_PictureIndex + 1;
				m_DeltaPos++;

				ImageItem si = getItem(RIGHT_ITEM, m_DeltaPos);

                m_ViewerBackend.Navigate(Direction.RIGHT, m_PictureIndex);

                m_BitmapProvider.SetCurrentIndex(m_PictureIndex);
                SetBitmapToItem(si, m_PictureIndex + 1);
			}
		}

		/// <summary>
		/// Mirrors ImageGoLeft: steps to index - 1, turns the ring back and refills the new left
		/// slot with index - 1; at index 0 nothing happens.
		/// </summary>
		public void ImageGoRight()
		{
			if (m_PictureIndex > 0)
			{
				m_PictureIndex = m_PictureIndex - 1;
				m_DeltaPos--;

				ImageItem si = getItem(LEFT_ITEM, m_DeltaPos);

                m_ViewerBackend.Navigate(Direction.LEFT, m_PictureIndex);

                m_BitmapProvider.SetCurrentIndex(m_PictureIndex);
                SetBitmapToItem(si, m_PictureIndex - 1);
			}
		}

		private void SetBitmapToItem(ImageItem item, int albumIndex)
		{
			// The slots are null after ShutDown, so a late call has nothing to fill.
			if (item == null)
            { 
                return; 
            }

            // The slot only records which bitmap it awaits and blanks the old one; the real image
            // is assigned in BitmapDecoded once the provider delivers that index.
            item.TheIndex = albumIndex;
            item.TheImage.Source = null;
		}

        public void BitmapDecoded(object sender, BitmapEventArgs args)
        {
            // The backend is told on whatever thread raised the event, before the dispatch.
            m_ViewerBackend.BitmapAvailable(args.Index);

            // Image sources are set on the dispatcher; the lock and null checks cover a ShutDown
            // that ran in between. If no slot still awaits args.Index because the user moved on,
            // the bitmap is dropped.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                lock (m_ShutdownLock)
                {
                    if (PropertyChanged != null)
                    {
                        if (m_ItemA != null && m_ItemA.TheIndex == args.Index)
                        {
                            m_ItemA.TheImage.Source = args.BitmapImage;
                            PropertyChanged(this, new PropertyChangedEventArgs("ImageA"));
                        } 
                        else if (m_ItemB != null && m_ItemB.TheIndex == args.Index)
                        {
                            m_ItemB.TheImage.Source = args.BitmapImage;
                            PropertyChanged(this, new PropertyChangedEventArgs("ImageB"));
                        } 
                        else if (m_ItemC != null && m_ItemC.TheIndex == args.Index)
                        {
                            m_ItemC.TheImage.Source = args.BitmapImage;
                            PropertyChanged(this, new PropertyChangedEventArgs("ImageC"));
                        }
                    }
                }
            });
        }

        public void BitmapNotAvailable(object sender, BitmapEventArgs args)
        {
            // Only the backend is told; the slot stays blank.
            m_ViewerBackend.NotifyBitmapNotAvailable(args.Index);
        }

   	}
}
