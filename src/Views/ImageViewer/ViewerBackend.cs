/*
 * Connects an image viewer to two remote services and keeps them in step with the picture the user
 * is looking at. The image-server side is an ImageServerConnection wrapped by an
 * ImageSynchronizer, which uploads images in prioritized batches centred on the current index. The
 * node-server side reports the shown image and its neighbours through SendGoto. ReInitialize
 * builds both connections and ShutDown tears them down; StartSession must succeed before the node
 * session exists. A progress bar stays on until both the local bitmap and a large enough server
 * upload exist for the current picture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Phone.Controls;


namespace PhotoBeamer.Views.ImageViewer
{
    /// <summary>
    /// Events from the node API and the synchronizer are re-raised as this class's own events. Most
    /// are raised on a thread-pool task through Task.Run, so subscribers must not assume the UI
    /// thread. ImageServerConnected and ImageServerAppVersionInfo are raised synchronously on the
    /// caller's thread.
    /// </summary>
    public class ViewerBackend : IViewerBackend, IDisposable
    {

        public event EventHandler ImageServerConnected;
        public event ErrorEventHandler ImageServerConnectFailed;
        public event ImageItemErrorEventHandler ImageServerImageUploadFailed;
        public event ErrorEventHandler ImageServerSynchronizationError;
        public event ApplicationVersionEventHandler ImageServerAppVersionInfo;

        public event NodeServerConnectedEventHandler NodeServerConnected;
        public event ErrorEventHandler NodeServerConnectFailed;
        public event NodeServerConnectedEventHandler NodeServerDisconnected;
        public event ErrorEventHandler NodeServerError;

        /// <summary>
        /// Encryption is switched on here before ReInitialize runs, because ReInitialize copies the
        /// flag into the new image server connection and StartSession passes it to
        /// GrantSessionAsync.
        /// </summary>
        public ViewerBackend(IPictureCollection initialPictureCollection, int initialPictureIndex, string appVersion)
        {
            m_CurrentAppVersion = appVersion;
            m_PictureCollection = initialPictureCollection;
            m_PictureIndex = initialPictureIndex;
            m_PictureIsUpdated = false;
            m_encryptImages = true;
            ReInitialize();
        }

        // This method creates a brand new connection to both node and image server. This is necessary if shutdown was called before.
        public void ReInitialize()
        {
            // Clearing this flag blocks position updates to the node server until the next
            // Navigate call, even after a reconnect.
            m_hasNavigated = false;

            // Existing connections are shut down first so their handlers are detached and old
            // instances stop calling back into this object.
            if (m_NodeAPI != null)
            {
                ShutDownNode();
            }

            if ((m_ImageServerConnection != null) || (m_Synchronizer != null))
            {
                ShutDownImageServerConnection();
            }

            // create node server connection
            m_NodeAPI = new NodeServerAPI(new XHRLongPolling(ROOT_URL));
            m_NodeAPI.Connected += NodeAPI_Connected;
            m_NodeAPI.ConnectFailed += NodeAPI_ConnectFailed;
            m_NodeAPI.Disconnected += NodeAPI_Disconnected;
            m_NodeAPI.Error += NodeAPI_Error;

            // create image sync and server connection
            m_ImageServerConnection = new ImageServerConnection(new ImageServerAPI());
            m_ImageServerConnection.encryptImages = m_encryptImages;
            m_ImageServerConnection.ImageServerAppVersionInfo += ImageServerConnection_ImageServerAppVersionInfo;
            m_Synchronizer = new ImageSynchronizer(m_ImageServerConnection);

            m_Synchronizer.Connected += Synchronizer_Connected;
            m_Synchronizer.ConnectFailed += Synchronizer_ConnectFailed;
            m_Synchronizer.ImageItemUpdated += Synchronizer_ImageItemUpdated;
            m_Synchronizer.SynchronizationError += Synchronizer_SynchronizationError;
            m_Synchronizer.ImageItemUploadFailed += Synchronizer_ImageItemUploadFailed;

            // The task returned here is not awaited, so ReInitialize returns before the
            // synchronizer has connected; success or failure arrives later through
            // Synchronizer_Connected or Synchronizer_ConnectFailed.
            ConnectAsync();
        }

        public void SetProgressBar(PerformanceProgressBar bar)
        {
            m_ProgressBar = bar;
        }

        #region NodeServer EventHandling

        private void NodeAPI_Error(object sender, ErrorEventArgs e)
        {
            // Node events keep the node API as sender, while the synchronizer events below pass
            // this object instead.
            if (NodeServerError != null)
                Task.Run(() => NodeServerError(sender, e));
        }

        private void NodeAPI_Disconnected(object sender, NodeServerConnectedEventArgs e)
        {
            if (NodeServerDisconnected != null)
                Task.Run(() => NodeServerDisconnected(sender, e));
        }

        private void NodeAPI_ConnectFailed(object sender, ErrorEventArgs e)
        {
            if (NodeServerConnectFailed != null)
                Task.Run(() => NodeServerConnectFailed(sender, e));
        }

        private void NodeAPI_Connected(object sender, NodeServerConnectedEventArgs e)
        {
            if (NodeServerConnected != null)
                Task.Run(() => NodeServerConnected(sender, e));
        }
        #endregion
        public async Task ConnectAsync()
        {
            await m_Synchronizer.ConnectAsync(m_CurrentAppVersion);
        }

        #region Synchronizer Eventhandling
        private void Synchronizer_ConnectFailed(object sender, ErrorEventArgs e)
        {
            if (ImageServerConnectFailed != null)
                Task.Run(() => ImageServerConnectFailed(this, e));
        }

        /// <summary>
        /// After subscribers are told about the connection, SyncCurrentImages runs on a pool thread
        /// so the first upload batch for the current picture starts without blocking the event.
        /// </summary>
        private async void Synchronizer_Connected(object sender, EventArgs e)
        {

            // dispatch
            if (ImageServerConnected != null)
                ImageServerConnected(this, e);

            // delayed Sync request to be sure that the page is constructed
            // This only happens in tests, where the event is triggered by the
            // constructor of the mobilepage
            await Task.Run(() =>
            {
                SyncCurrentImages();
            });
        }

        private void Synchronizer_SynchronizationError(object sender, ErrorEventArgs e)
        {
            if (ImageServerSynchronizationError != null)
                Task.Run(() => ImageServerSynchronizationError(this, e));
        }


        private void Synchronizer_ImageItemUploadFailed(object sender, ImageItemErrorEventArgs e)
        {
            if (ImageServerImageUploadFailed != null)
                Task.Run(() => ImageServerImageUploadFailed(this, e));
         }

        #endregion

        /// <summary>
        /// Called for every image the synchronizer updates, not only the current one. The progress
        /// bar is turned off only when the update is for the current picture, its resolution meets
        /// HighestUploadableResolution and the bitmap is already shown. In every case it then tries
        /// to report the position to the node server.
        /// </summary>
        void Synchronizer_ImageItemUpdated(object sender, ImageItemEventArgs e)
        {
            Size size;
            // Only the id is used here. It is null when the current picture is not in the moment,
            // which makes the match below fail.
            string id = ImageIDForIndex(m_PictureIndex, out size);
            if (e.ImageItem != null)
            {
                // We turn the progress bar out if the uploaded image corresponds to what we requested
                // and the size was larger than previously uploaded (Resolution attribute in imageItem)
                Size uploadableResolution = e.ImageItem.HighestUploadableResolution();
                if ((id != null) && id.Equals(e.ImageItem.ID)
                    && (e.Resolution.Width >= uploadableResolution.Width) && (e.Resolution.Height >= uploadableResolution.Height))
                {
                    if (m_BitmapAvailable)
                    {
                        TurnOffProgressBar();
                    }
                    m_HighResolutionUploaded = true;
                }
            }

            // This runs even when the update did not concern the current picture; the guards
            // inside UpdatePositionOnServer decide whether anything is sent.
            UpdatePositionOnServer();
        }

        void ImageServerConnection_ImageServerAppVersionInfo(object sender, ApplicationVersionEventArgs avea)
        {
            if (ImageServerAppVersionInfo != null)
                ImageServerAppVersionInfo(this, avea);
        }

        #region IViewerBackend
        public IPictureCollection Pictures
        {
            get { return m_PictureCollection; }
            // Assigning the same collection does nothing. A new collection restarts at index 0 and
            // syncs with addToMoment false.
            set
            {
                if (m_PictureCollection != value)
                {
                    m_PictureCollection = value;
                    m_PictureIndex = 0;
                    m_PictureIsUpdated = false;
                    m_LastPictureIndex = 0;
                    SyncImages(m_PictureCollection, m_PictureIndex, false);
                }
            }
        }
        public int PictureIndex
        {
            get { return m_PictureIndex; }
            // Setting m_LastPictureIndex to the new value means the next position update reports
            // Direction.NONE. Unlike Navigate, this setter leaves the navigation flag and progress
            // bar alone. It syncs with addToMoment true.
            set
            {
                m_PictureIndex = value;
                m_PictureIsUpdated = false;
                m_LastPictureIndex = value;
                SyncImages(m_PictureCollection, m_PictureIndex, true);
            }
        }

        public bool IsImageServerConnected
        {
            get
            {
                if (m_ImageServerConnection == null)
                {
                    return false;
                }

                return m_ImageServerConnection.IsConnected;
            }
        }

        public bool IsImageServerConnecting
        {
            get
            {
                if (m_ImageServerConnection == null)
                {
                    return false;
                }

                return m_ImageServerConnection.IsConnecting;
            }
        }

        public bool IsNodeServerConnected
        {
            get
            {
                return (m_NodeAPI != null) ? m_NodeAPI.IsConnected : false;
            }
        }

        /// <summary>
        /// Grants a session with the QR code and, on success, opens the node session with the
        /// granted credentials, moment id and session id. Returns false when the grant fails, and
        /// leaves the node side untouched in that case.
        /// </summary>
        public async Task<bool> StartSession(string qrCode)
        {
            if (m_ImageServerConnection == null)
            {
                ReInitialize();
            }

            if (await m_ImageServerConnection.GrantSessionAsync(qrCode, m_encryptImages))
            {
                // This is async void and is not awaited, so the screen upload size may still hold
                // its old value when the node session opens.
                UpdateClientSizeInformationAsync();
                await ConnectAsync(m_ImageServerConnection.AccountCredentials, m_ImageServerConnection.MomentId,
                                   m_ImageServerConnection.SessionId);
                return true; // true means we are done and successfully connected
            }
            return false;
        }

        public async Task DeleteAccountAsync()
        {
            if (m_ImageServerConnection == null)
            {
                ReInitialize();
            }

            await m_ImageServerConnection.DeleteAccountAsync();
        }
        #endregion

        async private Task ConnectAsync(AccountCredentials credentials, string momentId, string sessionId)
        {

            if (m_NodeAPI == null)
            {
                ReInitialize();
            }

            // The 10000 is passed through to the node API as given.
            await m_NodeAPI.ConnectSessionAsync(sessionId, credentials.AccountID, credentials.Secret, 10000);
        }

        /// <summary>
        /// The value is static, so it is shared by every ViewerBackend and changes whenever any
        /// instance refreshes client size information.
        /// </summary>
        public static int GetScreenUploadSize()
        {
            return m_screenUploadSize;
        }

        // methods for handling of synchronization requests       
        private static int DeltaFromCenterPoint(int x)
        {
            // Maps a step count to an offset that alternates around zero: 0→0, 1→-1, 2→1, 3→-2,
            // 4→2. Odd inputs give the negative side, so the picture before the centre comes
            // before the one after it.
            int y = (x % 2 + (x / 2));
            if (x % 2 == 1) y = -y;
            return y;
        }
        // requests images 
        // PictureCollection: all images
        // index: center of viewport
        // viewport: image size in viewport
        public void SyncImages(IPictureCollection pictureCollection, int index, bool addToMoment)
        {
            if (m_ImageServerConnection == null)
            {
                ReInitialize();
            }

            // When the image server is not connected, the request is silently dropped. Nothing is
            // queued, and no sync is retried here when the connection arrives later.
            if ((pictureCollection != null) && m_ImageServerConnection.IsConnected)
            {
                // Pending requests are cancelled first so batches for a picture the user has left
                // do not compete with the new ones.
                m_Synchronizer.CancelAllRequests();

                List<SynchronizeRequest> list = MakeSyncRequests(pictureCollection, index, addToMoment);

                // start the synchronizer with the new list
                m_Synchronizer.Synchronize(list);
            }
        }

        /// <summary>
        /// Builds the upload plan for one centre index, with priorities 1 to 18. Small and medium
        /// thumbnails cover wider windows; large images cover only the centre picture and the
        /// nearest ones. The requests flagged cancellable are the large and screen-sized ones. For
        /// example, priority 4 asks for the 5 pictures at index, index-1, index+1, index-2 and
        /// index+2 at SMALL_UPLOAD_SIZE.
        /// </summary>
        private List<SynchronizeRequest> MakeSyncRequests(IPictureCollection pictureCollection, int index, bool addToMoment)
        {
            List<SynchronizeRequest> list = new List<SynchronizeRequest>();
            // primary
            list.Add(MakeSyncronizeRequest(pictureCollection, index, 3, 1, SMALL_UPLOAD_SIZE, SMALL_UPLOAD_SIZE, addToMoment, false));
            list.Add(MakeSyncronizeRequest(pictureCollection, index, 1, 2, MEDIUM_UPLOAD_SIZE, MEDIUM_UPLOAD_SIZE, addToMoment));
            list.Add(MakeSyncronizeRequest(pictureCollection, index, 1, 3, LARGE_UPLOAD_SIZE, LARGE_UPLOAD_SIZE, addToMoment, true));
            // near primary
            list.Add(MakeSyncronizeRequest(pictureCollection, index, 5, 4, SMALL_UPLOAD_SIZE, SMALL_UPLOAD_SIZE, addToMoment));
            list.Add(MakeSyncronizeRequest(pictureCollection, index, 3, 5, MEDIUM_UPLOAD_SIZE, MEDIUM_UPLOAD_SIZE, addToMoment));

            // We need this only if the device's screen is higher than 480x800 (Windows phone http://www.developer.nokia.com/Community/Wiki/List_of_Windows_Phone_resolutions)
            if (m_screenUploadSize > LARGE_UPLOAD_SIZE * 1.1)
            {
                list.Add(MakeSyncronizeRequest(pictureCollection, index, 1, 6, m_screenUploadSize, m_screenUploadSize, addToMoment, true));
            }
            // possibly cancellable
            list.Add(MakeSyncronizeRequest(pictureCollection, index, 5, 7, MEDIUM_UPLOAD_SIZE, MEDIUM_UPLOAD_SIZE, addToMoment));
            list.Add(MakeSyncronizeRequest(pictureCollection, index, 5, 8, LARGE_UPLOAD_SIZE, LARGE_UPLOAD_SIZE, addToMoment, true));
            list.Add(MakeSyncronizeRequest(pictureCollection, index, 9, 10, SMALL_UPLOAD_SIZE, SMALL_UPLOAD_SIZE, addToMoment));
            // affects also the first small size intended for the list
            list.Add(MakeSyncronizeRequest(pictureCollection, index, 21, 13, SMALL_UPLOAD_SIZE, SMALL_UPLOAD_SIZE, addToMoment));
            list.Add(MakeSyncronizeRequest(pictureCollection, index, 11, 14, MEDIUM_UPLOAD_SIZE, MEDIUM_UPLOAD_SIZE, addToMoment));
            list.Add(MakeSyncronizeRequest(pictureCollection, index, 11, 15, LARGE_UPLOAD_SIZE, LARGE_UPLOAD_SIZE, addToMoment, true));
            // for local notifications
            list.Add(MakeSyncronizeRequest(pictureCollection, index, 31, 16, SMALL_UPLOAD_SIZE, SMALL_UPLOAD_SIZE, addToMoment));
            list.Add(MakeSyncronizeRequest(pictureCollection, index, 31, 17, MEDIUM_UPLOAD_SIZE, MEDIUM_UPLOAD_SIZE, addToMoment));
            list.Add(MakeSyncronizeRequest(pictureCollection, index, 31, 18, LARGE_UPLOAD_SIZE, LARGE_UPLOAD_SIZE, addToMoment, true));
            return list;
        }

        // utility method for MakeSyncReques to make priority lists of center images to synchronize
        private SynchronizeRequest MakeSyncronizeRequest(IPictureCollection pictureCollection, int index, int numberOfImages, int priority, int boundingWidth, int boundingHeight, bool addToMoment, bool cancellable = false)
        {
            // The list can be empty or shorter than numberOfImages near the collection's ends; the
            // request is built anyway.
            List<ImageItem> list = MakeCenteredList(pictureCollection, index, numberOfImages);
            SynchronizeRequest.Properties properties = new SynchronizeRequest.Properties(priority, boundingWidth, boundingHeight, addToMoment, cancellable);
            return new SynchronizeRequest(properties, list);
        }

        // utility method for private SynchronizeRequest MakeSyncronizeRequest
        // make list centered list of images around index
        private List<ImageItem> MakeCenteredList(IPictureCollection pictureCollection, int index, int numberOfImages)
        {
            List<ImageItem> list = new List<ImageItem>();
            // index is pointing at the image with index index
            for (int i = 0; i < numberOfImages; i++)
            {
                int j = index + DeltaFromCenterPoint(i);
                // Offsets that fall outside the collection are skipped rather than moved inward.
                // For example, index 3, 5 images and Count 4 try 3, 2, 4, 1 and 5, and keep [3, 2,
                // 1].
                if ((j >= 0) && (j < pictureCollection.Count))
                {
                    ImageItem item = new ImageItem(pictureCollection[j]);
                    list.Add(item);
                }
            }
            return list;
        }

        // this method is called when pinch and swipe control has settled on a new picture
        public void Navigate(Direction direction, int toIndex)
        {
            if ((toIndex >= 0) && (toIndex < m_PictureCollection.Count))
            {
                // Syncing uses toIndex directly, so calling it before m_PictureIndex is updated is
                // fine.
                SyncImages(m_PictureCollection, toIndex, true);
                m_PictureIndex = toIndex;
                m_PictureIsUpdated = false; // necessary because of performance optimization in this.PictureIndex setter
                m_hasNavigated = true;

                // determine if an upload is pending
                Size size;
                // Only the out size is used: the highest resolution the server already holds for
                // this picture, or 0×0 if unknown.
                ImageIDForIndex(m_PictureIndex, out size);
                ImageItem imageItem = new ImageItem(m_PictureCollection[m_PictureIndex]);
                Size optimized = imageItem.HighestUploadableResolution();
                // If the server copy is smaller than the picture's uploadable resolution in either
                // dimension, an upload is still pending and the bar is shown. Otherwise the bar
                // goes off only once the bitmap is also available.
                if ((size.Width < optimized.Width) || (size.Height < optimized.Height))
                {
                    TurnOnProgressBar();
                    m_HighResolutionUploaded = false;
                }
                else
                {
                    if (m_BitmapAvailable)
                    {
                        TurnOffProgressBar();
                    }
                    m_HighResolutionUploaded = true;
                }

                UpdatePositionOnServer();
            }
        }

        /// <summary>
        /// Notifications for indexes other than the current one are ignored. Either this method or
        /// the next sets the bitmap half of the two-flag condition that controls the progress bar.
        /// </summary>
        public void NotifyBitmapNotAvailable(int index)
        {
            if (index == m_PictureIndex)
            {
                m_BitmapAvailable = false;
                TurnOnProgressBar();
            }
        }

        public void BitmapAvailable(int index)
        {
            if (index == m_PictureIndex)
            {
                m_BitmapAvailable = true;
                if (m_HighResolutionUploaded)
                {
                    TurnOffProgressBar();
                }
            }
        }

        /// <summary>
        /// Always assigns size: the server's highest stored resolution when the index is valid, or
        /// 0×0 otherwise. Returns an id only for pictures included in the moment, so a picture the
        /// server holds outside the moment yields null.
        /// </summary>
        string ImageIDForIndex(int index, out Size size)
        {
            if ((m_PictureCollection != null) && (index >= 0) && (index < m_PictureCollection.Count))
            {
                ImageItem imageItem = new ImageItem(m_PictureCollection[index]);
                size = m_ImageServerConnection.HighestResolutionOnServerFor(imageItem);
                if (m_ImageServerConnection.IsImageIncludedInMoment(imageItem))
                {
                    return m_ImageServerConnection.ImageIDFor(imageItem);
                }
                else
                {
                    return null;
                }
            }
            size = new Size(0, 0);
            return null;
        }

        const int CLIENTSIZEUPDATESTEP = 5;
        /// <summary>
        /// Sets the static upload size from the larger of the two client dimensions. 0 or anything
        /// above 1920 becomes 1920, and up to 1056 becomes 960. Values in between are kept, so
        /// 1280×768 keeps 1280, 800×480 becomes 960 and 2560 becomes 1920.
        /// </summary>
        async private void UpdateClientSizeInformationAsync()
        {
            if (m_ImageServerConnection == null)
            {
                ReInitialize();
            }
            Tuple<int, int> size = await m_ImageServerConnection.RetrieveClientSizeInformationAsync();

            // retrieve only the greater of the two client sizes and determine the upload size
            m_screenUploadSize = Math.Max(size.Item1, size.Item2);

            if ((m_screenUploadSize == 0) || (m_screenUploadSize > MAX_UPLOAD_SIZE))
            {
                m_screenUploadSize = MAX_UPLOAD_SIZE;
            }
            else if (m_screenUploadSize <= LARGE_UPLOAD_SIZE * 1.1) // return the smallest upload size which is larger than the device screen's size
            {
                m_screenUploadSize = LARGE_UPLOAD_SIZE;
            }
        }

        /// <summary>
        /// Sends a goto to the node server only when it is connected, the user has navigated and
        /// the current index has not been sent yet. The goto carries the current image id, the ids
        /// of the neighbouring pictures that are in the moment, and the direction moved since the
        /// last send.
        /// </summary>
        void UpdatePositionOnServer()
        {
            if (m_NodeAPI == null)
            {
                return; // this means that the connect attempt to the server failed.
            }

            if ((m_NodeAPI.IsConnected) && (!m_PictureIsUpdated) && (m_hasNavigated))
            {
                // The counter starts at 0, so client size information is refreshed on the 1st,
                // 6th, 11th and later updates, once every five updates.
                if (m_numberOfPositionUpdates % CLIENTSIZEUPDATESTEP == 0)
                {
                    Task.Run(() => UpdateClientSizeInformationAsync());
                }
                m_numberOfPositionUpdates++;

                Size current;
                string imageIDForCurrent = ImageIDForIndex(m_PictureIndex, out current);
                // If the current picture is not yet in the moment, nothing is sent and
                // m_PictureIsUpdated stays false, so a later synchronizer update can retry.
                if (imageIDForCurrent != null)
                {
                    Size previousSize;
                    string imageIDForPrevious = ImageIDForIndex(m_PictureIndex - 1, out previousSize);
                    Size nextSize;
                    string imageIDForNext = ImageIDForIndex(m_PictureIndex + 1, out nextSize);
                    // Counting first and then filling keeps the array free of null entries. It
                    // holds 0, 1 or 2 ids, with the previous picture before the next one.
                    int predictedImageIDsLength = 0;
                    if (imageIDForPrevious != null) predictedImageIDsLength++;
                    if (imageIDForNext != null) predictedImageIDsLength++;
                    string[] predictedImageIDs = new string[predictedImageIDsLength];
                    predictedImageIDsLength = 0;
                    if (imageIDForPrevious != null) predictedImageIDs[predictedImageIDsLength++] = imageIDForPrevious;
                    if (imageIDForNext != null) predictedImageIDs[predictedImageIDsLength++] = imageIDForNext;
                    Direction direction = Direction.NONE;
                    // For example, last sent 4 and current 3 gives LEFT; current 5 gives RIGHT.
                    // The PictureIndex setter makes them equal, so the result is NONE.
                    if (m_PictureIndex < m_LastPictureIndex) direction = Direction.LEFT;
                    if (m_PictureIndex > m_LastPictureIndex) direction = Direction.RIGHT;
                    Task.Run(() =>
                    {
                        // The send runs on a pool thread and reads the credentials from the image
                        // server connection field when it executes.
                        m_NodeAPI.SendGoto(imageIDForCurrent, direction, predictedImageIDs, m_ImageServerConnection.AccountCredentials.EncryptedImageSecret);
                    });
                    // Both fields are updated right after queuing the send, not after it
                    // completes, so a failed send is not retried for the same index.
                    m_LastPictureIndex = m_PictureIndex;
                    m_PictureIsUpdated = true;
                }
            }
        }

        /// <summary>
        /// Handlers are detached after the disconnect call and the field is nulled. Any later
        /// disconnect event from this node API therefore no longer reaches this object, and
        /// UpdatePositionOnServer returns early.
        /// </summary>
        public void ShutDownNode()
        {
            if (m_NodeAPI != null)
            {
                m_NodeAPI.DisconnectSession();
                m_NodeAPI.Connected -= NodeAPI_Connected;
                m_NodeAPI.ConnectFailed -= NodeAPI_ConnectFailed;
                m_NodeAPI.Disconnected -= NodeAPI_Disconnected;
                m_NodeAPI.Error -= NodeAPI_Error;
                m_NodeAPI = null;
            }
        }

        void TurnOffProgressBar()
        {
            if (m_ProgressBar != null)
            {
                // The bar is a UI element, so it is changed through the UI dispatcher. The field
                // is read again inside the callback, so a ShutDown that nulls it before the
                // callback runs leaves the bar alone.
                Dispatcher dispatcher = Deployment.Current.Dispatcher;
                dispatcher.BeginInvoke(() =>
                    {
                        PerformanceProgressBar bar = m_ProgressBar;
                        if (bar != null)
                        {
                            bar.IsIndeterminate = false;
                            bar.Visibility = Visibility.Collapsed;
                        }
                    });
            }
        }

        void TurnOnProgressBar()
        {
            if (m_ProgressBar != null)
            {
                Dispatcher dispatcher = Deployment.Current.Dispatcher;
                dispatcher.BeginInvoke(() =>
                    {
                        PerformanceProgressBar bar = m_ProgressBar;
                        if (bar != null)
                        {
                            bar.IsIndeterminate = true;
                            bar.Visibility = Visibility.Visible;
                        }
                    });
            }
        }

        /// <summary>
        /// Stops the synchronizer and detaches its handlers, then does the same for the connection
        /// and nulls it. The synchronizer field itself is kept until ReInitialize replaces it.
        /// </summary>
        private void ShutDownImageServerConnection()
        {
            if (m_Synchronizer != null)
            {
                m_Synchronizer.Shutdown();
                m_Synchronizer.Connected -= Synchronizer_Connected;
                m_Synchronizer.ConnectFailed -= Synchronizer_ConnectFailed;
                m_Synchronizer.ImageItemUpdated -= Synchronizer_ImageItemUpdated;
                m_Synchronizer.SynchronizationError -= Synchronizer_SynchronizationError;
                m_Synchronizer.ImageItemUploadFailed -= Synchronizer_ImageItemUploadFailed;
            }
            if (m_ImageServerConnection != null)
            {
                m_ImageServerConnection.ImageServerAppVersionInfo -= ImageServerConnection_ImageServerAppVersionInfo;
                m_ImageServerConnection.Disconnect();
                m_ImageServerConnection = null;
            }
        }

        public void ShutDown()
        {
            ShutDownNode();
            ShutDownImageServerConnection();
            // The bar is hidden before its reference is dropped. The hide runs later on the
            // dispatcher and finds the field already null, so it changes nothing.
            TurnOffProgressBar();
            m_ProgressBar = null; // set bar to null
        }

        public void SendChangeTheme(string filterName)
        {
            // Theme changes are dropped silently when there is no connected node session.
            if ((m_NodeAPI != null) && (m_NodeAPI.IsConnected))
            {
                m_NodeAPI.SendChangeTheme(filterName);
            }
        }

        // Check network availability
        public bool IsNetworkAvailable { get { return NetworkInterface.GetIsNetworkAvailable(); } }

        /// <summary>
        /// Disposes the node API and the synchronizer when they are present; the image server
        /// connection is left to ShutDown.
        /// </summary>
        public void Dispose()
        {
            if (m_NodeAPI != null)
            {
                m_NodeAPI.Dispose();
            }
            if (m_Synchronizer != null)
            {
                m_Synchronizer.Dispose();
            }
        }

        public static readonly int MAX_UPLOAD_SIZE = 1920;

        /// <summary>
        /// Starts at 1600 until the first client size update replaces it. Being static, it is
        /// shared by every instance.
        /// </summary>
        private static int m_screenUploadSize = 1600;
        public static readonly int LARGE_UPLOAD_SIZE = 960;
        public static readonly int MEDIUM_UPLOAD_SIZE = 250;
        public static readonly int SMALL_UPLOAD_SIZE = 99;

        /// <summary>
        /// The environment variable overrides the built-in default node server address used by
        /// ReInitialize.
        /// </summary>
        private static string ROOT_URL = Environment.GetEnvironmentVariable("PHOTOBEAMER_NODE_SERVER") ?? "https://node.sync-server.example";

        private IPictureCollection m_PictureCollection;
        int m_PictureIndex;
        bool m_hasNavigated;
        /// <summary>
        /// Together with m_HighResolutionUploaded, this decides when the progress bar goes off:
        /// both must be true for the current picture.
        /// </summary>
        bool m_BitmapAvailable;
        bool m_HighResolutionUploaded;

        #region private members
        /// <summary>
        /// Index included in the last goto; it is compared with the current index to choose the
        /// reported direction.
        /// </summary>
        int m_LastPictureIndex;
        /// <summary>
        /// Set after a goto is queued and cleared whenever the index is set or navigated, so each
        /// picture is reported once.
        /// </summary>
        bool m_PictureIsUpdated;
        bool m_encryptImages;

        INodeServerAPI m_NodeAPI;
        /// <summary>
        /// Counts goto messages, not navigations, and drives the refresh every five updates.
        /// </summary>
        int m_numberOfPositionUpdates;
        ImageSynchronizer m_Synchronizer = null;
        IImageServerConnection m_ImageServerConnection = null;

        public string m_CurrentAppVersion;
        PerformanceProgressBar m_ProgressBar = null;

        /// <summary>
        /// Syncs with addToMoment false, so connecting alone uploads images without adding them to
        /// the moment.
        /// </summary>
        private void SyncCurrentImages()
        {
            if (m_PictureCollection != null)
            {
                SyncImages(m_PictureCollection, m_PictureIndex, false);
            }
        }
        #endregion private members

    }

}
