using System.Threading;
using System.Windows;
using Microsoft.Phone.Controls;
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
            IPictureCollection pictures = new MockPictureLibraryFactory_WithOneAlbumWithOneImage(64, 48, false, false).CreatePictureLibrary().Pictures;
            backend.Pictures = pictures;
            backend.PictureIndex = 1;

            ImageBrowserViewModel viewModel = new ImageBrowserViewModel();
            viewModel.PropertyChanged += (sender, e) => { };
            viewModel.SetPictureCollection(pictures, 1);
            try
            {
                Assert.True(TestPictures.WaitFor(() => viewModel.ImageA.Source != null && viewModel.ImageB.Source != null && viewModel.ImageC.Source != null, 20));
                var current = (System.Windows.Media.Imaging.WriteableBitmap)viewModel.ImageB.Source;
                Assert.Equal(64, current.PixelWidth);
                Assert.Equal(48, current.PixelHeight);
                // The current picture was not decoded at first: the backend showed it was busy.
                Assert.True(TestPictures.WaitFor(() => bar.IsIndeterminate, 5));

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
                viewModel.ShutDown().Wait();
                app.ShutdownConnections(true);
            }
        }
    }
}
