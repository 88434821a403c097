/*
 * Drives the app end to end against a local ServerRun and checks what reaches the server's log,
 * the stored account and the screens folder. The tests cover reusing and recreating accounts,
 * version checks, and beaming photos to a screen with rotation and swipes. They also cover
 * parallel upload workers, repeated uploads and a bad signature. Each test starts with no stored
 * account, and each shuts down the app's connections before the server is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using PhotoBeamer.Views.ImageViewer;
using Xunit;

namespace PhotoBeamer.Tests
{
    public class ServerTests
    {
        private static readonly int RED = unchecked((int)0xFFFF0000);
        private static readonly int BLUE = unchecked((int)0xFF0000FF);
        private static readonly int GREEN = unchecked((int)0xFF00FF00);

        public ServerTests()
        {
            // xUnit builds a new instance for every test, so every test starts without stored
            // credentials and the first launch must create an account.
            AccountCredentials.DeleteFromStorage();
        }

        /// <summary>
        /// A 2000x1500 photo, the upper half in one color and the lower half in the other.
        /// </summary>
        private static byte[] Photo(int upper, int lower)
        {
            WriteableBitmap bitmap = new WriteableBitmap(2000, 1500);
            for (int i = 0; i < bitmap.Pixels.Length; i++)
                bitmap.Pixels[i] = i < bitmap.Pixels.Length / 2 ? upper : lower;
            using (MemoryStream stream = new MemoryStream())
            {
                // The photo is saved with orientation 0 and quality 90. Rotation is added
                // afterwards, and only for b.jpg.
                bitmap.SaveJpeg(stream, 2000, 1500, 0, 90);
                return stream.ToArray();
            }
        }

        private static WriteableBitmap Screen(ServerRun server, int width, int height)
        {
            // Rereads what the server has written for screen-1 until it is a JPEG of exactly the
            // expected size, or until 60 seconds pass.
            string path = Path.Combine(server.Screens, "screen-1.jpg");
            WriteableBitmap shown = null;
            TestPictures.WaitFor(() =>
            {
                try
                {
                    using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(path)))
                    {
                        // Only the header is read to compare the size, so an earlier picture with
                        // other dimensions is skipped without a full decode. The stream is then
                        // rewound for LoadJpeg.
                        var info = SkiaSharp.SKCodec.Create(stream).Info;
                        if (info.Width != width || info.Height != height) return false;
                        stream.Position = 0;
                        shown = new WriteableBitmap(width, height);
                        shown.LoadJpeg(stream);
                        return true;
                    }
                }
                catch (Exception)
                {
                    // A missing or half-written file fails to open or decode, which counts as not
                    // shown yet, so polling goes on.
                    return false;
                }
            }, 60);
            // shown is still null when the wait timed out, and that fails the test here.
            Assert.NotNull(shown);
            return shown;
        }

        private static bool Near(int color, int expected)
        {
            // Compares the three lowest bytes of the ARGB values (blue, green and red) and ignores
            // alpha. Each channel may differ by up to 60, to allow for JPEG loss. Example:
            // 0xFFF01010 against RED differs by 15, 16 and 16, so it counts as near.
            for (int shift = 0; shift < 24; shift += 8)
                if (Math.Abs(((color >> shift) & 0xff) - ((expected >> shift) & 0xff)) > 60) return false;
            return true;
        }

        private static int Pixel(WriteableBitmap bitmap, int x, int y)
        {
            // Pixels are stored row-major, with PixelWidth entries per row.
            return bitmap.Pixels[y * bitmap.PixelWidth + x];
        }

        [Fact]
        public void ALaunchMakesAnAccountMomentAndSessionAndTheNextLaunchUsesItAgain()
        {
            string accountId;
            using (ServerRun server = new ServerRun())
            {
                LaunchedApp first = new LaunchedApp();
                Assert.True(first.Connected.WaitOne(30000));
                // The id is read after the first connection, by which point the new account has
                // been stored.
                accountId = AccountCredentials.GetFromStorage().AccountID;
                Assert.Contains("account " + accountId + " created", server.Lines);
                Assert.Contains(server.Lines, l => l.StartsWith("moment ") && l.EndsWith(" created for account " + accountId));
                Assert.Contains(server.Lines, l => l.StartsWith("session ") && l.Contains(" created for moment "));
                // Closes this app's connections before the second launch uses the same stored
                // account.
                first.App.ShutdownConnections(true);

                LaunchedApp second = new LaunchedApp();
                Assert.True(second.Connected.WaitOne(30000));
                Assert.Equal(accountId, AccountCredentials.GetFromStorage().AccountID);
                // Exactly one creation line across both launches shows that the second launch
                // reused the account rather than making another.
                Assert.Single(server.Lines, l => l.EndsWith(" created") && l.StartsWith("account "));

                // A session started after the connections were closed opens them again.
                second.App.ShutdownConnections();
                second.Connected.Reset();
                // StartSession reports false while the connections are down, yet it starts a
                // reconnect, which Connected then shows.
                Assert.False(second.Backend.StartSession("screen-1").Result);
                Assert.True(second.Connected.WaitOne(30000));
                second.App.ShutdownConnections(true);
            }

            // The server has been disposed by this point, so the launch must end in ConnectFailed
            // and a session cannot start.
            LaunchedApp unreachable = new LaunchedApp();
            Assert.True(unreachable.ConnectFailed.WaitOne(30000));
            ImageBrowserViewModel viewModel = new ImageBrowserViewModel();
            Assert.False(viewModel.StartSession("screen-1").Result);
            viewModel.ShutDown().Wait();
            unreachable.App.ShutdownConnections(true);
        }

        [Fact]
        public void AnOlderVersionConnectsWithUpdateAndOneBelowTheMinimumHasExpired()
        {
            using (ServerRun server = new ServerRun(latestVersion: "2.0.0.0"))
            {
                LaunchedApp app = new LaunchedApp();
                Assert.True(app.Connected.WaitOne(30000));
                // The server's latest version is newer than the app's, yet the app still connects
                // and is told UPDATE.
                Assert.True(TestPictures.WaitFor(() => app.VersionStatus == Status.UPDATE, 10));
                app.App.ShutdownConnections(true);
            }
            // Clears the account made by the first run, so the Null check below shows that the
            // expired launch stored none of its own.
            AccountCredentials.DeleteFromStorage();
            using (ServerRun server = new ServerRun(latestVersion: "2.0.0.0", minimumVersion: "2.0.0.0"))
            {
                LaunchedApp app = new LaunchedApp();
                Assert.True(TestPictures.WaitFor(() => app.VersionStatus == Status.EXPIRED, 30));
                Assert.False(app.Backend.IsImageServerConnected);
                // No account line means the app stopped at the version check before any account
                // was created.
                Assert.DoesNotContain(server.Lines, l => l.StartsWith("account "));
                Assert.Null(AccountCredentials.GetFromStorage());
                app.App.ShutdownConnections(true);
            }
        }

        [Fact]
        public void TheChosenPhotoIsBeamedUprightAndSwipesMoveTheScreen()
        {
            string folder = TestPictures.NewFolder();
            TestPictures.Write(folder, "Camera Roll/a.jpg", Photo(RED, BLUE), DateTime.Now);
            // b.jpg holds the same photo with orientation 6 added, which the screen must show
            // turned a quarter clockwise.
            TestPictures.Write(folder, "Camera Roll/b.jpg", TestPictures.WithOrientation(Photo(RED, BLUE), 6, false), DateTime.Now);
            TestPictures.Write(folder, "Camera Roll/c.jpg", Photo(GREEN, GREEN), DateTime.Now);
            // The folder is handed over through this variable before the app is launched.
            Environment.SetEnvironmentVariable("PHOTOBEAMER_PICTURES", folder);

            using (ServerRun server = new ServerRun())
            {
                LaunchedApp app = new LaunchedApp();
                Assert.True(app.Connected.WaitOne(30000));
                IViewerBackend backend = app.Backend;
                // As the photo chooser does, then the image browser after the scan.
                IPictureCollection pictures = app.App.PictureLibraryFactory.CreatePictureLibrary().Pictures;
                // The backend and the view model get the same collection at index 0, so a.jpg is
                // the first photo beamed.
                backend.Pictures = pictures;
                backend.PictureIndex = 0;
                ImageBrowserViewModel viewModel = new ImageBrowserViewModel();
                viewModel.PropertyChanged += (sender, e) => { };
                viewModel.SetPictureCollection(pictures, 0);
                try
                {
                    // The grant for screen-1 must be logged as encrypted, and the node server
                    // connection must follow.
                    Assert.True(viewModel.StartSession("screen-1").Result);
                    Assert.Contains(server.Lines, l => l.Contains(" granted to screen-1 (encrypted)"));
                    Assert.True(TestPictures.WaitFor(() => backend.IsNodeServerConnected, 10));

                    // The largest box that a 2000x1500 photo exceeds is the screen's upload size.
                    int box = ViewerBackend.GetScreenUploadSize();
                    // Scaling 2000x1500 to fit 1920 keeps the 4:3 ratio: 1500 * 1920 / 2000 =
                    // 1440, which gives a 1920x1440 screen picture.
                    Assert.Equal(1920, box);
                    WriteableBitmap shown = Screen(server, 1920, 1440);
                    // Points 100 pixels in from the top and bottom of the middle column lie well
                    // inside the red and blue halves.
                    Assert.True(Near(Pixel(shown, 960, 100), RED));
                    Assert.True(Near(Pixel(shown, 960, 1340), BLUE));

                    // Turned a quarter clockwise: its upper half is on the right.
                    viewModel.ImageGoLeft();
                    // The turned photo has swapped dimensions, 1440x1920.
                    shown = Screen(server, 1440, 1920);
                    Assert.True(Near(Pixel(shown, 1340, 960), RED));
                    Assert.True(Near(Pixel(shown, 100, 960), BLUE));
                    Assert.True(server.Printed(l => l.StartsWith("goto ") && l.Contains(" RIGHT predicted [") && !l.Contains("[]"), 10));

                    // ImageGoRight returns to a.jpg, logged with direction LEFT, and the screen
                    // shows the upright 1920x1440 picture again.
                    viewModel.ImageGoRight();
                    Assert.True(server.Printed(l => l.StartsWith("goto ") && l.Contains(" LEFT predicted ["), 30));
                    shown = Screen(server, 1920, 1440);
                    Assert.True(Near(Pixel(shown, 960, 100), RED));

                    // A theme change must reach the server as a changeTheme event.
                    backend.SendChangeTheme("sepia");
                    Assert.True(server.Printed(l => l.StartsWith("changeTheme sepia"), 10));
                }
                finally
                {
                    // Runs even when an assertion fails, so the view model and connections are
                    // closed before the server is disposed.
                    viewModel.ShutDown().Wait();
                    app.App.ShutdownConnections(true);
                }
            }
        }

        [Fact]
        public void DeletingTheHistoryRemovesTheAccountAndTheNextLaunchMakesANewOne()
        {
            using (ServerRun server = new ServerRun())
            {
                LaunchedApp app = new LaunchedApp();
                Assert.True(app.Connected.WaitOne(30000));
                string accountId = AccountCredentials.GetFromStorage().AccountID;

                // Deleting must remove the account both on the server and from storage.
                app.Backend.DeleteAccountAsync().Wait();
                Assert.Contains("account " + accountId + " deleted", server.Lines);
                Assert.Null(AccountCredentials.GetFromStorage());
                app.App.ShutdownConnections(forceUhiInvalidation: true);

                // The same App starts syncing again, and with no stored account it must create
                // one.
                app.App.StartSyncing();
                ManualResetEvent connected = new ManualResetEvent(false);
                // A new event is used because the LaunchedApp's Connected was already set by the
                // first connection.
                app.App.ViewerBackend.ImageServerConnected += (sender, e) => connected.Set();
                Assert.True(connected.WaitOne(30000));
                Assert.NotEqual(accountId, AccountCredentials.GetFromStorage().AccountID);
                app.App.ShutdownConnections(true);
            }
        }

        private static ImageItem Item(string name)
        {
            // A 64x48 red JPEG under the given name, wrapped as a picture so it can be
            // synchronized and uploaded.
            return new ImageItem(new MockPicture(null, DateTime.Now, 64, 48, name, new MemoryStream(TestPictures.Jpeg(64, 48, RED)), null));
        }

        [Fact]
        public async Task AnEmptyMomentTakesTheFirstUploadOfACallAndTwoWorkersUploadSideBySide()
        {
            using (ServerRun server = new ServerRun())
            {
                // An App is constructed before the connection classes are used, and the instance
                // is not kept.
                new App();
                ImageServerConnection connection = new ImageServerConnection(new ImageServerAPI());
                await connection.ConnectAsync("1.0.0.0");
                List<ImageItem> items = new List<ImageItem> { Item("a.jpg"), Item("b.jpg") };
                // Both items are registered in the active session's moment before any upload.
                await connection.SynchronizeImageItemsToActiveSessionAsync(items);
                Dictionary<ImageItem, byte[]> data = items.ToDictionary(item => item, item => TestPictures.Jpeg(64, 48, RED));
                // Both items go up in one call, yet the server reports only one image in the
                // moment, because an empty moment takes just the first upload of a call.
                await connection.UploadImageURLsAsync(items, data, new System.Windows.Size(64, 48), true, CancellationToken.None);
                Assert.Contains("moment " + connection.MomentId + " holds 1 images", server.Lines);

                // A reconnect starts a second worker; both are held inside their upload until the
                // other one is there too.
                ImageSynchronizer synchronizer = new ImageSynchronizer(new ImageServerConnection(new ImageServerAPI()));
                await synchronizer.ConnectAsync("1.0.0.0");
                // Connecting a second time is the reconnect that starts a second worker.
                await synchronizer.ConnectAsync("1.0.0.0");
                CountdownEvent bothUploading = new CountdownEvent(2);
                // Each update signals and then waits up to 20 seconds for the other worker's
                // update. This holds each worker inside its upload until both have arrived.
                synchronizer.ImageItemUpdated += (sender, e) => { bothUploading.Signal(); bothUploading.Wait(20000); };
                List<ImageItemErrorEventArgs> failed = new List<ImageItemErrorEventArgs>();
                synchronizer.ImageItemUploadFailed += (sender, e) => { lock (failed) failed.Add(e); };
                List<ImageItem> pair = new List<ImageItem> { Item("c.jpg"), Item("d.jpg") };
                synchronizer.Synchronize(new List<SynchronizeRequest> { new SynchronizeRequest(new SynchronizeRequest.Properties(1, 960, 960, false, true), new List<ImageItem>(pair)) });
                // The test passes when both items reach a highest resolution 64 pixels wide within
                // 30 seconds and no failure event was raised.
                Assert.True(TestPictures.WaitFor(() => pair.All(item => item.HighestResolution.Width == 64), 30));
                lock (failed) Assert.Empty(failed);
                synchronizer.Shutdown();
            }
        }

        [Fact]
        public async Task AnUploadTheServerHasCountsAsUploadedAndAWrongSignatureMakesANewAccount()
        {
            using (ServerRun server = new ServerRun())
            {
                new App();
                ImageServerAPI api = new ImageServerAPI();
                AccountCredentials account = await api.GetAccountAsync(null);
                ImageItem item = Item("x.jpg");
                await api.CreateImagesAsync(account, new List<ImageItem> { item });
                byte[] data = TestPictures.Jpeg(64, 48, RED);
                // The same image is uploaded twice: the first call stores it, and the second gets
                // IMAGE_ALREADY_UPLOADED.
                Assert.Equal(UploadResult.IMAGE_UPLOADED_OK, await api.UploadImageAsync(account, item.ID, new System.Windows.Size(64, 48), data, CancellationToken.None, true));
                Assert.Equal(UploadResult.IMAGE_ALREADY_UPLOADED, await api.UploadImageAsync(account, item.ID, new System.Windows.Size(64, 48), data, CancellationToken.None, true));

                // The stored account with a secret that is not its own.
                new AccountCredentials("{\"id\": \"" + account.AccountID + "\", \"token\": \"" + account.Token + "\", \"secret\": \"wrong\"}").SaveToStorage();
                LaunchedApp app = new LaunchedApp();
                Assert.True(app.Connected.WaitOne(30000));
                // The server refuses with 401, and the app responds by creating and storing a new
                // account before it connects.
                Assert.Contains(server.Lines, l => l.Contains("-> 401 wrong token or signature for account " + account.AccountID));
                Assert.NotEqual(account.AccountID, AccountCredentials.GetFromStorage().AccountID);
                app.App.ShutdownConnections(true);
            }
        }
    }
}
