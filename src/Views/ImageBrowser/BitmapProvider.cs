/*
 * Keeps a small cache of screen-sized, upright bitmaps for the pictures around a current index,
 * using two background threads. SetCurrentIndex moves the window and wakes the decode thread,
 * which fills it nearest-first and raises BitmapDecoded for each bitmap it finds or makes. The
 * remove thread drops cached entries that fall outside the window once the cache is too big. Both
 * threads share the linked list under m_ListLock and stop on the shutdown event. StartThreads must
 * run before any decoding happens, and ShutDown waits until both threads have signalled that they
 * are finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Threading;
using System.IO;
using System.Threading.Tasks;

namespace PhotoBeamer.Views.ImageBrowser {
    public class BitmapProvider {

        /// <summary>
        /// One finished event is allocated per worker thread: slot 0 belongs to the decode thread
        /// and slot 1 to the remove thread.
        /// </summary>
        private const int WORKER_THREAD_COUNT = 2;

        private IPictureCollection m_PictureCollection;
        /// <summary>
        /// Newest entries sit at the front, because DecodeBitmap uses AddFirst, so the remove
        /// thread walks from Last to reach the oldest.
        /// </summary>
        private readonly LinkedList<CacheElement> m_ImageList = new LinkedList<CacheElement>();
        /// <summary>
        /// Always odd after construction, so the window is the current index plus cacheSize / 2 on
        /// each side.
        /// </summary>
        private int m_CacheSize;
        private Size m_BoundingBox;
        /// <summary>
        /// -1 means no picture has been selected yet, and the decode thread stays idle until it
        /// changes.
        /// </summary>
        private int m_CurrentIndex = -1;

        /// <summary>
        /// These events and the list lock are static, so all instances share them.
        /// </summary>
        private static readonly ManualResetEvent m_WorkAvailableResetEvent = new ManualResetEvent(false);
        private static readonly ManualResetEvent m_ShutDownResetEvent = new ManualResetEvent(false);
        private static readonly object m_ListLock = new object();

        private Thread m_RemoveThread;
        private Thread m_DecodeThread;
        /// <summary>
        /// Guards StartThreads and ShutDownInternal against running twice, and is read and written
        /// under lock (this).
        /// </summary>
        public bool m_Running;

        private ManualResetEvent[] m_ThreadFinishedEvents = new ManualResetEvent[WORKER_THREAD_COUNT];
     
        /// <summary>
        /// Orientation is the clockwise rotation in degrees (0, 90, 180 or 270) that was applied
        /// when decoding.
        /// </summary>
        private class CacheElement {
            public int Index { get; private set; }
            public WriteableBitmap Bitmap { get; private set; }
            public int Orientation { get; private set; }

            public CacheElement(int index, int orientation, WriteableBitmap bitmap) {
                Index = index;
                Bitmap = bitmap;
                Orientation = orientation;
            }
        }

        public event BitmapEventHandler BitmapDecoded;
        /// <summary>
        /// Raised with a null bitmap when the current picture is about to be decoded and is not yet
        /// cached.
        /// </summary>
        public event BitmapEventHandler BitmapNotAvailable;
        public event ThreadFinishedEventHandler ThreadFinished;
        public event ThreadStartedEventHandler ThreadStarted;
        
        public BitmapProvider(int cacheSize) {
            m_CacheSize = cacheSize;

            // An even size is rounded up: 4 becomes 5, which gives the current index plus or minus
            // 2.
            if (m_CacheSize % 2 != 1) {
                m_CacheSize++;
            }

            // Decoded images are scaled to fit inside the screen size.
            m_BoundingBox = App.GetScreenSize();

            for (int i = 0; i < WORKER_THREAD_COUNT; i++) {
                // Unset until a started thread finishes, so ShutDown waits for the threads.
                m_ThreadFinishedEvents[i] = new ManualResetEvent(false);
            }
        }

        public async Task ShutDown() {
            await Task.Run(() => ShutDownInternal());
        }

        public void StartThreads() {
            lock (this) {
                if (m_Running) {
                    return;
                }

                // Clears any signal left from an earlier shutdown, so the new threads do not exit
                // at once.
                m_ShutDownResetEvent.Reset();
                m_WorkAvailableResetEvent.Reset();

                m_RemoveThread = new Thread(RemoveImages);
                m_RemoveThread.IsBackground = true;

                m_DecodeThread = new Thread(DecodeImages);
                m_DecodeThread.IsBackground = true;
                m_DecodeThread.Name = "DecodeThread";

                m_RemoveThread.Name = "RemoveThread";

                m_DecodeThread.Start(m_ThreadFinishedEvents[0]);
                m_RemoveThread.Start(m_ThreadFinishedEvents[1]);

                m_Running = true;
            }
        }

        /// <summary>
        /// Only a real change wakes the decode thread; setting the same index again does nothing.
        /// </summary>
        public void SetCurrentIndex(int index) {
            if (m_CurrentIndex != index) {
                m_CurrentIndex = index;
                m_WorkAvailableResetEvent.Set();
            }
        }

        /// <summary>
        /// Returns -1 when the index is not cached, and otherwise the rotation the bitmap was
        /// decoded with.
        /// </summary>
        public int GetOrientation(int index) {
            int orientation = -1;
            CacheElement element = Find(index);
            if (element != null) orientation = element.Orientation;
            return orientation;
        }

        private void DecodeImages(object data) {
            if (ThreadStarted != null) ThreadStarted(this, new ThreadEventArgs(Thread.CurrentThread.ManagedThreadId));

            ManualResetEvent resetEvent = (ManualResetEvent)data;

            // Each pass rescans the window from the current index and stops after one successful
            // decode, so a change of index made between decodes takes effect on the next pass.
            while (!m_ShutDownResetEvent.WaitOne(0)) {
                int index;
                int cachePos = 0;

                // Reset before scanning, so a SetCurrentIndex that arrives during the scan leaves
                // the event set and skips the wait below.
                m_WorkAvailableResetEvent.Reset();
                bool decoded = false;

                if (m_PictureCollection != null && m_CurrentIndex != -1) {
                    // start with the current index, go to the next index and then the previous
                    // continue until we reach the max cache index
                    for (cachePos = 0; cachePos < m_CacheSize + 1 && !decoded; cachePos++) {
                        // The offsets alternate around the current index. For cacheSize 5,
                        // cachePos 0..5 gives 0, 0, +1, -1, +2, -2, so the current picture is
                        // checked first and neighbours are checked in order of distance.
                        index = cachePos / 2;

                        if (cachePos % 2 == 1) {
                            index = -index;
                        }

                        index = m_CurrentIndex + index;

                        if (index >= 0 && index < m_PictureCollection.Count) {
                            CacheElement element = Find(index);
                            if (element == null) {
                                // The current picture is not decoded yet: the viewer shows that it
                                // is busy until BitmapDecoded brings it.
                                if (index == m_CurrentIndex && BitmapNotAvailable != null) BitmapNotAvailable(this, new BitmapEventArgs(index, null));
                                try {
                                    DecodeBitmap(index);
                                    decoded = true;
                                }
                                catch (InvalidOperationException) {
                                    // image not decodable try next
                                    decoded = false;
                                }
                            }
                            else {
                                // Pictures that are already cached are announced again on every
                                // pass, so listeners can receive the same bitmap more than once.
                                if (BitmapDecoded != null) BitmapDecoded(this, new BitmapEventArgs(index, element.Bitmap));
                            }
                        }
                    }
                }

                // The wait happens only when a full scan decoded nothing. It lasts until the index
                // changes, or for up to 5 seconds before rescanning.
                if (cachePos == m_CacheSize + 1 && !decoded) {
                    m_WorkAvailableResetEvent.WaitOne(5000);
                }
            }
            if (ThreadFinished != null) ThreadFinished(this, new ThreadEventArgs(Thread.CurrentThread.ManagedThreadId));
            // Signalled last, so ShutDownInternal returns only after the ThreadFinished event has
            // been raised.
            resetEvent.Set();
        }

        private void RemoveImages(object data) {
            if (ThreadStarted != null) ThreadStarted(this, new ThreadEventArgs(Thread.CurrentThread.ManagedThreadId));

            ManualResetEvent resetEvent = (ManualResetEvent)data;
            while (!m_ShutDownResetEvent.WaitOne(0)) {
                // Pruning only happens once the list holds more than m_CacheSize entries. At most
                // one out-of-window element is removed per second, walking from the oldest end
                // because new elements are added at the front.
                // The walk holds the list lock, as the decode thread does when it adds.
                lock (m_ListLock) {
                    if (m_ImageList.Count > m_CacheSize) {
                        var current = m_ImageList.Last;
                        while (current != null) {
                            var currentValue = current.Value;
                            // For cacheSize 5 and current index 10, entries from 8 to 12 are kept
                            // and anything else may be removed.
                            var maxCacheIndex = m_CacheSize / 2;
                            var maxIndex = m_CurrentIndex + maxCacheIndex;
                            var minIndex = m_CurrentIndex - maxCacheIndex;
                            if (currentValue.Index > maxIndex || currentValue.Index < minIndex) {
                                Remove(currentValue);
                                break;
                            }
                            current = current.Previous;
                        }
                    }
                }
                // The list lock is released before sleeping, so the decode thread can add entries
                // during the pause.
                Thread.Sleep(1000);
            }

            // free all bitmaps to ensure that all bitmap resources are deleted
            ClearCache();

            resetEvent.Set();
            if (ThreadFinished != null) ThreadFinished(this, new ThreadEventArgs(Thread.CurrentThread.ManagedThreadId));
        }

        private void ClearCache() {
            lock (m_ListLock) {
                m_ImageList.Clear();
            }
        }

        /// <summary>
        /// Linear search under the list lock, returning the first entry with a matching index or
        /// null. The lock is reentrant, so DecodeBitmap can call it while already holding the lock.
        /// </summary>
        private CacheElement Find(int index) {
            lock (m_ListLock) {
                LinkedList<CacheElement>.Enumerator enumerator = m_ImageList.GetEnumerator();
                do {
                    if (enumerator.Current != null && enumerator.Current.Index == index) {
                        return enumerator.Current;
                    }
                }
                while (enumerator.MoveNext());
            }

            return null;
        }

        /// <summary>
        /// Builds the cached indexes newest first as text, for example "5, 4, 6, ".
        /// </summary>
        private string ListCached() {
            string retString = "";
            lock (m_ListLock) {
                LinkedList<CacheElement>.Enumerator enumerator = m_ImageList.GetEnumerator();
                while (enumerator.MoveNext()) {
                    retString += enumerator.Current == null ? "null, " : enumerator.Current.Index + ", ";
                }
            }
            return retString;
        }

        private void Remove(CacheElement element) {
            lock (m_ListLock) {
                m_ImageList.Remove(element);
            }
        }

        private void DecodeBitmap(int index) {
            // An index outside the collection, or a missing collection, does nothing and raises no
            // event.
            if (index >= 0 && m_PictureCollection != null && index < m_PictureCollection.Count) {
                var picture = m_PictureCollection[index];

                // Throws InvalidOperationException, which DecodeImages catches to move on to the
                // next index in the window.
                if (picture.Height <= 0 || picture.Width <= 0) {
                    picture.Dispose();
                    throw new InvalidOperationException("Zero sized image, probably deleted during beaming");
                }

                // The fast orientation read is tried first. The full EXIF parse runs only when
                // that read gives Undefined.
                var exifOrientation = ImageItem.fastOrientation(picture.GetImage());
                if (exifOrientation == ExifLib.ExifOrientation.Undefined) {
                    try {
                        var exifInfo = ExifLib.ExifReader.ReadJpeg(picture.GetImage(), picture.Name);
                        if (exifInfo != null) {
                            exifOrientation = exifInfo.Orientation;
                        }
                    }
                    catch (Exception) {
                        // ignore errors here - orientation will have the default jpeg landscape
                    }
                }

                // detect orientation mode and calc needed degrees
                int orientation = 0;
                // Maps the EXIF orientation to clockwise degrees. Any other value, including
                // mirrored ones, is left unrotated.
                switch (exifOrientation) {
                    case ExifLib.ExifOrientation.LeftBottom: orientation = 270; break;
                    case ExifLib.ExifOrientation.BottomRight: orientation = 180; break;
                    case ExifLib.ExifOrientation.RightTop: orientation = 90; break;
                    default: orientation = 0; break;
                }

                int width = picture.Width;
                int height = picture.Height;

                // Width and height are swapped for quarter turns, so the fit below uses the shape
                // as it will appear on screen.
                if (orientation == 90 || orientation == 270) {
                    int temp = width;
                    width = height;
                    height = temp;
                }

                double destWidth = width;
                double destHeight = height;
                bool bWOriginalSize = false;

                // Keeps the aspect ratio while fitting the box. For example, 4000x3000 into
                // 800x480 has a ratio of 1.33, below 1.67, so the height limits it and the result
                // is 640x480.
                if (width > m_BoundingBox.Width || height > m_BoundingBox.Height) {
                    double ratio = (double)width / (double)height;
                    double boundingRatio = m_BoundingBox.Width / m_BoundingBox.Height;

                    if (ratio > boundingRatio) {
                        destWidth = m_BoundingBox.Width;
                        destHeight = m_BoundingBox.Width / ratio;
                    }
                    else {
                        destWidth = m_BoundingBox.Height * ratio;
                        destHeight = m_BoundingBox.Height;
                    }
                }
                else {
                    // Images that already fit are decoded from the full image at their own size.
                    // Larger images are decoded from the preview stream at the scaled size.
                    bWOriginalSize = true;
                }

                WriteableBitmap tmpWB;
                if (bWOriginalSize) {
                    tmpWB = TranscodeJpeg(picture.GetImage(), orientation, (int)destWidth, (int)destHeight);
                } else {
                    tmpWB = TranscodeJpeg(picture.GetPreviewImage(), orientation, (int)destWidth, (int)destHeight);
                }
                lock (m_ListLock) {
                    // Checked again under the lock, so an index that is already cached is never
                    // added twice.
                    if (Find(index) == null) {
                        var cacheElement = new CacheElement(index, orientation, tmpWB);
                        m_ImageList.AddFirst(cacheElement);
                    }
                }

                if (BitmapDecoded != null) BitmapDecoded(this, new BitmapEventArgs(index, tmpWB));
            }
        }

        public void SetPictureCollection(IPictureCollection pictureCollection) {
            m_PictureCollection = pictureCollection;
        }

        /// <summary>
        /// Blocks the calling worker until the UI thread has run the delegate. On the UI thread
        /// itself the wait could not end, because the queued delegate would never get to run.
        /// </summary>
        private WriteableBitmap CreateWriteableBitmap(int width, int height) {
            ManualResetEvent done = new ManualResetEvent(false);
            WriteableBitmap bitmap = null;

            System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() => { 
                bitmap = new WriteableBitmap(width, height);
                // WriteableBitmaps are not thread safe so it must be created from
                // the UI thread
                done.Set();
            });
            done.WaitOne();
            return bitmap;
        }

        // loads a jpeg from a file stream with possible orientations - landscape, left, right, upside down
        // destWidth and destHeight is the given result size
        private WriteableBitmap TranscodeJpeg(Stream imageStream, int orientation, int destWidth, int destHeight) {
            // Rewinds the stream, because the orientation reads may already have consumed it.
            imageStream.Seek(0, SeekOrigin.Begin);

            WriteableBitmap srcBitmap = null;
            if (orientation == 0 || orientation == 180) {
                // resize and unrotate
                srcBitmap = CreateWriteableBitmap(destWidth, destHeight);
            }
            else {
                // resize to given width and height and use twisted values for bitmap rotation
                srcBitmap = CreateWriteableBitmap(destHeight, destWidth);
            }

            srcBitmap.LoadJpeg(imageStream);

            if (orientation != 0) {
                // resize image to the given destWidth, destHeight, rotation needed after this step
                WriteableBitmap destBitmap = CreateWriteableBitmap(destWidth, destHeight);

                // Pixels are copied from the loaded bitmap into a second bitmap of the final size.
                int[] sourcePixels = srcBitmap.Pixels;
                int[] destPixels = destBitmap.Pixels;

                // rotate image
                RotatePixelData(destPixels, srcBitmap.PixelWidth, srcBitmap.PixelHeight, sourcePixels, orientation);
                return destBitmap;
            }
            
            return srcBitmap;
        }

        // sourceWidth, sourceHeight - pixel size of the current srcBitmap
        // destPixels must be created before and will have the rotated srcBitmap pixel data
        // sourcePixels has the unmodified data of the srcBitmap
        // angle is the degree for rotation
        private void RotatePixelData(int[] destPixels, int sourceWidth, int sourceHeight, int[] sourcePixels, int angle) {
            // Angles other than 90, 180 and 270 after the modulo fall through to a plain copy.
            angle = angle % 360;

            if (angle == 90) {
                // 90 deg rotation
                int dpos = sourceHeight - 1;
                int spos = 0;
                for (int y = 0; y < sourceHeight; y++) {
                    for (int x = 0; x < sourceWidth; x++) {
                        destPixels[dpos] = sourcePixels[spos];
                        spos++;
                        dpos += sourceHeight;
                    }
                    // After a row, dpos is W*H past the top of its column. Subtracting W*H+1 moves
                    // it to the top of the next column to the left.
                    dpos -= (sourceWidth * sourceHeight) + 1;
                }
            } else if (angle == 180) {
                // 180 deg rotation
                int dpos = (sourceWidth * sourceHeight) - 1;
                int spos = 0;
                for (int y = 0; y < sourceHeight; y++) {
                    for (int x = 0; x < sourceWidth; x++) {
                        destPixels[dpos] = sourcePixels[spos];
                        spos++;
                        dpos--;
                    }
                }
            }
            else if (angle == 270) {
                // 270 deg rotation
                int dpos = (sourceWidth - 1) * sourceHeight;
                int spos = 0;
                for (int y = 0; y < sourceHeight; y++) {
                    for (int x = 0; x < sourceWidth; x++) {
                        destPixels[dpos] = sourcePixels[spos];
                        spos++;
                        dpos -= sourceHeight;
                    }
                    // Adding W*H+1 undoes the W steps of -H and moves one column to the right.
                    dpos += (sourceWidth * sourceHeight) + 1;
                }
            } else {
                // 0 deg rotation
                int i = 0;
                int j = 0;

                for (int y = 0; y < sourceHeight; y++) {
                    for (int x = 0; x < sourceWidth; x++) {
                        destPixels[i] = sourcePixels[j];
                        j++;
                        i++;
                    }
                }
            }
        }

        private void ShutDownInternal() {
            lock (this) {
                if (m_Running) {
                    // Setting the shared event stops both loops. The decode thread may still wait
                    // up to 5 seconds, and the remove thread up to 1 second, before it notices.
                    m_ShutDownResetEvent.Set();

                    m_DecodeThread = null;
                    m_RemoveThread = null;

                    foreach (ManualResetEvent resetEvent in m_ThreadFinishedEvents) {
                        // Each event is reset after it fires, so the next StartThreads can hand it
                        // to a new thread.
                        resetEvent.WaitOne();
                        resetEvent.Reset();
                    }
                    m_Running = false;
                }
            }
        }
    }
}
