/*
 * Shared state for the synchronizer: checksum lists of images already registered with the session
 * or that failed to upload, the priority queue of pending requests, the units workers are
 * handling, the worker threads and the shutdown event they poll, and the events raised to callers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using PhotoBeamer.Views.ImageViewer;



namespace PhotoBeamer
{
    public sealed partial class ImageSynchronizer
    {
        #region variable definitions

        /// <summary>
        /// SynchronizeImagesAsync skips any image whose checksum is listed here and adds checksums
        /// only after the server call succeeds.
        /// </summary>
        private List<string> m_ImageItemChecksumsIncludedInActiveSession =
            new List<string>();
        /// <summary>
        /// GetImageListToUpload excludes every checksum listed here, so a failed image is not
        /// offered for upload again while this object lives.
        /// </summary>
        private List<string> m_ImageItemThatFailsToUpload =
            new List<string>();
        private static int NUMBEROFCONNECTIONS = 1;

        #endregion


        #region events
        public event EventHandler Connected;
        public event ErrorEventHandler ConnectFailed;

        private CancellationTokenSource m_CancelUploadTokenSource;

        public event ImageItemEventHandler ImageItemUpdated;
        public event ImageItemErrorEventHandler ImageItemUploadFailed;

        public event ErrorEventHandler SynchronizationError;
        #endregion

        #region variables
        

        private ImageQueue m_ImagesToSynchronize = new ImageQueue();
        List<UnitInProcessing> m_RequestsInProcessing = new List<UnitInProcessing>();

        
        // Queues and state used by threads
        private List<Thread> m_SendOperations = new List<Thread>();
        /// <summary>
        /// Set by Shutdown or by any fatal error; workers poll it with WaitOne(0), and ConnectAsync
        /// resets it.
        /// </summary>
        private ManualResetEvent m_ShutDownEvent = new ManualResetEvent(false);
        #endregion
    }

}
