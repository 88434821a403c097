/*
 * Sets the contract for image-server calls: a version check, connection setup, getting and
 * deleting the account, and creating moments from nothing, from image items or from image ids. It
 * also covers adding images to a moment, creating, granting, querying and deleting sessions,
 * fetching sync data, creating images, and uploading image bytes at a given resolution. Most calls
 * take the AccountCredentials that GetAccountAsync returns, and sessions are addressed by the
 * string id that CreateSessionAsync yields.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PhotoBeamer
{
  public interface IImageServerAPI
  {
    Task<string> GetVersionInfoAsync(string appVersion);
    Task<string> SetupConnectionAsync();
    Task<AccountCredentials> GetAccountAsync(string api_definition);
    Task DeleteAccountAsync();
    Task<string> CreateMomentAsync(AccountCredentials accountCredentials);
    Task<string> CreateMomentAsync(AccountCredentials accountCredentials, List<ImageItem> imageItems);
    Task<string> CreateMomentAsync(AccountCredentials accountCredentials, String[] imageIds);
    Task AddImagesToMomentAsync(AccountCredentials accountCredentials, String momentId, List<ImageItem> imageItems);
    Task<String> CreateSessionAsync(AccountCredentials accountCredentials, String momentId);
    Task GrantSessionAsync(AccountCredentials accountCredentials, String sessionId, String clientId, bool encrypt);
    Task<String> RetrieveClientSizeInformationAsync(AccountCredentials accountCredentials, String sessionId);
    Task DeleteSessionAsync(AccountCredentials accountCredentials, String sessionId);
    Task GetSyncDataAsync(AccountCredentials accountCredentials, List<ImageItem> imageList);
    Task CreateImagesAsync(AccountCredentials accountCredentials, List<ImageItem> imageList);
    /// <summary>
    /// Upload can be cancelled through the token; encrypt defaults to false when the caller omits
    /// it.
    /// </summary>
    Task<UploadResult> UploadImageAsync(AccountCredentials accountCredentials, String ID, Size resolution, byte[] data, CancellationToken cancellationToken, bool encrypt = false);
  }
}
