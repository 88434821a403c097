/*
 * Drives the picture viewer through its three image slots, A, B and C, over a running app whose
 * viewer backend holds the same collection. Decoding runs off the test thread, so every check
 * polls with TestPictures.WaitFor until the condition holds or the limit passes. A swipe changes
 * both the slots and the backend's PictureIndex. Both tests shut down the view model first and
 * then the app's connections, and the second also checks that a BitmapProvider's decode thread has
 * finished once its ShutDown task completes.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using PhotoBeamer.Views.ImageBrowser;
using Xunit;

namespace PhotoBeamer.Tests
{
    public class ImageBrowserTests
    {
        [Fact]
        public void ThePictureAndItsNeighboursAreDecodedAndASwipeMovesTheBackend()
        {
            App app = new App();
            app.StartSyncing();
            IViewerBackend backend = app.ViewerBackend;
            PerformanceProgressBar bar = new PerformanceProgressBar();
            backend.SetProgressBar(bar);
            // Index 1 has a neighbour on each side and index 2 is the right end, so this
            // collection holds three pictures; the current one decodes at 64 by 48.
            IPictureCollection pictures = new MockPictureLibraryFactory_WithOneAlbumWithOneImage(64, 48, false, false).CreatePictureLibrary().Pictures;
            backend.Pictures = pictures;
            backend.PictureIndex = 1;

            ImageBrowserViewModel viewModel = new ImageBrowserViewModel();
            viewModel.PropertyChanged += (sender, e) => { };
            viewModel.SetPictureCollection(pictures, 1);
            try
            {
                // All three slots are filled only once the current picture and its two neighbours
                // have been decoded.
                Assert.True(TestPictures.WaitFor(() => viewModel.ImageA.Source != null && viewModel.ImageB.Source != null && viewModel.ImageC.Source != null, 20));
                var current = (System.Windows.Media.Imaging.WriteableBitmap)viewModel.ImageB.Source;
                Assert.Equal(64, current.PixelWidth);
                Assert.Equal(48, current.PixelHeight);
                // The current picture was not decoded at first: the backend showed it was busy.
                Assert.True(TestPictures.WaitFor(() => bar.IsIndeterminate, 5));

                // A swipe to the left moves to the next picture, from 1 to 2. At the right end a
                // further left swipe leaves the index at 2, and a right swipe goes back to 1.
                viewModel.ImageGoLeft();
                Assert.Equal(2, backend.PictureIndex);
                Assert.True(viewModel.IsRightEndReached);
                viewModel.ImageGoLeft();
                Assert.Equal(2, backend.PictureIndex);
                viewModel.ImageGoRight();
                Assert.Equal(1, backend.PictureIndex);
            }
            finally
            {
                // ShutDown's task is waited on first, so the view model has finished shutting down
                // before the app's connections close.
                viewModel.ShutDown().Wait();
                app.ShutdownConnections(true);
            }
        }

        /// <summary>
        /// Gives 0 while a slot is empty or holds another kind of source, so the polls below keep
        /// waiting instead of throwing.
        /// </summary>
        private static int Width(System.Windows.Controls.Image image)
        {
            WriteableBitmap bitmap = image.Source as WriteableBitmap;
            return bitmap != null ? bitmap.PixelWidth : 0;
        }

        [Fact]
        public async Task ACollectionSetAfterASwipeFillsTheRightSlotsAndShutDownWaitsForTheDecoder()
        {
            App app = new App();
            app.StartSyncing();
            MockPictureCollection pictures = new MockPictureCollection();
            // The widths 40, 50 and 60 tell the pictures apart, so a slot's decoded width shows
            // which index it holds.
            foreach (int width in new[] { 40, 50, 60 })
                pictures.Add(new MockPicture(null, DateTime.Now, width, 30, width + ".jpg", new MemoryStream(TestPictures.Jpeg(width, 30, unchecked((int)0xFF808080))), null));
            app.ViewerBackend.Pictures = pictures;

            ImageBrowserViewModel viewModel = new ImageBrowserViewModel();
            viewModel.PropertyChanged += (sender, e) => { };
            viewModel.SetPictureCollection(pictures, 1);
            // The right swipe shifts the slots before the collection is set again at index 1, so
            // the check below shows that the reset puts the current picture back in B.
            viewModel.ImageGoRight();
            viewModel.SetPictureCollection(pictures, 1);
            try
            {
                // With no swipe since, B is the current slot, and after a swipe to the left C is.
                Assert.True(TestPictures.WaitFor(() => Width(viewModel.ImageB) == 50, 20));
                viewModel.ImageGoLeft();
                // Width 60 is index 2, the next picture, which is now decoded into C.
                Assert.True(TestPictures.WaitFor(() => Width(viewModel.ImageC) == 60, 20));
            }
            finally
            {
                await viewModel.ShutDown();
                app.ShutdownConnections(true);
            }

            BitmapProvider provider = new BitmapProvider(3);
            bool decoderFinished = false;
            // The handler runs on the thread that finishes, so the flag is set only by the thread
            // named DecodeThread; it is read only after the await.
            provider.ThreadFinished += (sender, e) => { if (Thread.CurrentThread.Name == "DecodeThread") decoderFinished = true; };
            provider.StartThreads();
            await provider.ShutDown();
            Assert.True(decoderFinished);
        }
    }
}
