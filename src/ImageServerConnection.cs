/*
 * Manages one client's link to an image server through the injected IImageServerAPI. ConnectAsync
 * checks the app version, sets up the device and obtains account credentials, a moment id and a
 * session id, which later calls pass back to the API. Three in-memory tables, each touched only
 * under lock(this), map checksums to server image ids and to the highest uploaded resolution, and
 * list the ids already added to the moment. SynchronizeImageItemsToActiveSessionAsync fills the
 * first two, UploadImageURLsAsync raises resolutions as uploads succeed, and both it and
 * AddImageItemsToActiveSessionAsync use the tables to choose which items join the moment.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Diagnostics;

namespace PhotoBeamer
{
    public class ImageServerConnection : IImageServerConnection
    {
        /// <summary>
        /// Each event keeps its handlers in the matching m_ field below through Delegate.Combine
        /// and Delegate.Remove, and the methods raise an event by invoking that field after a null
        /// check, so having no subscribers simply skips the call.
        /// </summary>
        public event EventHandler Connected
        {
            add { m_Connected = (EventHandler)Delegate.Combine(m_Connected, value); }
            remove { m_Connected = (EventHandler)Delegate.Remove(m_Connected, value); }
        }

        public event ErrorEventHandler ConnectFailed
        {
            add { m_ConnectFailed = (ErrorEventHandler)Delegate.Combine(m_ConnectFailed, value); }
            remove { m_ConnectFailed = (ErrorEventHandler)Delegate.Remove(m_ConnectFailed, value); }
        }

        public event EventHandler AddedNewURLsToMoment
        {
            add { m_AddedNewURLsToMoment = (EventHandler)Delegate.Combine(m_AddedNewURLsToMoment, value); }
            remove { m_AddedNewURLsToMoment = (EventHandler)Delegate.Remove(m_AddedNewURLsToMoment, value); }
        }

        public event ImageItemEventHandler UploadedNewResolution
        {
            add { m_UploadedNewResolution = (ImageItemEventHandler)Delegate.Combine(m_UploadedNewResolution, value); }
            remove { m_UploadedNewResolution = (ImageItemEventHandler)Delegate.Remove(m_UploadedNewResolution, value); }
        }

        public event ImageItemEventHandler InterruptedUpload
        {
            add { m_InterruptedUpload = (ImageItemEventHandler)Delegate.Combine(m_InterruptedUpload, value); }
            remove { m_InterruptedUpload = (ImageItemEventHandler)Delegate.Remove(m_InterruptedUpload, value); }
        }

        public event ApplicationVersionEventHandler ImageServerAppVersionInfo
        {
            add { m_ImageServerAppVersionInfo = (ApplicationVersionEventHandler)Delegate.Combine(m_ImageServerAppVersionInfo, value); }
            remove { m_ImageServerAppVersionInfo = (ApplicationVersionEventHandler)Delegate.Remove(m_ImageServerAppVersionInfo, value); }
        }

        public AccountCredentials AccountCredentials { get; private set; }

        public string MomentId { get; private set; }

        public bool IsConnected { get; private set; }

        public bool IsConnecting { get; private set; }

        public string SessionId { get; private set; }

        /// <summary>
        /// Set to true by the constructor and passed to every UploadImageAsync call;
        /// GrantSessionAsync takes its own encrypt argument instead of reading this.
        /// </summary>
        public bool encryptImages
        {
            get; set;
        }

        public ImageServerConnection(IImageServerAPI imageServerAPI)
        {
            this.m_ImageServerAPI = imageServerAPI;
            this.encryptImages = true;
        }

        /// <summary>
        /// IsConnecting works as a guard: a call made while another is running returns at once and
        /// does nothing. Failures are not thrown to the caller; they are reported through
        /// ConnectFailed.
        /// </summary>
        public async Task ConnectAsync(string appVersion)
        {
            if (!IsConnecting)
            {
                IsConnecting = true;
                try
                {
                    var versionInfoJson = await m_ImageServerAPI.GetVersionInfoAsync(appVersion);
                    var versionInfo = new ApplicationVersionInfo(versionInfoJson);
                    // Any status other than EXPIRED goes on to connect; EXPIRED skips the
                    // connection and only reports the status through ImageServerAppVersionInfo.
                    if (versionInfo.CurrentStatus != Status.EXPIRED)
                    {
                        string deviceToken = await m_ImageServerAPI.SetupConnectionAsync();
                        bool haveAccountCredentials = false;
                        // Stored credentials are tried first. A WebException while creating the
                        // moment or session with them falls through to requesting a new account
                        // with the device token, while any other exception reaches the outer
                        // catch.
                        this.AccountCredentials = AccountCredentials.GetFromStorage();
                        try
                        {
                            if (this.AccountCredentials != null)
                            {
                                this.MomentId = await m_ImageServerAPI.CreateMomentAsync(this.AccountCredentials);
                                this.SessionId = await m_ImageServerAPI.CreateSessionAsync(this.AccountCredentials, this.MomentId);
                                haveAccountCredentials = true;
                            }
                        }
                        catch (System.Net.WebException) { }
                        // Reached when storage held no credentials or reusing them raised a
                        // WebException; the stored credentials are then replaced by a fresh
                        // account.
                        if (!haveAccountCredentials)
                        {
                            this.AccountCredentials = await m_ImageServerAPI.GetAccountAsync(deviceToken);
                            this.MomentId = await m_ImageServerAPI.CreateMomentAsync(this.AccountCredentials);
                            this.SessionId = await m_ImageServerAPI.CreateSessionAsync(this.AccountCredentials, this.MomentId);
                        }
                        // The flags are set before Connected is raised, so handlers already see
                        // IsConnected as true.
                        IsConnected = true;
                        IsConnecting = false;
                        if (m_Connected != null)
                            m_Connected(this, null);
                        // An UPDATE status still connects normally and is reported only after
                        // Connected has been raised.
                        if (versionInfo.CurrentStatus == Status.UPDATE)
                        {
                            if (m_ImageServerAppVersionInfo != null)
                                m_ImageServerAppVersionInfo(this, new ApplicationVersionEventArgs(versionInfo.CurrentStatus));
                        }
                    }
                    else
                    {
                        if (m_ImageServerAppVersionInfo != null)
                        {
                            m_ImageServerAppVersionInfo(this, new ApplicationVersionEventArgs(versionInfo.CurrentStatus));
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception, including one from the version check or the fallback account
                    // request, clears the session state through Disconnect and is passed inside
                    // the ErrorEventArgs of ConnectFailed.
                    IsConnected = false;
                    IsConnecting = false;
                    this.Disconnect();
                    if (m_ConnectFailed != null)
                        m_ConnectFailed(this, new ErrorEventArgs("Connection failed", e));
                }
            }
        }

        /// <summary>
        /// Only the flags and session identifiers are cleared; the checksum tables and the list of
        /// ids added to the moment keep their contents.
        /// </summary>
        public void Disconnect()
        {
            this.IsConnecting = false;
            this.IsConnected = false;
            this.AccountCredentials = null;
            this.MomentId = null;
            this.SessionId = null;
        }

        /// <summary>
        /// Passes straight to the API and leaves the local credentials and session fields
        /// unchanged.
        /// </summary>
        public async Task DeleteAccountAsync()
        {
            await m_ImageServerAPI.DeleteAccountAsync();
        }

        /// <summary>
        /// Uses the credentials and session id set by ConnectAsync. Returns true when the API call
        /// completes and false on any exception, so callers never see the error itself.
        /// </summary>
        public async Task<bool> GrantSessionAsync(string qrCode, bool encrypt)
        {
            bool return_value;
            try {
                await m_ImageServerAPI.GrantSessionAsync(this.AccountCredentials, this.SessionId, qrCode, encrypt);
                return_value = true;
            } catch (Exception) {
                return_value = false;
            }
            return return_value;
        }

        /// <summary>
        /// Expects JSON whose "resolution" entry looks like "1920x1080", which gives (1920, 1080).
        /// A network error, missing key or badly formed value all give (0, 0).
        /// </summary>
        public async Task<Tuple<int,int>> RetrieveClientSizeInformationAsync()
        {
            Tuple<int, int> return_value;
            try
            {
                string res = await m_ImageServerAPI.RetrieveClientSizeInformationAsync(AccountCredentials, SessionId);
                var deserialized_json = (IDictionary<string, object>)SimpleJson.SimpleJson.DeserializeObject(res);
                string resolution = (string)deserialized_json["resolution"];
                return_value = new Tuple<int,int> (Convert.ToInt32(resolution.Split('x')[0]), Convert.ToInt32(resolution.Split('x')[1]));
            }
            catch (Exception)
            {
                return_value = new Tuple<int, int> (0, 0);
            }
            return return_value;
        }

        /// <summary>
        /// Returns null when no id has been recorded for the item's checksum, as before
        /// SynchronizeImageItemsToActiveSessionAsync has seen it.
        /// </summary>
        public string ImageIDFor(ImageItem imageItem)
        {
            var checksum = imageItem.Checksum;
            string return_value = null;
            lock (this) {
                m_ImageIdForChecksumOnServer.TryGetValue(checksum, out return_value);
            }
            return return_value;
        }

        /// <summary>
        /// Membership is looked up through the checksum table, so it reflects the server id
        /// recorded during synchronization rather than the item's own ID property.
        /// </summary>
        public bool IsImageIncludedInMoment(ImageItem imageItem)
        {
            var imageID = this.ImageIDFor(imageItem);
            bool return_value;
            lock (this) {
                return_value = this.m_ImageIDsAddedToMoment.Contains(imageID);
            }
            return return_value;
        }

        /// <summary>
        /// A size of (0, 0) means nothing is recorded; both add methods treat a zero width or
        /// height as not on the server.
        /// </summary>
        public System.Windows.Size HighestResolutionOnServerFor(ImageItem imageItem)
        {
            var checksum = imageItem.Checksum;
            System.Windows.Size highestResolution;
            bool haveResolution;
            lock (this) {
                haveResolution = m_HighestResolutionForChecksums.TryGetValue(checksum, out highestResolution);
            }
            if (!haveResolution) {
                highestResolution = new System.Windows.Size(0, 0);
            }
            return highestResolution;
        }

        /// <summary>
        /// Both API calls receive the same list, and the tables then store whatever ID and
        /// HighestResolution the items hold afterwards. If two items share a checksum, the later
        /// one overwrites the earlier.
        /// </summary>
        public async Task SynchronizeImageItemsToActiveSessionAsync(List<ImageItem> imageItems)
        {
            await m_ImageServerAPI.GetSyncDataAsync(AccountCredentials, imageItems);
            await m_ImageServerAPI.CreateImagesAsync(AccountCredentials, imageItems);
            foreach (var imageItem in imageItems) {
                lock (this) {
                    m_ImageIdForChecksumOnServer[imageItem.Checksum] = imageItem.ID;
                    m_HighestResolutionForChecksums[imageItem.Checksum] = imageItem.HighestResolution;
                }
            }
        }

        public async Task AddImageItemsToActiveSessionAsync(List<ImageItem> imageItems)
        {
            // Snapshot taken once: if the moment was empty when the call began, only the item at
            // index 0 can be added. With an empty moment and [A, B, C] all on the server, only A
            // is added, and a later call then admits B and C.
            bool continueAddingImages;
            lock (this) {
                continueAddingImages = m_ImageIDsAddedToMoment.Count > 0;
            }

            var addedAsNewURLsToMoment = new List<ImageItem>();
            foreach (var imageItem in imageItems) {
                var highestResolution = this.HighestResolutionOnServerFor(imageItem);
                var needToAddToMoment = (!IsImageIncludedInMoment(imageItem)) && highestResolution.Width != 0 && highestResolution.Height != 0 && (continueAddingImages || imageItems.IndexOf(imageItem) == 0);
                if (needToAddToMoment) {
                    addedAsNewURLsToMoment.Add(imageItem);
                }
            }
            // The whole batch goes in one API call, and ids are recorded only after it returns, so
            // if it throws nothing is recorded and no event is raised.
            if (addedAsNewURLsToMoment.Count > 0) {
                await m_ImageServerAPI.AddImagesToMomentAsync(AccountCredentials, MomentId, addedAsNewURLsToMoment);
                lock (this) {
                    foreach (var addedImageItem in addedAsNewURLsToMoment) {
                        m_ImageIDsAddedToMoment.Add(addedImageItem.ID);
                    }
                }
                if (m_AddedNewURLsToMoment != null)
                    m_AddedNewURLsToMoment(this, null);
            }
        }

        /// <summary>
        /// Uploads each item's bytes at the given resolution. imageDatas must hold an entry for
        /// every item, because the indexer throws KeyNotFoundException for a missing one.
        /// </summary>
        public async Task UploadImageURLsAsync(List<ImageItem> imageItems, Dictionary<ImageItem, byte[]> imageDatas, System.Windows.Size resolution, bool addToMoment, CancellationToken cancellationToken)
        {
            bool continueAddingImages;
            lock (this) {
                continueAddingImages = m_ImageIDsAddedToMoment.Count > 0;
            }

            var addedAsNewURLsToMoment = new List<ImageItem>();
            var stopwatch = new Stopwatch();
            foreach (var imageItem in imageItems) {
                var checksum = imageItem.Checksum;
                var imageData = imageDatas[imageItem];
                var uploadResult = UploadResult.IMAGE_UPLOADED_OK;
                try {
                    // The stopwatch restarts for every item, so it times only the current upload.
                    stopwatch.Stop();
                    stopwatch.Reset();
                    stopwatch.Start();
                    uploadResult = await m_ImageServerAPI.UploadImageAsync(AccountCredentials, imageItem.ID, resolution, imageData, cancellationToken, this.encryptImages);
                }
                catch (System.Net.WebException e) {
                    // A WebException after more than 60 seconds skips that item, with no event and
                    // no resolution update. A quicker one is rethrown, ending the call without
                    // adding anything to the moment.
                    if (stopwatch.ElapsedMilliseconds > 60000) {
                        continue;
                    } else {
                        throw e;
                    }
                }
                // An interrupted upload raises InterruptedUpload and stops the loop; items
                // collected before it are still added below when addToMoment is true.
                if (uploadResult == UploadResult.IMAGE_UPLOAD_INTERRUPTED) {
                    if (this.m_InterruptedUpload != null)
                        this.m_InterruptedUpload(this, new ImageItemEventArgs(imageItem, resolution));
                    break;
                } else {
                    if (m_UploadedNewResolution != null)
                        m_UploadedNewResolution(this, new ImageItemEventArgs(imageItem, resolution));
                }
                // Only the width is compared. If the server has 1024x768, uploading 2048x1536
                // stores 2048x1536, while uploading 800x600 leaves 1024x768.
                var highestResolution = this.HighestResolutionOnServerFor(imageItem);
                if (highestResolution.Width < resolution.Width) {
                    lock (this) {
                        m_HighestResolutionForChecksums[checksum] = resolution;
                    }
                }
                // Read again so that an item uploaded for the first time, which was (0, 0) before,
                // now passes the non-zero size test.
                var newHighestResolution = this.HighestResolutionOnServerFor(imageItem);
                // As in AddImageItemsToActiveSessionAsync: while the moment was empty at the
                // start, only the first item of this call is added.
                var needToAddToMoment = (!IsImageIncludedInMoment(imageItem)) && (newHighestResolution.Width != 0 && newHighestResolution.Height != 0) && (continueAddingImages || imageItems.IndexOf(imageItem) == 0);
                if (needToAddToMoment) {
                    lock (this) {
                        addedAsNewURLsToMoment.Add(imageItem);
                    }
                }
                // Cancellation is checked only after an item's bookkeeping is done, so the current
                // item is fully recorded before the loop stops.
                if (cancellationToken.IsCancellationRequested) {
                    break;
                }
            }
            // With addToMoment false, uploads and resolution updates still happen, but nothing
            // joins the moment and no event is raised.
            if (addToMoment && addedAsNewURLsToMoment.Count > 0) {
                await m_ImageServerAPI.AddImagesToMomentAsync(AccountCredentials, MomentId, addedAsNewURLsToMoment);
                lock (this) {
                    foreach (var addedImageItem in addedAsNewURLsToMoment) {
                        m_ImageIDsAddedToMoment.Add(addedImageItem.ID);
                    }
                }
                if (m_AddedNewURLsToMoment != null)
                    m_AddedNewURLsToMoment(this, null);
            }
        }

        /// <summary>
        /// The three tables below are read and written only inside lock(this), and they outlive
        /// Disconnect and later reconnects.
        /// </summary>
        private Dictionary<string,string> m_ImageIdForChecksumOnServer = new Dictionary<string,string>();
        private Dictionary<string, Size> m_HighestResolutionForChecksums = new Dictionary<string, Size>();
        private List<string> m_ImageIDsAddedToMoment = new List<string>();
        /// <summary>
        /// Every server call goes through this object, and credentials and ids are passed to it
        /// explicitly on each call.
        /// </summary>
        private readonly IImageServerAPI m_ImageServerAPI;
        private EventHandler m_Connected;
        private ErrorEventHandler m_ConnectFailed;
        private EventHandler m_AddedNewURLsToMoment;
        private ImageItemEventHandler m_UploadedNewResolution;
        private ImageItemEventHandler m_InterruptedUpload;
        private ApplicationVersionEventHandler m_ImageServerAppVersionInfo;
    }
}
