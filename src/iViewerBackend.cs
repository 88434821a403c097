/*
 * Declares the contract for the viewer's backend, which deals with two servers, an image server
 * and a node server. Each server has its own events and status flags for connecting, failing and
 * errors. The members cover connecting, starting a session from a QR code string, and syncing a
 * picture collection from a given index. They also cover navigating, sending theme changes and
 * reporting bitmap availability by index, plus shutdown and reinitialization. Status and
 * UploadResult enumerate outcome codes.
 */
using Microsoft.Phone.Controls;
using PhotoBeamer.Views;
using PhotoBeamer.Views.ImageBrowser;
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace PhotoBeamer
{
    public enum Status
    {
        OK,
        UPDATE,
        EXPIRED
    }

    public enum UploadResult
    {
        /// <summary>
        /// Explicit values keep each code's integer fixed when it is cast to or from int.
        /// </summary>
        IMAGE_UPLOADED_OK = 0,
        IMAGE_ALREADY_UPLOADED = 1,
        IMAGE_UPLOAD_INTERRUPTED = 2,
        IMAGE_UPLOAD_FAILED = 3
    }

    public interface IViewerBackend
    {
        event EventHandler ImageServerConnected;
        event ErrorEventHandler ImageServerConnectFailed;
        event ImageItemErrorEventHandler ImageServerImageUploadFailed;
        event ErrorEventHandler ImageServerSynchronizationError;
        event ApplicationVersionEventHandler ImageServerAppVersionInfo;
        event NodeServerConnectedEventHandler NodeServerConnected;
        event ErrorEventHandler NodeServerConnectFailed;
        event NodeServerConnectedEventHandler NodeServerDisconnected;
        event ErrorEventHandler NodeServerError;   

        Task ConnectAsync();

        /// <summary>
        /// Both properties are settable, so outside callers can replace the current collection and
        /// position.
        /// </summary>
        IPictureCollection Pictures { get; set; }
        int PictureIndex { get; set; }
        bool IsImageServerConnected { get; }
        bool IsImageServerConnecting { get; }
        bool IsNodeServerConnected { get; }
        bool IsNetworkAvailable { get; }        

        Task<bool> StartSession(String qrCode);
        Task DeleteAccountAsync();

        void SyncImages(IPictureCollection pictureCollection, int index, bool addToMoment);
        void Navigate(Direction direction, int toIndex);

        void ShutDown();
        void ShutDownNode();
        void ReInitialize();

        void SetProgressBar(PerformanceProgressBar bar);

        void SendChangeTheme(string filterName);
        void NotifyBitmapNotAvailable(int index);
        void BitmapAvailable(int index);
        
    }
}
