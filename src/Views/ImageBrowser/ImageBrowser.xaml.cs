/*
 * Shows one photo of the backend's collection between its neighbours. When the page is given a
 * beamer URI, it also opens a session that mirrors the browsing on a paired screen. OnNavigatedTo
 * builds a fresh view model on every visit, starting from either the query-string index or the
 * backend's current PictureIndex. OnNavigatedFrom shuts the view model down and sets it to null,
 * and the flick handler ignores gestures while it is null. The three presenters are reused for
 * previous, current and next: a flick changes which presenter gets which margin instead of moving
 * any content.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace PhotoBeamer.Views.ImageBrowser
{
    /// <summary>
    /// The beaming page: the chosen photo between its neighbours; a horizontal flick moves the
    /// phone and the paired screen to the next or previous photo.
    /// </summary>
    public partial class ImageBrowser : PhoneApplicationPage
    {
        /// <summary>
        /// The horizontal release velocity must exceed this value, in either direction, to count as
        /// a flick. A slower gesture leaves PlaceImages to reapply the same margins.
        /// </summary>
        private const double FLICK_VELOCITY = 300;

        private ImageBrowserViewModel m_ViewModel;
        // Net count of swipes: the view model turns its three images by one slot each swipe.
        private int m_DeltaPos;

        public ImageBrowser()
        {
            ((App)Application.Current).SetFlowDirection(this);
            InitializeComponent();
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            App app = (App)Application.Current;
            IViewerBackend backend = app.ViewerBackend;
            backend.SetProgressBar(ProgressBar);

            m_ViewModel = new ImageBrowserViewModel();
            m_ViewModel.PropertyChanged += (sender, args) => { };
            DataContext = m_ViewModel;
            // Reset on every visit, so slots A, B and C start as previous, current and next to
            // match the new view model.
            m_DeltaPos = 0;
            PlaceImages();

            string index;
            string beamerUri;
            if (NavigationContext.QueryString.TryGetValue("index", out index))
            {
                // int.Parse throws when the index is not a number.
                m_ViewModel.SetPictureCollection(backend.Pictures, int.Parse(index));
            }
            else if (NavigationContext.QueryString.TryGetValue("beamer_uri", out beamerUri))
            {
                m_ViewModel.SetPictureCollection(backend.Pictures, backend.PictureIndex);
                // If StartSession reports failure, only a message box is shown; the page stays and
                // browsing still works locally.
                if (!await m_ViewModel.StartSession(beamerUri))
                {
                    app.DisplayCannotConnectMessageBox();
                }
            }
        }

        protected override async void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            if (m_ViewModel != null)
            {
                await m_ViewModel.ShutDown();
                m_ViewModel = null;
            }
        }

        private void LayoutRoot_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            // A gesture without inertia, meaning the finger was lifted without a flick, changes
            // nothing.
            if (m_ViewModel == null || !e.IsInertial)
                return;
            double velocity = e.FinalVelocities.LinearVelocity.X;
            // Worked example: a velocity of -450 is below -300, so unless the right end is reached
            // the view model goes left and m_DeltaPos goes from 0 to 1.
            if (velocity < -FLICK_VELOCITY && !m_ViewModel.IsRightEndReached)
            {
                m_ViewModel.ImageGoLeft();
                m_DeltaPos++;
            }
            else if (velocity > FLICK_VELOCITY && !m_ViewModel.IsLeftEndReached)
            {
                m_ViewModel.ImageGoRight();
                m_DeltaPos--;
            }
            PlaceImages();
        }

        /// <summary>
        /// Image i (A, B, C) stands in slot (i - m_DeltaPos) mod 3: previous, current, next.
        /// </summary>
        private void PlaceImages()
        {
            ContentPresenter[] images = { SlotA, SlotB, SlotC };
            Thickness[] margins = { m_ViewModel.PreviousImageMargin, m_ViewModel.CurrentImageMargin, m_ViewModel.NextImageMargin };
            for (int i = 0; i < 3; i++)
            {
                // The "+ 3" and second "% 3" are needed because C#'s % keeps the sign of the left
                // operand, so -1 % 3 is -1. Worked example with m_DeltaPos = 1: SlotA gets index 2
                // (next), SlotB gets index 0 (previous) and SlotC gets index 1 (current).
                images[i].Margin = margins[((i - m_DeltaPos) % 3 + 3) % 3];
            }
        }
    }
}
