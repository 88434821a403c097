/*
 * Code-behind for the QR scanner page. On navigation it creates a 100 ms dispatcher timer and
 * opens a camera: the back sensor at its last listed resolution, otherwise the front sensor at its
 * first. It then shows the camera preview, builds a luminance source and reader sized to the
 * preview, and starts the timer. Each tick copies the preview's Y plane into the luminance buffer
 * and tries to decode a QR code. A hit stops the timer and navigates with the decoded text.
 * m_CameraLock guards the device and the opening flag. Leaving the page is cancelled while the
 * camera opens and replayed afterwards, and every departure disposes the camera and timer.
 */
using com.google.zxing.qrcode;
using Microsoft.Devices;
using Microsoft.Phone.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using Windows.Phone.Media.Capture;


namespace PhotoBeamer.Views.QRScanner
{
    public partial class Scanner : PhoneApplicationPage, IDisposable
    {
        /// <summary>
        /// Shared by the camera open, each timer tick and Dispose, so the device is not read or
        /// released while another of them changes it.
        /// </summary>
        private object m_CameraLock = new object();
        /// <summary>
        /// Set to null by StopTimer, so OnNavigatedTo builds a fresh timer each time the page is
        /// shown after a departure.
        /// </summary>
        private DispatcherTimer m_Timer = null;
        private PhotoCameraLuminanceSource m_Luminance = null;
        private QRCodeReader m_Reader = null;
        private PhotoCaptureDevice m_CaptureDevice = null;
        /// <summary>
        /// Set when a navigation away was cancelled during the camera open; OnNavigatedTo then goes
        /// back once the open has settled.
        /// </summary>
        private bool m_DoBackWhenInitialized = false;
        /// <summary>
        /// True only while CreateCaptureDevice runs; it is read by OnNavigatingFrom and by the
        /// re-entry check.
        /// </summary>
        private bool m_Initializing = false;

        public Scanner()
        {
            App app = Application.Current as App;
            app.SetFlowDirection(this);
            InitializeComponent();
            m_PreviewRect.FlowDirection = FlowDirection.LeftToRight; // we are only interested in the screen boundaries, not the layout
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            // The timer must exist before CreateQRScanner, because StartTimer does nothing when
            // m_Timer is null.
            if (this.m_Timer == null)
            {
                this.CreateTimer();
            }
            if (this.m_CaptureDevice == null)
            {
                await this.CreateCaptureDevice();
                // Replays the back navigation that was cancelled while the camera was opening.
                if (this.m_DoBackWhenInitialized && this.NavigationService.CanGoBack)
                {
                    this.NavigationService.GoBack();
                }
            }

            // With no camera sensor, no scanner or timer is started and the page only shows its
            // static content.
            if (this.m_CaptureDevice != null)
            {
                this.CreateQRScanner();
            }

            App app = Application.Current as App;
            if (app.WasActivated)
            {
                app.WasActivated = false;
                // After activation, the newest back entry is removed, so Back from the scanner
                // does not return to that page.
                if (this.NavigationService.CanGoBack)
                {
                    this.NavigationService.RemoveBackEntry();
                }
            }
            base.OnNavigatedTo(e);
        }

        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            if (this.m_Initializing)
            {
                // Cancelling keeps the page, and the open in progress, alive; the flag makes
                // OnNavigatedTo go back once the open finishes.
                this.m_DoBackWhenInitialized = true;
                e.Cancel = true;
            }

            base.OnNavigatingFrom(e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Releases the camera and timer on every departure; showing the page again rebuilds
            // both from null.
            this.Dispose();
            return;
        }

        private async Task CreateCaptureDevice()
        {
            // The check and the set happen under one lock, so a second call made during an open
            // returns at once without touching the device.
            lock (m_CameraLock)
            {
                if (m_Initializing || m_CaptureDevice != null)
                {
                    return;
                }
                m_Initializing = true;
            }

            try
            {
                // If neither sensor exists, nothing is opened and m_CaptureDevice stays null.
                if (PhotoCaptureDevice.AvailableSensorLocations.Contains(CameraSensorLocation.Back) || PhotoCaptureDevice.AvailableSensorLocations.Contains(CameraSensorLocation.Front))
                {
                    if (PhotoCaptureDevice.AvailableSensorLocations.Contains(CameraSensorLocation.Back))
                    {
                        IReadOnlyList<Windows.Foundation.Size> resolutions = PhotoCaptureDevice.GetAvailableCaptureResolutions(CameraSensorLocation.Back);
                        int count = resolutions.Count;
                        // Takes the last listed back resolution; for example, with four entries it
                        // uses index 3.
                        Windows.Foundation.Size resolution = resolutions[count - 1];
                        this.m_CaptureDevice = await PhotoCaptureDevice.OpenAsync(CameraSensorLocation.Back, resolution);
                    }
                    else
                    {
                        IReadOnlyList<Windows.Foundation.Size> resolutions = PhotoCaptureDevice.GetAvailableCaptureResolutions(CameraSensorLocation.Front);
                        // The front camera uses the first listed resolution instead.
                        Windows.Foundation.Size resolution = resolutions[0];
                        this.m_CaptureDevice = await PhotoCaptureDevice.OpenAsync(CameraSensorLocation.Front, resolution);
                    }

                    lock (m_CameraLock)
                    {
                        if (this.m_CaptureDevice != null)
                        {
                            try
                            {
                                Guid VideoStabilizationEnabled = new Guid("A167923A-8A7C-4A39-9E2C-2F9A62F20CC5"); // not in C# wrapper
                                this.m_CaptureDevice.SetProperty(VideoStabilizationEnabled, 1);
                            }
                            catch (Exception)
                            {
                                // do nothing on failure, was an optional
                            }
                        }
                    }
                }
            }
            finally
            {
                // Cleared whatever the open gave (a device, null, an error, or no camera at
                // all), so leaving the page is cancelled only while the camera is opening.
                lock (m_CameraLock)
                {
                    m_Initializing = false;
                }
            }
            return;
        }

        private void CreateQRScanner() // uses the capture device
        {
            lock (m_CameraLock)
            {
                if (m_CaptureDevice != null)
                {
                    // Only the preview size, not the capture resolution, sizes the luminance
                    // buffer; Convert.ToInt32 rounds each double dimension, so 640.0 gives 640.
                    this.m_PreviewVideo.SetSource(this.m_CaptureDevice);
                    {
                        Windows.Foundation.Size size = this.m_CaptureDevice.PreviewResolution;
                        int width = Convert.ToInt32(size.Width);
                        int height = Convert.ToInt32(this.m_CaptureDevice.PreviewResolution.Height);
                        uint sensorRotation = this.m_CaptureDevice.SensorRotationInDegrees;

                        this.m_Luminance = new PhotoCameraLuminanceSource(width, height);

                        this.m_Reader = new QRCodeReader();
                        // Rotates the displayed preview by the sensor's mounting angle in degrees.
                        m_PreviewTransform.Rotation = sensorRotation;
                    }
                    m_PreviewRect.Visibility = Visibility.Visible;
                    // Started last, because each tick uses both m_Luminance and m_Reader.
                    this.StartTimer();
                }
            }
        }

        private void CreateTimer()
        {
            m_Timer = new DispatcherTimer();
            // 100 ms gives roughly ten decode attempts a second on the UI thread.
            m_Timer.Interval = TimeSpan.FromMilliseconds(100);
            m_Timer.Tick += (o, arg) =>
            {
                ScanPreviewBuffer();
            };
        }

        private void StartTimer()
        {
            if (m_Timer != null)
            {
                m_Timer.Start();
            }
        }
        private void StopTimer()
        {
            if (m_Timer != null)
            {
                m_Timer.Stop();
                // Nulling the timer makes later StartTimer calls no-ops until a new timer is
                // created.
                m_Timer = null;
            }
        }

        private void ScanPreviewBuffer()
        {
            try
            {
                lock (m_CameraLock)
                {
                    if (this.m_CaptureDevice != null)
                    {
                        // Only the Y (brightness) plane is copied, which is all the binarizer
                        // reads.
                        m_CaptureDevice.GetPreviewBufferY(this.m_Luminance.PreviewBufferY);
                    }
                }
                if (this.m_Luminance != null)
                {
                    var binarizer = new com.google.zxing.common.HybridBinarizer(this.m_Luminance);
                    var binBitmap = new com.google.zxing.BinaryBitmap(binarizer);

                    // Hints are rebuilt on every tick, and the possible formats are limited to
                    // QR_CODE.
                    Dictionary<object, object> hints = new Dictionary<object, object>();
                    hints.Add(com.google.zxing.DecodeHintType.POSSIBLE_FORMATS, new List<object>() { com.google.zxing.BarcodeFormat.QR_CODE });
                    hints.Add(com.google.zxing.DecodeHintType.ALLOWED_LENGTHS, new int[] { 6 });
                    hints.Add(com.google.zxing.DecodeHintType.ASSUME_CODE_39_CHECK_DIGIT, true);

                    // When no code is in the frame, decode throws ReaderException, caught below,
                    // so the timer simply ticks again.
                    var result = this.m_Reader.decode(binBitmap, hints);
                    // Both calls are queued on the dispatcher in this order, so the timer is
                    // stopped before the navigation runs.
                    Dispatcher.BeginInvoke(() =>
                    {
                        StopTimer();
                    });
                    Dispatcher.BeginInvoke(() =>
                    {
                        QRCodeDetected(result.Text);
                    });
                }
            }
            catch (com.google.zxing.ReaderException)
            {
                // qr code not found
            }
        }

        private void QRCodeDetected(string text)
        {
            try
            {
                // The decoded text is passed on as read, without checks.
                PhotoBeamerNavigator.NavigateToImageBrowserAfterScan(text);
            }
            catch (InvalidOperationException)
            {
                // may happens on some devices when terminating the application
            }
        }

        public void Dispose()
        {
            // The timer is stopped first, so no tick reads the device while it is being released;
            // the reader and luminance source are then dropped for rebuilding.
            StopTimer();
            lock (m_CameraLock)
            {
                if (m_CaptureDevice != null)
                {
                    m_CaptureDevice.Dispose();
                    m_CaptureDevice = null;
                }
            }
            this.m_Reader = null;
            this.m_Luminance = null;
        }
    }
}
