/*
 * Backend contract for cloud accounts and their storage. Account records are managed with a token,
 * while bucket and object browsing, streaming, URL generation, transfers and folder creation run
 * against an account object or a request model. Four providers each add a pair of authorization
 * calls.
 */
using TorraRix.Cloud.Storage;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;

namespace TorraRix.Desktop.Agent.Services.Backend;

public interface ICloudService
{
    /// <summary>
    /// Account CRUD passes the token first for reads but last for Insert, ManageShareCloudAccount
    /// and Delete, so mind the parameter order.
    /// </summary>
    Task<CloudAccount[]> GetCloudAccounts(string token, CancellationToken cancellationToken = default);
    Task<CloudAccount> GetCloudAccount(string token, Guid id, CancellationToken cancellationToken = default);
    Task<CloudAccount> InsertCloudAccount(CloudAccount cloudAccount, string token, CancellationToken cancellationToken = default);
    Task ManageShareCloudAccount(CloudAccount cloudAccount, string token, CancellationToken cancellationToken = default);
    Task<bool> Delete(Guid id, string token, CancellationToken cancellationToken = default);
    /// <summary>
    /// Storage browsing calls take the account object itself and no token.
    /// </summary>
    Task<ICloudStorageCollection> ListBuckets(ICloudAccount cloudAccount, bool includeRegion, CancellationToken cancellationToken = default);
    Task<ICloudStorageObjectCollection> ListObjects(ICloudAccount cloudAccount, ListObjectsRequestModel request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Reads the range from start to end of the given key in the named storage. The id is optional.
    /// </summary>
    Task<Stream> GetObjectStreamAsync(ICloudAccount cloudAccount, string storageName, string key, long start, long end, string? id = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// URL generation returns Uri values. Of these calls, only SendDownloadURL takes a token.
    /// </summary>
    Task<Uri> GenerateDownloadURL(GenerateDownloadURLRequest request, CancellationToken cancellationToken = default);
    Task<Uri> GenerateUploadURL(GenerateUploadURLRequest request, CancellationToken cancellationToken = default);
    Task SendDownloadURL(SendDownloadURLRequest request, string token, CancellationToken cancellationToken = default);
    Task DeleteObject(DeleteObjectRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// deleteFile comes after the cancellation token, so set it by name or pass a token first.
    /// </summary>
    Task UploadObject(UploadFileRequest request, CancellationToken cancellationToken = default, bool deleteFile = false);
    Task DownloadObject(DownloadFileRequest request, CancellationToken cancellationToken = default);
    Task CreateFolder(CreateFolderRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Dropbox, Box, OneDrive and Google Drive each have a pair: one returns an authorization URL
    /// string, and the callback returns the resulting CloudAccount.
    /// </summary>
    Task<string> GenerateDropboxAuthorizationUrl(DropboxGenerateURLRequest request, string token, CancellationToken cancellationToken = default);
    Task<CloudAccount> DropboxAuthorizationCallback(DropboxAuthorizationCallbackRequest request, string token, CancellationToken cancellationToken = default);
    Task<string> GenerateBoxAuthorizationUrl(BoxGenerateURLRequest request, string token, CancellationToken cancellationToken = default);
    Task<CloudAccount> BoxAuthorizationCallback(BoxAuthorizationCallbackRequest request, string token, CancellationToken cancellationToken = default);
    Task<string> GenerateOneDriveAuthorizationUrl(OneDriveGenerateURLRequest request, string token, CancellationToken cancellationToken = default);
    Task<CloudAccount> OneDriveAuthorizationCallback(OneDriveAuthorizationCallbackRequest request, string token, CancellationToken cancellationToken = default);
    Task<string> GenerateGoogleDriveAuthorizationUrl(GoogleDriveGenerateURLRequest request, string token, CancellationToken cancellationToken = default);
    Task<CloudAccount> GoogleDriveAuthorizationCallback(GoogleDriveAuthorizationCallbackRequest request, string token, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes neither a token nor a cancellation token, unlike the other account calls.
    /// </summary>
    Task UpdateCloudAccount(CloudAccount cloudAccount);
}
