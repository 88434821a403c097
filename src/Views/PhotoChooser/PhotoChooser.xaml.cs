/*
 * Page that lists all pictures and albums from a picture library, read again each time the page is
 * navigated to. OnNavigatedTo builds the view model and hooks its selection events, and
 * OnNavigatedFrom unhooks them. A tap reads an index from the tapped control's name and passes it
 * to the view model, which raises PictureSelected or AlbumSelected; those handlers either fill the
 * backend or navigate. Changing the pivot scrolls the all-pictures list to its last group. Opening
 * and closing a group view play swivel storyboards; the close is held back until the hide
 * storyboard completes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using PhotoBeamer.Exceptions;
using System.Windows.Media;
using PhotoBeamer.Resources;
using System.Linq;
using System.Windows.Input;
using System.Windows.Navigation;
using PhotoBeamer.Commands;
using System.ComponentModel;
using PhotoBeamer.Controls.LongListSelector;
using System.Windows.Media.Animation;

namespace PhotoBeamer {
    public partial class PhotoChooser : PhoneApplicationPage {
        /// <summary>
        /// Shared with SelectFromAlbum, so both pages build their view models with 2 albums or 4
        /// pictures per row.
        /// </summary>
        public static readonly int ALBUMS_PER_ROW = 2;
        public static readonly int PICTURES_PER_ROW = 4;

        /// <summary>
        /// Replaced on every navigation to the page; its event handlers are attached in
        /// OnNavigatedTo and removed in OnNavigatedFrom.
        /// </summary>
        private SelectPictureFromAlbumsAllViewModel m_ViewModel;
        /// <summary>
        /// Set when a group view opens and cleared in SwivelHide_Completed, so the delayed close
        /// knows which selector to close.
        /// </summary>
        private PhotoBeamer.Controls.LongListSelector.LongListSelector m_CurrentSelector;
        private IViewerBackend m_BackEnd;

        public PhotoChooser() {
            ((App)Application.Current).SetFlowDirection(this);
            InitializeComponent();

            PicturePivot.SelectionChanged += new SelectionChangedEventHandler(PicturePivot_SelectionChanged);
            m_BackEnd = ((App)Application.Current).ViewerBackend;
            ((App)Application.Current).LocalizeApplicationBar(this.ApplicationBar);
        }

        private void PicturePivot_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            PivotItem selectedPage = (PivotItem)PicturePivot.SelectedItem;
            // The scroll is queued to the dispatcher, so it runs after the selection-change
            // callback has returned.
            Dispatcher.BeginInvoke(delegate() {
                GoToLastGroup();
            });
        }

        /// <summary>
        /// Enumerates every group only to keep the last one and then scrolls to it. Nothing happens
        /// when the list is null or has no groups.
        /// </summary>
        public void GoToLastGroup() {
            object lastOne = null;
            if (m_ViewModel.AllListbox != null) {
                foreach (var group in m_ViewModel.AllListbox) {
                    lastOne = group;
                }
                if (lastOne != null) {
                    AllImageListBox.ScrollToGroup(lastOne);
                }
            }
        }

        private void ViewModel_AlbumSelected(object sender, AlbumSelectedEventArgs e) {
            // The album is passed to the next page only as its hash code; SelectFromAlbum finds it
            // again by comparing hash-code strings.
            PhotoBeamerNavigator.NavigateToSelectFromAlbum(e.PictureAlbum.GetHashCode());
        }

        protected override void OnNavigatedTo(NavigationEventArgs e) {
            // The library is disposed at the end of this block, after the view model has been
            // built from its root album and picture list.
            using (var pictureLibrary = ((App)Application.Current).PictureLibraryFactory.CreatePictureLibrary()) {
                m_ViewModel = new SelectPictureFromAlbumsAllViewModel(pictureLibrary.RootPictureAlbum,
                    pictureLibrary.Pictures, ALBUMS_PER_ROW, PICTURES_PER_ROW);
                m_ViewModel.PictureSelected += ViewModel_PictureSelected;
                m_ViewModel.AlbumSelected += ViewModel_AlbumSelected;
            }

            // Bindings resolve against the view model made just above.
            this.DataContext = m_ViewModel;

            base.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e) {
            m_ViewModel.PictureSelected -= ViewModel_PictureSelected;
            m_ViewModel.AlbumSelected -= ViewModel_AlbumSelected;

            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// Stores the chosen collection and index on the backend before navigating, so the next
        /// page can read them from there.
        /// </summary>
        private void ViewModel_PictureSelected(object sender, PictureSelectedEventArgs e) {
            m_BackEnd.Pictures = e.PictureCollection;
            m_BackEnd.PictureIndex = e.PictureIndex;
            // The connection counts only when the network is available and the image server is
            // connected or still connecting.
            bool networkConnected = m_BackEnd.IsNetworkAvailable && (
                m_BackEnd.IsImageServerConnected || m_BackEnd.IsImageServerConnecting);

            // If connected but without a node server, the QR scanner opens. If connected with one,
            // the image browser opens at the chosen index. With no connection, a message box is
            // shown instead.
            if (networkConnected && !m_BackEnd.IsNodeServerConnected) {
                PhotoBeamerNavigator.NavigateToQRScanner();
            } else if (networkConnected) {
                PhotoBeamerNavigator.NavigateToImageBrowser(e.PictureIndex);
            } else {
                ((App)Application.Current).DisplayCannotConnectMessageBox();
            }
        }

        protected override void OnBackKeyPress(CancelEventArgs e) {
            // Count() enumerates the back stack once; the loop then runs that many times, whatever
            // gets removed.
            int numEntries = NavigationService.BackStack.Count();
            if (numEntries > 0) {
                for (int i = 0; i < numEntries; i++) {
                    // Each pass looks at the first back entry, the one RemoveBackEntry removes,
                    // and drops it if it is Welcome.xaml or MainPage.xaml. Once a different page
                    // is on top, later passes see that same entry and remove nothing. The back
                    // press itself is not cancelled.
                    JournalEntry entry = NavigationService.BackStack.First();
                    if (entry.Source.ToString().Contains("Welcome.xaml") ||
                        entry.Source.ToString().Contains("MainPage.xaml")) {
                        NavigationService.RemoveBackEntry();
                    }
                }
            }
        }

        private void Image_Tap(object sender, System.Windows.Input.GestureEventArgs e) {
            try {
                FrameworkElement control = (FrameworkElement)sender;
                // The index is the part of the control's name before the first dot, e.g. "3.Image"
                // gives 3. A prefix that is not a number, or does not fit an int, throws, and the
                // tap is ignored.
                int index = Convert.ToInt32(control.Name.Split('.')[0]);

                m_ViewModel.SelectItem(control.DataContext, index);
            } catch (FormatException) {
            } catch (OverflowException) {
            }
        }

        private void OnSelectorImageTap(object sender, System.Windows.Input.GestureEventArgs e) {
            try {
                FrameworkElement control = (FrameworkElement)sender;
                int index = Convert.ToInt32(control.Name.Split('.')[0]);

                // Parsed like Image_Tap, but the selection is made in the all-pictures list.
                m_ViewModel.SelectItemInAllList(control.DataContext, index);
            } catch (FormatException) {
            } catch (OverflowException) {
            }
        }

        /// <summary>
        /// Plays the turnstile out transition, then runs a background worker whose DoWork only
        /// queues the task onto the UI dispatcher. When the worker completes, the matching in
        /// transition plays. A true inTransition picks the backward pair, false the forward pair.
        /// </summary>
        private void PerformTransition(Action task, bool inTransition) {
            var mode = inTransition ? TurnstileTransitionMode.BackwardOut : TurnstileTransitionMode.ForwardOut;
            var compMode = inTransition ? TurnstileTransitionMode.BackwardIn : TurnstileTransitionMode.ForwardIn;

            Action compTransAction = delegate() {
                var compTransition = new TurnstileTransition() { Mode = compMode }.GetTransition(this);
                compTransition.Completed += delegate(object whatever, EventArgs param) {
                    // Stop removes the storyboard's effect from the page once the in animation has
                    // finished.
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
                // Paused rather than stopped, so the page keeps its turned-out end state until the
                // in transition replaces it.
                transition.Pause();
                worker.RunWorkerAsync();
            };

            transition.Begin();
        }

        private void Image_DoubleTap(object sender, System.Windows.Input.GestureEventArgs e) {
        }

        /// <summary>
        /// Remembers the selector for the later close. Builds one storyboard that swivels each
        /// item's Border around X from -60 to 0 degrees over 85 ms, eased in quadratically.
        /// </summary>
        private void LongListSelector_GroupViewOpened(object sender, PhotoBeamer.Controls.LongListSelector.GroupViewOpenedEventArgs e) {
            this.m_CurrentSelector = sender as PhotoBeamer.Controls.LongListSelector.LongListSelector;
            IEasingFunction ease = new QuadraticEase() { EasingMode = EasingMode.EaseIn };
            Storyboard storyboard = new Storyboard();
            var itemsHost = e.ItemsControl;
            foreach (var item in itemsHost.Items) {
                var itemContainer = itemsHost.ItemContainerGenerator.ContainerFromItem(item) as UIElement;
                // Items without a generated container, or whose first visual child is not a
                // Border, are skipped and not animated.
                if (null == itemContainer)
                    continue;
                var panel = VisualTreeHelper.GetChild(itemContainer, 0) as Border;
                if (null == panel)
                    continue;
                DoubleAnimationUsingKeyFrames swivelAnimation = new DoubleAnimationUsingKeyFrames();
                EasingDoubleKeyFrame doubleFrame1 = new EasingDoubleKeyFrame() {
                    KeyTime = TimeSpan.FromMilliseconds(0.00),
                    Value = -60.00,
                    EasingFunction = ease
                };
                EasingDoubleKeyFrame doubleFrame2 = new EasingDoubleKeyFrame() {
                    KeyTime = TimeSpan.FromMilliseconds(85.00),
                    Value = 0,
                    EasingFunction = ease
                };
                swivelAnimation.KeyFrames.Add(doubleFrame1);
                swivelAnimation.KeyFrames.Add(doubleFrame2);
                Storyboard.SetTargetProperty(swivelAnimation, new PropertyPath(PlaneProjection.RotationXProperty));
                // The animation targets the Border's Projection and animates RotationX, so that
                // projection has to be a PlaneProjection.
                Storyboard.SetTarget(swivelAnimation, panel.Projection);
                storyboard.Children.Add(swivelAnimation);
            }

            storyboard.Begin();
        }

        private void LongListSelector_GroupViewClosing(object sender, PhotoBeamer.Controls.LongListSelector.GroupViewClosingEventArgs e) {
            // Cancelling keeps the group view open while the hide animation plays;
            // SwivelHide_Completed closes it afterwards.
            e.Cancel = true;
            // With no group chosen, the list keeps its current position.
            if (e.SelectedGroup != null) {
                m_CurrentSelector.ScrollToGroup(e.SelectedGroup);
            }
            // Queued to the dispatcher, so the storyboard is built after this closing handler has
            // returned.
            this.Dispatcher.BeginInvoke(new Action(() => {
                IEasingFunction ease = new QuadraticEase() { EasingMode = EasingMode.EaseIn };
                Storyboard storyboard = new Storyboard();
                var itemsHost = e.ItemsControl;
                foreach (var item in itemsHost.Items) {
                    var itemContainer = itemsHost.ItemContainerGenerator.ContainerFromItem(item) as UIElement;
                    if (null == itemContainer)
                        continue;
                    var panel = VisualTreeHelper.GetChild(itemContainer, 0) as Border;
                    if (null == panel)
                        continue;
                    DoubleAnimationUsingKeyFrames swivelAnimation = new DoubleAnimationUsingKeyFrames();
                    // Mirror of the opening swivel: each Border turns from 0 to 90 degrees over
                    // 125 ms.
                    EasingDoubleKeyFrame doubleFrame1 = new EasingDoubleKeyFrame() {
                        KeyTime = TimeSpan.FromMilliseconds(0.00),
                        Value = 0,
                        EasingFunction = ease
                    };
                    EasingDoubleKeyFrame doubleFrame2 = new EasingDoubleKeyFrame() {
                        KeyTime = TimeSpan.FromMilliseconds(125.00),
                        Value = 90.00,
                        EasingFunction = ease
                    };
                    swivelAnimation.KeyFrames.Add(doubleFrame1);
                    swivelAnimation.KeyFrames.Add(doubleFrame2);
                    Storyboard.SetTargetProperty(swivelAnimation, new PropertyPath(PlaneProjection.RotationXProperty));
                    Storyboard.SetTarget(swivelAnimation, panel.Projection);
                    storyboard.Children.Add(swivelAnimation);
                }
                // Completion is what actually closes the view, through m_CurrentSelector.
                storyboard.Completed += SwivelHide_Completed;
                storyboard.Begin();
            }));
        }

        void SwivelHide_Completed(object sender, EventArgs e) {
            // The null check turns any later completion into a no-op once the selector has been
            // closed and cleared.
            if (null != m_CurrentSelector) {
                m_CurrentSelector.CloseGroupView();
                m_CurrentSelector = null;
            }
        }
    }
}
