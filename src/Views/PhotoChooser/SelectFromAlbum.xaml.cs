/*
 * Page that shows one album's rows of sub-albums and pictures. OnNavigatedTo finds the album named
 * by the AlbumHash query value, or else takes the library root. It builds the view model once per
 * page instance and afterwards reuses it. Tapping an album row enters that album between forward
 * turnstile animations, and Back inside a sub-album returns between backward ones. Choosing a
 * picture fills the backend and then either navigates or reports that no connection is available.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using PhotoBeamer.Exceptions;
using System.IO.IsolatedStorage;
using PhotoBeamer.Resources;
using TinyMVVM.Framework;
using System.Windows.Threading;
using System.ComponentModel;
using PhotoBeamer.Commands;
using System.Windows.Input;
using System.Windows.Navigation;

namespace PhotoBeamer {
    public partial class SelectFromAlbum : PhoneApplicationPage {
        /// <summary>
        /// Created on the first OnNavigatedTo and kept for later navigations to the same page
        /// instance.
        /// </summary>
        private SelectPictureFromAlbumsViewModel m_ViewModel;
        private readonly IViewerBackend m_BackEnd;
        

        public SelectFromAlbum() {
            ((App)Application.Current).SetFlowDirection(this);
            InitializeComponent();

            m_BackEnd = ((App)Application.Current).ViewerBackend;
            ((App)Application.Current).LocalizeApplicationBar(this.ApplicationBar);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e) {
            IPictureAlbum rootAlbum;
            // Disposed in the finally block even if reading the albums throws; the root album is
            // read first so the query lookup can narrow it.
            IPictureLibrary pictureLibrary = ((App)Application.Current).PictureLibraryFactory.CreatePictureLibrary();
            try {
                rootAlbum = pictureLibrary.RootPictureAlbum;

                string albumHash;
                // AlbumHash is matched against the decimal hash code of each direct child of the
                // root only. If nothing matches, the root itself is shown; if several match, the
                // last one wins.
                if (NavigationContext.QueryString.TryGetValue("AlbumHash", out albumHash)) {
                    foreach (IPictureAlbum album in rootAlbum.Albums) {
                        if (album.GetHashCode().ToString().Equals(albumHash)) {
                            rootAlbum = album;
                        }
                    }
                }
            } finally {
                if (pictureLibrary != null) {
                    pictureLibrary.Dispose();
                }
            }

            // On a return to the page the existing view model keeps its state; the album is only
            // set again when the view model reports that it has none.
            if (m_ViewModel == null) {
                m_ViewModel =
                    new SelectPictureFromAlbumsViewModel(rootAlbum, PhotoChooser.ALBUMS_PER_ROW, PhotoChooser.PICTURES_PER_ROW);
                this.DataContext = m_ViewModel;
                m_ViewModel.PictureSelected += ViewModel_PictureSelected;
            } else if (!m_ViewModel.hasPictureAlbumSet()) {
                m_ViewModel.SetPictureAlbum(rootAlbum, PhotoChooser.ALBUMS_PER_ROW, PhotoChooser.PICTURES_PER_ROW);
            }

            // For the camera roll the last row is selected, e.g. index 9 of 10 rows; with no rows
            // this is skipped.
            if (m_ViewModel.IsCameraRoll && m_ViewModel.AlbumListbox.Count > 0) {
                // Queued to the dispatcher, so the selection happens after this navigation handler
                // has returned.
                Dispatcher.BeginInvoke(delegate() {
                    AlbumImageListBox.SelectedIndex = m_ViewModel.AlbumListbox.Count - 1;
                });
            }

            base.OnNavigatedTo(e);
        }

        /// <summary>
        /// Hands the chosen collection and index to the backend. Then it opens the QR scanner when
        /// connected without a node server, or the image browser when connected with one. Otherwise
        /// it shows the cannot-connect message.
        /// </summary>
        private void ViewModel_PictureSelected(object sender, PictureSelectedEventArgs e) {
            m_BackEnd.Pictures = e.PictureCollection;
            m_BackEnd.PictureIndex = e.PictureIndex;
            bool networkConnected = m_BackEnd.IsNetworkAvailable && (
                m_BackEnd.IsImageServerConnected || m_BackEnd.IsImageServerConnecting);

            if (networkConnected && !m_BackEnd.IsNodeServerConnected) {
                PhotoBeamerNavigator.NavigateToQRScanner();
            } else if (networkConnected) {
                PhotoBeamerNavigator.NavigateToImageBrowser(e.PictureIndex);
            } else {
                ((App)Application.Current).DisplayCannotConnectMessageBox();
            }
        }

        /// <summary>
        /// Back is cancelled only inside a sub-album, where the backward transition and GoBack run;
        /// at the top album the page is left as it is.
        /// </summary>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e) {
            base.OnBackKeyPress(e);

            if (m_ViewModel.IsSubAlbum) {
                // Cancelling keeps this page open; GoBack then runs between the backward out and
                // in animations.
                e.Cancel = true;

                PerformTransition(delegate() {
                    m_ViewModel.GoBack();
                }, true);
            }
        }

        private void Image_Tap(object sender, System.Windows.Input.GestureEventArgs e) {
            try {
                FrameworkElement control = (FrameworkElement)sender;
                // The index comes from the control's name before the first dot, e.g. "2.Image"
                // gives 2. A non-numeric or oversized prefix throws, and the tap is dropped.
                int index = Convert.ToInt32(control.Name.Split('.')[0]);

                if (SelectPictureFromAlbumsViewModel.IsAlbumRow(control.DataContext)) {
                    // An album row swaps the page content to the tapped album between the forward
                    // out and in animations.
                    PerformTransition(delegate() {
                        m_ViewModel.SelectItem(control.DataContext, index);
                        // Entering the camera roll selects its last row, as OnNavigatedTo does.
                        if (m_ViewModel.IsCameraRoll) {
                            AlbumImageListBox.SelectedIndex = m_ViewModel.AlbumListbox.Count - 1;
                        }
                    }, false);
                } else {
                    // Picture rows are selected at once, without a transition.
                    m_ViewModel.SelectItem(control.DataContext, index);
                }
            } catch (FormatException) {
            } catch (OverflowException) {
            }
        }

        /// <summary>
        /// Plays the out turnstile, then queues the task onto the UI dispatcher from a background
        /// worker, and plays the in turnstile when the worker completes. A true inTransition picks
        /// the backward pair, false the forward pair.
        /// </summary>
        private void PerformTransition(Action task, bool inTransition) {
            var mode = inTransition ? TurnstileTransitionMode.BackwardOut : TurnstileTransitionMode.ForwardOut;
            var compMode = inTransition ? TurnstileTransitionMode.BackwardIn : TurnstileTransitionMode.ForwardIn;

            Action compTransAction = delegate() {
                var compTransition = new TurnstileTransition() { Mode = compMode }.GetTransition(this);
                compTransition.Completed += delegate(object whatever, EventArgs param) {
                    // Stop removes the in animation's effect from the page once it has finished.
                    compTransition.Stop();
                };

                compTransition.Begin();
            };

            var transitionArgs = new TurnstileTransition() { Mode = mode };
            var transition = transitionArgs.GetTransition(this);

            var worker = new BackgroundWorker();
            worker.DoWork += delegate(object whatever, DoWorkEventArgs param) {
                Dispatcher.BeginInvoke(task);
            };

            worker.RunWorkerCompleted += delegate(object whatever, RunWorkerCompletedEventArgs param) {
                compTransAction();
            };

            transition.Completed += delegate(object whatever, EventArgs param) {
                // Paused rather than stopped, so the page keeps its turned-out end state while the
                // content changes underneath.
                transition.Pause();
                worker.RunWorkerAsync();
            };

            transition.Begin();
        }

        private void Image_DoubleTap(object sender, System.Windows.Input.GestureEventArgs e) {
        }
    }
}
