using System;
using System.Windows;
using System.Windows.Interop;

using PhotoBeamer.L10n;
using PhotoBeamer.Views.ImageViewer;

namespace PhotoBeamer
{
    /// <summary>
    /// The part of the app object that the app's code calls: its backend, its picture library and
    /// the start and end of the server connections. The phone's part (constructor, frame, page
    /// helpers) is in App.xaml.cs.
    /// </summary>
    public partial class App : Application
    {
        private IViewerBackend m_ViewerBackend;
        private readonly IPictureLibraryFactory m_PictureLibraryFactory = new MediaLibraryPictureLibraryFactory();

        public IViewerBackend ViewerBackend
        {
            get { return m_ViewerBackend; }
        }

        public IPictureLibraryFactory PictureLibraryFactory
        {
            get { return m_PictureLibraryFactory; }
        }

        /// <summary>
        /// Set when the app came back from the background; the scanner page clears it.
        /// </summary>
        public bool WasActivated { get; set; }

        public string GetAppVersion()
        {
            return typeof(App).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// The screen in physical pixels: the logical size times the scale factor.
        /// </summary>
        public static Size GetScreenSize()
        {
            Content content = Application.Current.Host.Content;
            return new Size(content.ActualWidth * content.ScaleFactor / 100, content.ActualHeight * content.ScaleFactor / 100);
        }

        /// <summary>
        /// Creates the backend, which starts connecting at once; with a backend already there
        /// nothing happens. No pictures are chosen yet.
        /// </summary>
        public void StartSyncing()
        {
            if (m_ViewerBackend == null)
            {
                ViewerBackend backend = new ViewerBackend(null, 0, GetAppVersion());
                backend.ImageServerAppVersionInfo += ViewerBackend_ImageServerAppVersionInfo;
                m_ViewerBackend = backend;
            }
        }

        /// <summary>
        /// Closes the backend's connections; the next use of the backend opens them again. With
        /// forceUhiInvalidation the backend is dropped too, so that the next StartSyncing begins
        /// afresh, with a new account once the old one was deleted.
        /// </summary>
        public void ShutdownConnections(bool forceUhiInvalidation = false)
        {
            if (m_ViewerBackend != null)
            {
                m_ViewerBackend.ShutDown();
                if (forceUhiInvalidation)
                {
                    m_ViewerBackend = null;
                }
            }
        }

        public void DisplayCannotConnectMessageBox()
        {
            MessageBox.Show(AppResources.NwwpPhotobeamerFailedToConnectText, AppResources.NwwpPhotobeamerCannotConnectDialogTitleText, MessageBoxButton.OK);
        }

        /// <summary>
        /// The server raises this from a worker thread; the message is shown on the UI thread.
        /// </summary>
        private void ViewerBackend_ImageServerAppVersionInfo(object sender, ApplicationVersionEventArgs avea)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (avea.Status == Status.UPDATE)
                {
                    MessageBox.Show(AppResources.NwwpPhotobeamerUpdatePhotobeamerText, AppResources.NwwpPhotobeamerHeaderText, MessageBoxButton.OK);
                }
                else if (avea.Status == Status.EXPIRED)
                {
                    MessageBox.Show(AppResources.NwwpPhotobeamerVersionExpiredText, AppResources.NwwpPhotobeamerProblemWithAppText, MessageBoxButton.OK);
                }
            });
        }
    }
}
