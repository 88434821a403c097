/*
 * Queues image synchronization requests and processes them on background workers that start once
 * the server connection reports it is connected. Synchronize drops images that a worker is already
 * handling for the same properties and adds the rest as one entry to a priority-sorted queue. Each
 * worker repeatedly takes one image from the top entry as a unit, registers it with the active
 * session, checks whether the server lacks a large enough resolution, transcodes the image if
 * needed and uploads it. The queue, the units in processing and the upload cancellation source are
 * guarded by lock(this). A shutdown event, set by Shutdown or by a fatal error and reset by
 * ConnectAsync, stops the worker loops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.IO;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Threading.Tasks;

namespace PhotoBeamer
{
    public sealed partial class ImageSynchronizer : IDisposable
    {
        #region variable definitions
        private IImageServerConnection m_ServerConnection;
        #endregion
        #region handling server conntection

        /// <summary>
        /// Only subscribes to the connection's events; no worker runs until the connection raises
        /// Connected.
        /// </summary>
        public ImageSynchronizer(IImageServerConnection imageServerConnection)
        {
            m_ServerConnection = imageServerConnection;
            m_ServerConnection.Connected += new EventHandler(ServerConnection_Connected);
            m_ServerConnection.ConnectFailed += new ErrorEventHandler(ServerConnection_ConnectFailed);
            m_ServerConnection.AddedNewURLsToMoment += new EventHandler(ServerConnection_AddedNewURLsToMoment);
            m_ServerConnection.UploadedNewResolution += new ImageItemEventHandler(ServerConnection_UploadedNewResolution);
            m_ServerConnection.InterruptedUpload += new ImageItemEventHandler(ServerConnection_InterruptedUpload);
        }



        /// <summary>
        /// The reset comes before connecting so that workers started by the Connected handler do
        /// not see a shutdown left over from an earlier Shutdown or fatal error and exit at once.
        /// </summary>
        public async Task ConnectAsync(string appVersion)
        {
            m_ShutDownEvent.Reset();

            await m_ServerConnection.ConnectAsync(appVersion);
        }


        /// <summary>
        /// Any workers still running are signalled to stop before the failure is forwarded to
        /// subscribers.
        /// </summary>
        private void ServerConnection_ConnectFailed(object sender, ErrorEventArgs e)
        {
            Shutdown();
                 
            if (ConnectFailed != null)
            {
                ConnectFailed(this, e);
            }
        }

        private void ServerConnection_InterruptedUpload(object sender, ImageItemEventArgs e)
        {
        }

        private void ServerConnection_UploadedNewResolution(object sender, ImageItemEventArgs e)
        {
            if (ImageItemUpdated != null)
            {

                ImageItemUpdated(this, e);
            }
        }

        /// <summary>
        /// Passes a null image item, so ImageItemUpdated subscribers must accept event args without
        /// an image.
        /// </summary>
        private void ServerConnection_AddedNewURLsToMoment(object sender, EventArgs e)
        {
            if (ImageItemUpdated != null)
            {
                ImageItemUpdated(this, new ImageItemEventArgs(null));
            }

        }

        /// <summary>
        /// Each Connected event starts another NUMBEROFCONNECTIONS background workers and records
        /// them in m_SendOperations, then forwards the event.
        /// </summary>
        private void ServerConnection_Connected(object sender, EventArgs e)
        {        
            for (int i = 0; i < NUMBEROFCONNECTIONS; i++)
            {
                Thread bThread = new Thread(SynchronizeImagesLoopAsync);
                //Make it a background thread
                bThread.IsBackground = true;
                //keep a track of the thread for cleanup later
                m_SendOperations.Add(bThread);
                // The thread object is passed as the start argument; the loop method does not read
                // it.
                bThread.Start(bThread);
            }

            if (Connected != null)
            {
                Connected(this, e);
            }
            return;
        }
        #endregion

        #region handling queues

        /// <summary>
        /// One queued request together with the images left to process and a cursor,
        /// NumImagesProcessedSoFar, that StartNewUnitFromQueue advances by one image per unit.
        /// CompareTo sorts a lower Priority value first and, on equal priority, a narrower bounding
        /// box first: priorities 1 and 2 put the 1 first; equal priorities with widths 200 and 800
        /// put the 200 first. Equal entries compare as 0, and List.Sort is not stable, so their
        /// order after a sort is not fixed.
        /// </summary>
        private class ProcessingQueueEntry : IComparable<ProcessingQueueEntry>
        {
            public SynchronizeRequest Request { get; private set; }
            public List<ImageItem> ImageItemsToBeProcessed { get; private set; }
            public UInt32 NumImagesProcessedSoFar { get; set; }
            
            public ProcessingQueueEntry(SynchronizeRequest request, List<ImageItem> imageItems)
            {
                Request = request;
                ImageItemsToBeProcessed = imageItems;
            }

            // Sort based on the synchronization properties of the request.
            public int CompareTo(ProcessingQueueEntry other)
            {
                // order by priority first
                int myPriority = Request.SynchronizeProperties.Priority;
                int otherPriority = other.Request.SynchronizeProperties.Priority;

                if (myPriority < otherPriority)
                    return -1;
                else if (myPriority > otherPriority)
                    return 1;
                                    
                double myWidth = Request.SynchronizeProperties.BoundingBox.Width;
                double otherWidth = other.Request.SynchronizeProperties.BoundingBox.Width;

                // then order by bounding box width
                if (myWidth < otherWidth)
                    return -1;
                else if (myWidth > otherWidth)
                    return 1;
                                        
                return 0;
            }
        
        }


        /// <summary>
        /// A sorted list paired with an AutoResetEvent. The list itself has no locking, so callers
        /// hold lock(this) when changing it. AddObject re-sorts the whole list on every add, so a
        /// new higher-priority entry moves ahead of an entry that is already partly consumed. Each
        /// Signal releases at most one waiting worker; if no worker is waiting, the event stays set
        /// until the next Wait.
        /// </summary>
        private class ImageQueue : IDisposable
        {
            public void AddObject(ProcessingQueueEntry entry)
            {
                _processingQueueEntries.Add(entry);
                _processingQueueEntries.Sort(); // this sorts the queue so that the first object in order will come first.
                Signal();
            }

            /// <summary>
            /// Returns null when the queue is empty, which StartNewUnitFromQueue uses to detect
            /// that another worker took the last image.
            /// </summary>
            public ProcessingQueueEntry TopObject
            {
                get
                {
                    if (_processingQueueEntries.Count > 0)
                        return _processingQueueEntries[0];
                    return null;
                }
            }

            /// <summary>
            /// Throws on an empty list, so it is only called after TopObject returned an entry
            /// under the same lock.
            /// </summary>
            public void RemoveObject()
            {
                _processingQueueEntries.RemoveAt(0);
            }

            public void DeleteAll()
            {
                while (_processingQueueEntries.Count > 0)
                    _processingQueueEntries.RemoveAt(0);
            }

            public void Signal()
            {                
                resetEvent.Set();
            }

            /// <summary>
            /// Returns after a signal or after 5 seconds, and the result is ignored: the worker
            /// tries the queue either way, so an entry whose signal another worker consumed is
            /// still picked up within about 5 seconds.
            /// </summary>
            public void Wait()
            { 
                resetEvent.WaitOne(5000); // Wait for 5 seconds
            }

            public void Dispose()
            {
                if (resetEvent != null)
                    resetEvent.Dispose();
            }

            private AutoResetEvent resetEvent = new AutoResetEvent(false);
            List<ProcessingQueueEntry> _processingQueueEntries = new List<ProcessingQueueEntry>();




        }

        #endregion

        #region process image

        private class ImageRange
        {
            public int Location { get; private set; }
            public int Length { get; private set; }

            public ImageRange(int location, int length)
            {
                Location = location;
                Length = length;
            }
        }

        /// <summary>
        /// The images a worker has taken from a queue entry. It is listed in m_RequestsInProcessing
        /// from StartNewUnitFromQueue until EndUnit, which lets Synchronize drop requests for
        /// images already being handled. Properties reads the settings of the owning request.
        /// </summary>
        private class UnitInProcessing
        {

            public ProcessingQueueEntry QueueEntry { get; private set; }
            public List<ImageItem> ImageItemsInProcessing
            {
                get
                {
                    return _imageItemsInProcessing;
                }
            }
            public SynchronizeRequest.Properties Properties
            {
                get
                {
                    return QueueEntry.Request.SynchronizeProperties;
                }
            }

            private List<ImageItem> _imageItemsInProcessing = new List<ImageItem>();

            public UnitInProcessing(ProcessingQueueEntry entry)
            {
                QueueEntry = entry;
            }
        };
#endregion



        #region handling images
        /// <summary>
        /// Fills in missing IDs by checksum lookup, then registers only the images whose checksums
        /// are not yet recorded for the active session. On any failure it raises
        /// SynchronizationError and sets the shutdown event instead of throwing, so the caller
        /// still goes on to the upload step for this unit, and the workers stop at their next
        /// check.
        /// </summary>
        private async Task SynchronizeImagesAsync(List<ImageItem> imageItems, bool addToMoment)
        {

            try // to sync the images to the active photo session
            {
                List<ImageItem> imageItemsToSynchronize = new List<ImageItem>();
                foreach (ImageItem imageItem in imageItems)
                {
                    // If no ID is specified, find one by matching checksums
                    if (imageItem.ID == null)
                        imageItem.ID = m_ServerConnection.ImageIDFor(imageItem);

                    // Make sure the image is not already part of the active session
                    if (!m_ImageItemChecksumsIncludedInActiveSession.Contains(imageItem.Checksum))
                    {
                        imageItemsToSynchronize.Add(imageItem);
                    }
                }

                if (imageItemsToSynchronize.Count > 0)
                {
                    await m_ServerConnection.SynchronizeImageItemsToActiveSessionAsync(imageItemsToSynchronize);
                    // Recorded only after the server call succeeded, so an image whose
                    // registration failed is sent again with a later request.
                    foreach (ImageItem imageItem in imageItemsToSynchronize)
                        m_ImageItemChecksumsIncludedInActiveSession.Add(imageItem.Checksum);
                }

                // Uses the full list, not the filtered one, so images already registered with the
                // session are still added to the moment.
                if (addToMoment)
                    await m_ServerConnection.AddImageItemsToActiveSessionAsync(imageItems);
            }
            catch (Exception e)
            {
                if (SynchronizationError != null)
                    SynchronizationError(this, new ErrorEventArgs("synchronizeImageItemsToActiveSession/addImageItemsToActiveSession", e));

                m_ShutDownEvent.Set();
            }
        }

        /// <summary>
        /// For each request, removes the images that a worker is already processing with the same
        /// properties, then queues the remainder as one entry. Only units already taken by a worker
        /// are compared; images still waiting in the queue are not checked, so the same image can
        /// be queued under two requests.
        /// </summary>
        public void Synchronize(List<SynchronizeRequest> requests)
        {

            foreach (SynchronizeRequest request in requests)
            {
                // Account for what's already being processed
                List<ImageItem> imageItemInList = request.ImageItems;
                lock (this)
                {
                    foreach (UnitInProcessing unitInProcessing in m_RequestsInProcessing)
                    {
                        // Only filter relevant to properties already in process
                        if (request.SynchronizeProperties == unitInProcessing.Properties)
                        {
                            // For all images already in process, remove any dublicates from image list
                            foreach (ImageItem imageItem in unitInProcessing.ImageItemsInProcessing)
                            {
                                // IndexOf finds only the first match, so the loop repeats until it
                                // returns -1 to remove every occurrence of the item.
                                int index = 0;
                                while (index != -1)
                                {
                                    index = imageItemInList.IndexOf(imageItem);
                                    if (index != -1)                                     
                                        imageItemInList.RemoveAt(index);
                                    
                                }
                            }
                        }
                    }
                }

                // Add to queue if there are any images left to process
                if (imageItemInList.Count > 0)
                {
                    ProcessingQueueEntry queueEntry = new ProcessingQueueEntry(request, imageItemInList);
                    lock (this)
                    {
                        m_ImagesToSynchronize.AddObject(queueEntry);
                    }
                }
            }
        }

        // Cancel all pending synchronization requests
        public void CancelAllRequests()
        {
            // Clear entire synchronization queue
            lock (this)
            {
                // Only waiting entries are removed; units that workers already took keep running.
                m_ImagesToSynchronize.DeleteAll();
            }

            // Cancel ongoing upload
            CancelCurrentUploading();
        }

        /// <summary>
        /// The single Signal wakes at most one waiting worker early; the others see the shutdown
        /// event after their 5-second wait ends. Clearing the list only forgets the threads: they
        /// are neither joined nor stopped here.
        /// </summary>
        public void Shutdown()
        {
            m_ShutDownEvent.Set();
            m_ImagesToSynchronize.Signal();
            m_SendOperations.Clear();
        }

        /// <summary>
        /// Takes the next image from the top entry under lock(this), so two workers never take the
        /// same slot. Trace for an entry with 3 images: the first call sees 0 processed, takes
        /// min(1, 3 - 0) = 1 image, copies index 0 and sets the cursor to 1. The third call starts
        /// at 2, sets the cursor to 3, which equals Count, so the entry leaves the queue before
        /// index 2 is copied; the entry object is still held here, so the copy succeeds. Returns
        /// null if the queue is empty.
        /// </summary>
        private UnitInProcessing StartNewUnitFromQueue(ImageQueue queue)
        {
            // Initially no unit being processed
            UnitInProcessing unit = null;

            // Lock this to ensure no other thread retrieves the same top queue item
            lock (this)
            {
                var entry = queue.TopObject;
                // NOTE: We may have been in a race with other thread. No unit to process anymore thanks to the other thread.
                if (entry != null)
                {
                    // One image per unit
                    int residue = 1;
                    int numImagesInUnit = Math.Max(1, residue); // Process at least one image

                    // Update top item
                    long numImagesInUnitFinal = Math.Min(numImagesInUnit, entry.ImageItemsToBeProcessed.Count - entry.NumImagesProcessedSoFar);
                    UInt32 imageProcessingStep = entry.NumImagesProcessedSoFar;
                    entry.NumImagesProcessedSoFar += (UInt32)numImagesInUnitFinal;
                    if (entry.NumImagesProcessedSoFar == entry.ImageItemsToBeProcessed.Count)
                        queue.RemoveObject();

                    // Add the image items to process as the next unit
                    unit = new UnitInProcessing(entry);
                    for (int i = 0; i < numImagesInUnitFinal; i++)
                        unit.ImageItemsInProcessing.Add(entry.ImageItemsToBeProcessed[(int)(imageProcessingStep + i)]);

                    // Keep track of the new processing request
                    m_RequestsInProcessing.Add(unit);
                }
            }

            // Return the unit that can be processed by the caller
            return unit;
        }

        /// <summary>
        /// After this removal, new requests for the unit's images are no longer filtered out.
        /// </summary>
        private void EndUnit(UnitInProcessing unit)
        {
            lock (this)
            {
                m_RequestsInProcessing.Remove(unit);
            }
        }

#endregion


        #region Image Transcoding

        /// <summary>
        /// Creates the bitmap on the UI dispatcher and blocks the calling worker until that
        /// delegate has run. It must not be called on the UI thread, because WaitOne would then
        /// block the dispatcher that has to run the delegate.
        /// </summary>
        private WriteableBitmap CreateWriteableBitmap(int width, int height)
        {
            WriteableBitmap bitmap = null;
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    bitmap = new WriteableBitmap(width, height);
                    done.Set();
                });
                done.WaitOne();
            }

            return bitmap;
        }

        /// <summary>
        /// Width and height are the output size after rotation. For Orientation 90 or 270 the
        /// decode bitmap swaps them: a target of 800×600 decodes into 600×800 and is then rotated
        /// into an 800×600 bitmap. For Orientation 0 the decoded bitmap is encoded directly. Output
        /// is JPEG at quality 80.
        /// </summary>
        private byte[] TranscodeJpeg(ImageItem item, bool usePreview, int width, int height)
        {
            byte[] imageData = null;
            using (MemoryStream buffer = new MemoryStream())
            {
                // resize to correct width
                Stream image;
                if (usePreview)
                    image = item.Picture.GetPreviewImage();
                else
                    image = item.Picture.GetImage();
                image.Seek(0, SeekOrigin.Begin);

                WriteableBitmap tempBitmap;
                if (item.Orientation % 180 == 0)
                {
                    tempBitmap = CreateWriteableBitmap(width, height);
                    tempBitmap.LoadJpeg(image);
                }
                else
                {
                    tempBitmap = CreateWriteableBitmap(height, width);
                    tempBitmap.LoadJpeg(image);
                }

                if (item.Orientation != 0)
                {
                    WriteableBitmap destinationBitmap = CreateWriteableBitmap(width, height);
                    int[] sourcePixels = tempBitmap.Pixels;
                    int[] destinationPixels = destinationBitmap.Pixels;
                    RotatePixelData(destinationPixels, tempBitmap.PixelWidth, tempBitmap.PixelHeight, sourcePixels, item.Orientation);
                    
                    destinationBitmap.SaveJpeg(buffer, width, height, 0, 80);
                }
                else
                {
                    tempBitmap.SaveJpeg(buffer, width, height, 0, 80);
                }

                // ToArray copies the whole buffer whatever the stream position is.
                buffer.Seek(0, SeekOrigin.Begin);
                imageData = buffer.ToArray();
            }
            return imageData;
        }

        /// <summary>
        /// Rotates a pixel array
        /// </summary>
        /// <param name="destPixels">Rotated pixel array, 
        /// this array must be allocated and same size as width*height</param>
        /// <param name="sourceWidth">Source image width</param>
        /// <param name="sourceHeight">Source image height</param>
        /// <param name="sourcePixels">Source pixel array</param>
        /// <param name="angle">Angle to rotate by</param>
        private void RotatePixelData(int[] destPixels, int sourceWidth, int sourceHeight, int[] sourcePixels, int angle)
        {
            // Normalize rotated value to [0, 360) range
            angle %= 360;
            // Clockwise: source pixel (row i, column j) goes to destination row j, column
            // sourceHeight-1-i. For a 3×2 source, row 0 fills destination indexes 1, 3 and 5, and
            // the end-of-row step moves the cursor back to index 0 for row 1.
            if (angle == 90)
            {
                // Iterator inside dest array, rotae by 90 deg
                int destArrayPos = sourceHeight - 1;
                int sourceArrayPos = 0;
                for (int i = 0; i < sourceHeight; i++)
                {
                    for (int j = 0; j < sourceWidth; j++)
                    {
                        destPixels[destArrayPos] = sourcePixels[sourceArrayPos++];
                        destArrayPos += sourceHeight;
                    }
                    // Move to next row of pixels in source bitmap
                    destArrayPos -= ((sourceWidth) * sourceHeight + 1);
                }
            }
            else if (angle == 180)
            {
                // Iterate source pixels backwards
                int destArrayPos = (sourceWidth) * (sourceHeight) - 1;
                int sourceArrayPos = 0;
                for (int i = 0; i < sourceHeight; i++)
                {
                    for (int j = 0; j < sourceWidth; j++)
                    {
                        destPixels[destArrayPos--] = sourcePixels[sourceArrayPos++];
                    }
                }
            }
            // rotated by 270
            else if (angle == 270)
            {
                // Counter-clockwise: source pixel (i, j) goes to destination row sourceWidth-1-j,
                // column i. For a 3×2 source, row 0 fills indexes 4, 2 and 0, and the end-of-row
                // step moves the cursor to 5 for row 1.
                int destArrayPos = (sourceWidth - 1) * sourceHeight;
                int sourceArrayPos = 0;
                for (int i = 0; i < sourceHeight; i++)
                {
                    for (int j = 0; j < sourceWidth; j++)
                    {
                        destPixels[destArrayPos] = sourcePixels[sourceArrayPos++];
                        destArrayPos -= sourceHeight;
                    }
                    // Move to next row
                    destArrayPos += ((sourceWidth) * sourceHeight + 1);
                }
            }
            // zero rotation
            else
            {
                // Any other angle, including negative values that C#'s % leaves negative such as
                // -90, copies the pixels unchanged.
                int destArrayPos = 0;
                int sourceArrayPos = 0;
                for (int i = 0; i < sourceHeight; i++)
                {
                    for (int j = 0; j < sourceWidth; j++)
                    {
                        destPixels[destArrayPos] = sourcePixels[sourceArrayPos++];
                        destArrayPos++;
                    }
                }
            }
        }

        #endregion

        #region handling thread
        /// <summary>
        /// Skips images that failed before, that have zero width or height, or that have no image
        /// stream. Any other image is uploaded only if the server has no resolution reaching the
        /// box in either dimension and the local rotated size is larger in at least one dimension.
        /// Example with a 1024×1024 box: the server has 640×480 and the local image is 3264×2448,
        /// so it is uploaded; if the server had 1024×768, the width reaches the box and the image
        /// is skipped.
        /// </summary>
        private List<ImageItem> GetImageListToUpload(List<ImageItem> imageItems, Size boundingBox)
        {
            List<ImageItem> imageItemList = new List<ImageItem>();
            foreach (ImageItem imageItem in imageItems)
            {
                // Upload images of desired size that is not already on server
                if (!m_ImageItemThatFailsToUpload.Contains(imageItem.Checksum) &&
                    imageItem.Picture.Width > 0 && 
                    imageItem.Picture.Height > 0 &&
                    imageItem.Picture.GetImage() != null)
                {
                    Size serverResolution = m_ServerConnection.HighestResolutionOnServerFor(imageItem);
                    bool validResolution = serverResolution.Width >= boundingBox.Width || serverResolution.Height >= boundingBox.Height;
                    Size rotatedResolution = imageItem.RotatedResolution;
                    bool isBiggerThanCurrent = rotatedResolution.Width > serverResolution.Width || rotatedResolution.Height > serverResolution.Height;
                    if (!validResolution && isBiggerThanCurrent)
                    {
                        imageItemList.Add(imageItem);
                    }
                }
            }
                            
            return imageItemList;
        }

        /// <summary>
        /// Cancels only the source stored last, which is the current upload of whichever worker
        /// stored it most recently. The lock matches the one workers use to replace and dispose
        /// that source.
        /// </summary>
        public void CancelCurrentUploading()
        {
            lock (this)
            {
                if (m_CancelUploadTokenSource != null)
                {
                    m_CancelUploadTokenSource.Cancel();
                }
            }
        }
        /// <summary>
        /// Uploads one image at a time. The image is transcoded when it is larger than the box or
        /// its name does not look like a JPEG; otherwise its full-size data is sent. A full-size
        /// upload rejected with HTTP 500 is retried once as a transcoded upload. A 500 on a
        /// transcoded upload, or any non-web exception, marks the image as failed and raises
        /// ImageItemUploadFailed. Any other web error raises SynchronizationError and sets the
        /// shutdown event.
        /// </summary>
        public async Task UploadImagesWithPreviewImageAsync(List<ImageItem> imageItemsToUpload, Size boundingBox, bool addToMoment, bool cancellable)
        {
            try
            {
                List<ImageItem>.Enumerator enumerator = imageItemsToUpload.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    ImageItem imageItem = enumerator.Current;

                    // Generate preview
                    bool uploadPreview = false;
                    bool preview = false;
                    byte[] imageData = null;
                    Size rotatedResolution = imageItem.RotatedResolution;
                    Size modifiedSize = imageItem.CalculateScaledSize(boundingBox.Width, rotatedResolution.Width, rotatedResolution.Height);
                    // Reading from the picture's preview stream is only kept when the box width
                    // equals MAX_UPLOAD_SIZE and the image exceeds the box; the else branch below
                    // clears it.
                    bool usePreview = (boundingBox.Width == Views.ImageViewer.ViewerBackend.MAX_UPLOAD_SIZE);
                    if (rotatedResolution.Width > boundingBox.Width || rotatedResolution.Height > boundingBox.Height)
                    {
                        // image too big, need to scale
                        preview = true;
                    }
                    else
                    {
                        // check that image is jpeg data, the other way to invalidate jpegs would be to
                        // deocde its data, but it would require spawning worker thread.
                        usePreview = false;

                        // This is a substring test on the name, so a name such as "a.jpg.png"
                        // counts as JPEG and is sent full size.
                        string imageName = imageItem.Picture.Name.ToLower();
                        if (imageName.Contains(".jpg") == false &&
                            imageName.Contains(".jpeg") == false)
                        {
                            // .png file or something else then jpeg, send as preview
                            preview = true;
                        }
                    }

                    bool tryAgain;
                    do
                    {
                        tryAgain = false;

                        try
                        {
                            // uploadPreview records that a transcoded upload has been tried, so
                            // each image is transcoded at most once and the 500 handler below can
                            // tell the first attempt from the retry.
                            if (preview && !uploadPreview)
                            {
                                uploadPreview = true;
                                if (usePreview == false)
                                {
                                    // resize image to correct width
                                    imageData = TranscodeJpeg(imageItem, false, (int)modifiedSize.Width, 
                                        (int)modifiedSize.Height);
                                }
                                else
                                {
                                    imageData = TranscodeJpeg(imageItem, true, (int)modifiedSize.Width,
                                        (int)modifiedSize.Height);
                                }
                            }
                            else
                            {
                                imageData = await imageItem.GetFullsizeDataAsync();
                            }

                            List<ImageItem> batchImageItems = new List<ImageItem>();
                            batchImageItems.Add(enumerator.Current);
                            Dictionary<ImageItem, byte[]> imageDataByImageItem = new Dictionary<ImageItem,byte[]>();
                            imageDataByImageItem.Add(enumerator.Current, imageData);

                            CancellationToken cancelToken = CancellationToken.None;
                            // A new source is made for every attempt and stored in the shared
                            // field so CancelCurrentUploading can reach it. Without cancellable
                            // the upload receives CancellationToken.None, so cancelling the stored
                            // source does not affect it.
                            CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
                            lock (this)
                            {
                                m_CancelUploadTokenSource = cancelTokenSource;
                                if (cancellable)
                                {
                                    cancelToken = m_CancelUploadTokenSource.Token;
                                }
                            }
                            await m_ServerConnection.UploadImageURLsAsync(batchImageItems,
                                imageDataByImageItem, modifiedSize, addToMoment, cancelToken);
                            lock (this)
                            {
                                // Each worker disposes its own source; the field is cleared only
                                // while it still holds that source, not another worker's.
                                cancelTokenSource.Dispose();
                                if (m_CancelUploadTokenSource == cancelTokenSource)
                                    m_CancelUploadTokenSource = null;
                            }
                            preview = false;
                        }
                        catch (WebException e)
                        {
                            HttpStatusCode status;
                            string description;
                            bool hasdata = WebExceptionHelper.GetStatusAndCodeDescription(e, out status, out description);
                            // Only a first, full-size attempt gets the transcoded retry; on the
                            // retry uploadPreview is true, so a second 500 falls through to the
                            // failure branch.
                            if (!uploadPreview && hasdata && status == HttpStatusCode.InternalServerError)
                            {
                                // Failed to upload, retry with preview...
                                preview = true;
                                tryAgain = true;
                            }
                            else if (hasdata && status == HttpStatusCode.InternalServerError)
                            {
                                m_ImageItemThatFailsToUpload.Add(imageItem.Checksum);
                                //Do not interrupt the rest of upload for failure
                                if (ImageItemUploadFailed != null)
                                {
                                    ImageItemUploadFailed(this, new
                                        ImageItemErrorEventArgs("Failed to upload image: " + imageItem.Picture.Name, e, imageItem));
                                }
                            }
                            else
                            {
                                if (SynchronizationError != null)
                                {
                                    SynchronizationError(this, new ErrorEventArgs("uploadImageURLs", e));
                                }

                                m_ShutDownEvent.Set();
                                // This leaves only the retry loop; the remaining images in the
                                // list are still attempted, and the worker stops when its loop
                                // next checks the shutdown event.
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            // Covers transcoding errors and any non-web error from the upload; the
                            // checksum is recorded, so GetImageListToUpload will never offer this
                            // image again.
                            m_ImageItemThatFailsToUpload.Add(imageItem.Checksum);
                            //Do not interrupt the rest of upload for failure
                            if (ImageItemUploadFailed != null)
                            {
                                ImageItemUploadFailed(this, new
                                    ImageItemErrorEventArgs("Failed to transcode image for upload: " + imageItem.Picture.Name, 
                                            e, imageItem));
                            }
                        }
                    } while (tryAgain);


                    // Refreshed after every image, whether its upload succeeded, failed or was
                    // skipped.
                    imageItem.HighestResolution = m_ServerConnection.HighestResolutionOnServerFor(imageItem);
                }
            }
            catch (Exception e)
            {             
                // Reached when something outside the per-image handling throws, such as a server
                // resolution lookup; the remaining images are abandoned and all workers are told
                // to stop.
                if (SynchronizationError != null)
                {
                    SynchronizationError(this, new ErrorEventArgs("uploadImageFilesOneByOne", e));
                }

                m_ShutDownEvent.Set();
            }
        }
        #endregion


        #region process threads


        /// <summary>
        /// Returns false when the queue has no entry, which ends the inner loop and sends the
        /// worker back to waiting. EndUnit runs after both steps, so the unit's images stay
        /// filtered from new requests for the whole register-and-upload cycle.
        /// </summary>
        private async Task<bool> SynchronizeAndUploadImagesAsync()
        {
            UnitInProcessing unit = StartNewUnitFromQueue(m_ImagesToSynchronize);
            if (unit == null) // no images to process
                return false;
            List<ImageItem> imageItemsInUnit = unit.ImageItemsInProcessing;

            // Register the images of the unit with the active session
            await SynchronizeImagesAsync(imageItemsInUnit, unit.Properties.AddToMoment);

            List<ImageItem> imageItemList = GetImageListToUpload(imageItemsInUnit, unit.Properties.BoundingBox);
            await UploadImagesWithPreviewImageAsync(imageItemList, unit.Properties.BoundingBox, unit.Properties.AddToMoment, unit.Properties.Cancellable);

            EndUnit(unit);
            return true;
        }

        /// <summary>
        /// The outer loop waits for a signal or the 5-second timeout; the inner loop then takes
        /// units until the queue is empty or shutdown is set. Because the method is async void, the
        /// started thread runs it only up to the first await that does not complete at once, and
        /// later steps continue wherever the awaited task resumes. An exception ends this worker's
        /// loop after SynchronizationError is raised.
        /// </summary>
        private async void SynchronizeImagesLoopAsync(object data)
        {
            //Start loop to post images to the PhotoBeamer session.
            //Repeat until shutdown is signalled
            try
            {
                while (!m_ShutDownEvent.WaitOne(0))
                {
                    m_ImagesToSynchronize.Wait();
                    bool processed = true;
                    while (processed && !m_ShutDownEvent.WaitOne(0))
                    {
                        processed = await SynchronizeAndUploadImagesAsync();
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                if (SynchronizationError != null)
                {
                    SynchronizationError(this, new ErrorEventArgs("Exception in ImageSynchronizer", e));
                }
            }
        }
        #endregion

        /// <summary>
        /// Releases only the two wait handles; it does not set the shutdown event or detach from
        /// the server connection's events.
        /// </summary>
        public void Dispose()
        {
            if (m_ShutDownEvent != null)
                m_ShutDownEvent.Dispose();

            if (m_ImagesToSynchronize != null)
                m_ImagesToSynchronize.Dispose();
        }

    }
}
