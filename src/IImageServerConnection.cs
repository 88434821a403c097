/*
 * Sets the contract for a stateful image-server connection that holds credentials, a moment id and
 * a session id after ConnectAsync. It reports connect success, failure, server version info, URLs
 * added to the moment, new resolutions uploaded and uploads interrupted through events. Granting a
 * session from a scanned QR code, syncing or adding image items, and uploading image bytes all act
 * on that active session.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PhotoBeamer
{
  public interface IImageServerConnection
  {
    event EventHandler Connected;
    event ErrorEventHandler ConnectFailed;
    event ApplicationVersionEventHandler ImageServerAppVersionInfo;
    event EventHandler AddedNewURLsToMoment;
    event ImageItemEventHandler UploadedNewResolution;
    event ImageItemEventHandler InterruptedUpload;

    AccountCredentials AccountCredentials { get; }
    String MomentId { get; }
    String SessionId { get; }
    bool IsConnected { get; }
    bool IsConnecting { get; }
    bool encryptImages { get; set; }

    Task ConnectAsync(string appVersion);
    void Disconnect();

    Task DeleteAccountAsync();
    Task<bool> GrantSessionAsync(string qrCode, bool encrypt);
    Task<Tuple<int, int>> RetrieveClientSizeInformationAsync();

    /// <summary>
    /// Per-item lookups against what the connection knows is on the server: the image id, whether
    /// the item is in the moment, and the largest resolution uploaded.
    /// </summary>
    string ImageIDFor(ImageItem imageItem);
    bool IsImageIncludedInMoment(ImageItem imageItem);
    Size HighestResolutionOnServerFor(ImageItem imageItem);

    Task SynchronizeImageItemsToActiveSessionAsync(List<ImageItem> imageItems);
    Task AddImageItemsToActiveSessionAsync(List<ImageItem> imageItems);
    /// <summary>
    /// Image bytes are keyed by ImageItem and uploaded at one shared resolution; addToMoment
    /// chooses whether the items also join the moment.
    /// </summary>
    Task UploadImageURLsAsync(List<ImageItem> imageItems, Dictionary<ImageItem, byte[]> imageDatas, Size resolution, Boolean addToMoment, CancellationToken cancellationToken);
  }
}
