/*
 * Serves the desktop agent's cloud HTTP API. Account, bucket, storage and sign-in endpoints pass
 * straight through to ICloudService or IAgentCloudAccountService. The upload, download,
 * server-to-server and P2P endpoints start their work on Task.Run and reply with a transfer id
 * without waiting for the copy. Those transfers share one static dictionary of
 * FastrServerTransferStatus objects, guarded by _transferLock; the status, pause, resume and
 * cancel endpoints read and rewrite it, and GlobalClientTransferManager and
 * GlobalP2PTransferManager are told about the same ids. P2P copies are run by a source server
 * through LocalHttpProviderService and followed by polling it, with changes pushed as WebSocket
 * notifications. The upload_object, download_object, server_transfer and p2p_transfer paths also
 * insert a TransferHistory record at start and update it at the end, but only when a user token is
 * known.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TorraRix.Cloud.Providers.LocalHttp;
using TorraRix.Cloud.Storage;
using TorraRix.Desktop.Agent.Services.Backend;
using TorraRix.Desktop.Services;
using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Agent.Controllers;

[Route("[controller]")]
[ApiController]
public class CloudController : AgentControllerBase
{
    /// <summary>
    /// Receives nearly all account, object and transfer calls. When the instance is the concrete
    /// CloudService, the constructor also sets its UserToken.
    /// </summary>
    private readonly ICloudService _cloudService;
    /// <summary>
    /// Serves only the storage, bucket, region and IDrive usage endpoints; no transfer path calls
    /// it.
    /// </summary>
    private readonly IAgentCloudAccountService _cloudAccountService;
    /// <summary>
    /// Loggers are created from this factory where they are needed instead of being injected. The
    /// static background helpers get it as a parameter so they do not read controller fields.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Also given to the base class. The P2P background task copies it into a local and passes it
    /// to the static helpers, so those helpers hold their own reference.
    /// </summary>
    private readonly TorraRix.Web.IWebSocketGroup<TorraRix.Desktop.Services.Models.Notification> _notificationWebSocketGroup;
    /// <summary>
    /// Inserts and updates TransferHistory records in the desktop backend. Each call needs a
    /// non-empty token, which the history helpers check before using it.
    /// </summary>
    private readonly TorraRix.Desktop.Services.Backend.IDesktopTransferHistoryService _transferHistoryService;
    /// <summary>
    /// Supplies the signed-in user's JWT to any endpoint called without a token query parameter. If
    /// this app is null the resolved token stays null, and history recording is skipped.
    /// </summary>
    private readonly IDesktopAgentApp _desktopAgentApp;

    /// <summary>
    /// Only stores the injected services, plus the CloudService token hand-off below. The token is
    /// read when the controller is created, so it is whatever the app holds at that moment. An
    /// ICloudService that is not the concrete CloudService gets no token from here.
    /// </summary>
    public CloudController(
        ICloudService cloudService,
        IAgentCloudAccountService cloudAccountService,
        ILoggerFactory loggerFactory,
        TorraRix.Web.IWebSocketGroup<TorraRix.Desktop.Services.Models.Notification> notificationWebSocketGroup,
        TorraRix.Desktop.Services.Backend.IDesktopTransferHistoryService transferHistoryService,
        IDesktopAgentApp desktopAgentApp)
        : base(notificationWebSocketGroup)
    {
        _cloudService = cloudService;
        _cloudAccountService = cloudAccountService;
        _loggerFactory = loggerFactory;
        _notificationWebSocketGroup = notificationWebSocketGroup;
        _transferHistoryService = transferHistoryService;
        _desktopAgentApp = desktopAgentApp;
        // Transfers read the account's Fastr settings with the signed-in user's token.
        if (cloudService is CloudService concreteCloudService)
            concreteCloudService.UserToken = desktopAgentApp?.User.JWTToken;
    }

    /// <summary>
    /// Account listing passes the optional token through unchanged. Exceptions from the service are
    /// not caught here, so they reach the framework's own error handling instead of becoming a
    /// status code chosen by this controller.
    /// </summary>
    [HttpGet("accounts")]
    public async Task<ActionResult<CloudAccount[]>> GetCloudAccounts(string? token, CancellationToken cancellationToken = default)
    {
        var result = await _cloudService.GetCloudAccounts(token, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// The account is chosen by the id in the query string; the service decides what happens when
    /// it does not exist.
    /// </summary>
    [HttpGet("account")]
    public async Task<ActionResult<CloudAccount>> GetCloudAccount(string? token, Guid id, CancellationToken cancellationToken = default)
    {
        var result = await _cloudService.GetCloudAccount(token, id, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Returns the service result through ActionResult&lt;T&gt;'s implicit conversion from the
    /// value, rather than wrapping it in Ok as the other endpoints do.
    /// </summary>
    [HttpPost("insert_account")]
    public async Task<ActionResult<CloudAccount?>> InsertCloudAccount([FromBody] CloudAccount value, [FromQuery] string? token, CancellationToken cancellationToken = default)
    {
        return await _cloudService.InsertCloudAccount(value, token, cancellationToken);
    }

    /// <summary>
    /// Sharing changes come in as a whole CloudAccount in the body; the token comes from the query
    /// string.
    /// </summary>
    [HttpPut("manage_share")]
    public async Task<ActionResult> ManageSharedCloudAccount([FromBody] CloudAccount value, [FromQuery] string? token, CancellationToken cancellationToken = default)
    {
        await _cloudService.ManageShareCloudAccount(value, token, cancellationToken);
        return Ok();
    }

    /// <summary>
    /// Returns the service's boolean through ActionResult&lt;bool&gt;, so the outcome is in the
    /// body and the HTTP status is not used to report it.
    /// </summary>
    [HttpDelete("delete")]
    public async Task<ActionResult<bool>> Delete(Guid id, string? token, CancellationToken cancellationToken = default)
    {
        return await _cloudService.Delete(id, token, cancellationToken);
    }

    /// <summary>
    /// includeRegion is false when the query omits it. The full account, credentials included,
    /// travels in the body of every listing request instead of being looked up by id.
    /// </summary>
    [HttpPost("list_buckets")]
    public async Task<ActionResult<ICloudStorageCollection>> ListBuckets([FromBody] CloudAccount cloudAccount, [FromQuery] bool includeRegion = false, CancellationToken cancellationToken = default)
    {
        var result = await _cloudService.ListBuckets(cloudAccount, includeRegion, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// The body carries two parts, the account and the provider listing request, and they are
    /// passed to the service as separate arguments.
    /// </summary>
    [HttpPost("list_objects")]
    public async Task<ActionResult<ICloudStorageObjectCollection>> ListObjects([FromBody] ObjectsRequestModel request, CancellationToken cancellationToken = default)
    {
        var result = await _cloudService.ListObjects(request.Account, request.Request, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// The service builds the URL from the whole request body; the controller only wraps the
    /// resulting Uri in a 200 response.
    /// </summary>
    [HttpPost("generate_download_url")]
    public async Task<ActionResult<Uri>> GenerateDownloadURL([FromBody] GenerateDownloadURLRequest request, CancellationToken cancellationToken = default)
    {
        var url = await _cloudService.GenerateDownloadURL(request, cancellationToken);
        return Ok(url);
    }

    /// <summary>
    /// Same pattern as the download URL: the service does all the work and the controller returns
    /// the Uri.
    /// </summary>
    [HttpPost("generate_upload_url")]
    public async Task<ActionResult<Uri>> GenerateUploadURL([FromBody] GenerateUploadURLRequest request, CancellationToken cancellationToken = default)
    {
        var url = await _cloudService.GenerateUploadURL(request, cancellationToken);
        return Ok(url);
    }

    /// <summary>
    /// Sending a download URL needs the user token from the query string, unlike generating one.
    /// </summary>
    [HttpPost("send_download_url")]
    public async Task<ActionResult> SendDownloadURL([FromBody] SendDownloadURLRequest request, [FromQuery] string? token, CancellationToken cancellationToken = default)
    {
        await _cloudService.SendDownloadURL(request, token, cancellationToken);
        return Ok();
    }

    /// <summary>
    /// Deleting an object and creating a folder (below) return an empty 200 once the service call
    /// finishes. The account and target are inside the request body.
    /// </summary>
    [HttpPost("delete_object")]
    public async Task<ActionResult> DeleteObject([FromBody] DeleteObjectRequest request, CancellationToken cancellationToken = default)
    {
        await _cloudService.DeleteObject(request, cancellationToken);
        return Ok();
    }

    [HttpPost("create_folder")]
    public async Task<ActionResult> CreateFolder([FromBody] CreateFolderRequest request, CancellationToken cancellationToken = default)
    {
        await _cloudService.CreateFolder(request, cancellationToken);
        return Ok();
    }

/// <summary>
/// Starts an upload of a file on this machine and replies without waiting for the copy. It names
/// the object after the local file and records an in-progress history entry. For LocalHttp and
/// LocalP2p accounts it also registers a cancellable status entry before handing the work to
/// Task.Run. Any other provider's upload runs with no status entry and no cancel handle, so
/// client_transfer endpoints answer 404 for it.
/// </summary>
[HttpPost("upload_object")]
public async Task<ActionResult> UploadObject([FromBody] UploadFileRequest request, [FromQuery] string? token = null, CancellationToken cancellationToken = default)
{
    // Set the Name property to preserve original filename
    var objectName = Path.GetFileName(request.LocalFilePath);
    // Replaces any Name the client sent. For example, LocalFilePath "C:\data\report.pdf" gives the
    // object name "report.pdf", which is used both for the upload and in the history and status
    // paths.
    request.Name = objectName;
    
    // A token in the query string takes priority over the signed-in user's. If both are missing,
    // RecordTransferHistoryAsync returns null and every later history update in the background
    // task does nothing.
    var resolvedToken = token ?? _desktopAgentApp?.User.JWTToken;
    
    // Get file size for transfer history
    long fileSize = 0;
    // If the file does not exist, fileSize stays 0. That 0 becomes the history TotalSize and the
    // status TotalBytes. The upload itself still goes ahead, and the service decides the outcome.
    if (System.IO.File.Exists(request.LocalFilePath))
    {
        var fileInfo = new System.IO.FileInfo(request.LocalFilePath);
        fileSize = fileInfo.Length;
    }
    
    // LocalHttp and LocalP2p accounts are recorded as Peer2Peer origin; every other provider is
    // recorded as Local. The same two-provider test chooses the branch below.
    var origin = (request.CloudAccount.CloudType == CloudProvider.LocalHttp || request.CloudAccount.CloudType == CloudProvider.LocalP2p)
        ? TransferHistoryOrigin.Peer2Peer
        : TransferHistoryOrigin.Local;
    
    // Awaited before any background work, so the response waits for one backend round trip. The
    // destination path joins UploadPath and the name with "/": "docs" and "report.pdf" give
    // "docs/report.pdf", and an empty UploadPath gives "/report.pdf".
    var transferHistory = await RecordTransferHistoryAsync(
        resolvedToken,
        origin: origin,
        direction: TransferHistoryDirection.Upload,
        status: TransferStatus.InProgress,
        sourceCloudAccountId: null,
        sourceCloudProvider: null,
        sourceBucket: string.Empty,
        sourcePath: request.LocalFilePath,
        destinationCloudAccountId: request.CloudAccount.Id,
        destinationCloudProvider: request.CloudAccount.CloudType,
        destinationBucket: request.StorageName,
        destinationPath: $"{request.UploadPath}/{objectName}",
        totalSize: fileSize,
        name: objectName);

    // For Peer2Peer uploads, ALWAYS return immediately and use background processing
    // This ensures pause/resume commands can be processed without being blocked
    if (request.CloudAccount.CloudType == CloudProvider.LocalHttp || request.CloudAccount.CloudType == CloudProvider.LocalP2p)
    {
        // A new id is made on every call. After the assignment below, the id returned to the
        // client, the _activeTransfers key and the GlobalClientTransferManager key are the same
        // value.
        var transferId = Guid.NewGuid().ToString();
        
        // Update the request with the client's transfer ID so it can be cancelled
        request.Id = transferId;
        
        // Create a cancellation token source
        var transferCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        
        // The entry stores the account's URL and keys so later status and control calls can
        // rebuild the account without a request body. SourcePath is the local file, and the target
        // fields name the bucket and object path. It starts as "initiating", a state that
        // client_transfer/pause accepts.
        var transferStatus = new FastrServerTransferStatus
        {
            TransferId = transferId,
            Status = "initiating",
            BytesTransferred = 0,
            TotalBytes = fileSize,
            Progress = 0,
            StartTime = DateTime.UtcNow,
            SourceAccountId = request.CloudAccount.Id,
            SourceAccountType = request.CloudAccount.CloudType,
            SourceAccountServiceUrl = request.CloudAccount.ServiceUrl,
            SourceAccountAccessKey = request.CloudAccount.AccessKey,
            SourceAccountSecretKey = request.CloudAccount.SecretKey,
            SourcePath = request.LocalFilePath,
            TargetBucket = request.StorageName,
            TargetPath = $"{request.UploadPath}/{objectName}",
            Metadata = new Dictionary<string, string>()
        };
        
        // The entry is stored before the task starts, so a pause or cancel sent right after the
        // response can find it.
        lock (_transferLock)
        {
            _activeTransfers[transferId] = transferStatus;
        }
        
        // Register transfer in global manager
        GlobalClientTransferManager.RegisterTransfer(transferId, transferCts);

        // Start background processing
        var bgToken = resolvedToken;
        // The lambda captures these copies of the token and history record. On success it reports
        // fileSize as transferred, so a file that could not be measured gives a Completed record
        // with 0 bytes.
        var bgHistory = transferHistory;
        // The returned Task is discarded, so nothing outside observes its exceptions. Every
        // outcome is therefore caught inside and written to the status entry and the history.
        _ = Task.Run(async () =>
        {
            try
            {
                // transferCts.Token is linked to the request's token and comes from the source
                // registered with GlobalClientTransferManager. deleteFile false keeps the local
                // source file after the upload.
                await _cloudService.UploadObject(request, transferCts.Token, deleteFile: false);
                GlobalClientTransferManager.CompleteTransfer(transferId);
                // Status, byte count, progress and end time are set in one step under the lock,
                // with bytes reported as the size measured before the upload.
                lock (_transferLock)
                {
                    (transferStatus.Status, transferStatus.BytesTransferred, transferStatus.Progress, transferStatus.EndTime) = ("completed", fileSize, 100, DateTime.UtcNow);
                }
                // Passing fileSize and one object lets UpdateTransferHistoryAsync work out the
                // average speed, because no speed is given here.
                await UpdateTransferHistoryAsync(bgToken, bgHistory, TransferStatus.Completed, 
                    transferredSize: fileSize, transferredObjects: 1);
            }
            // The provider wraps the cancellation in its own error; the status stays "cancelled".
            catch (Exception) when (transferCts.IsCancellationRequested)
            {
                await UpdateTransferHistoryAsync(bgToken, bgHistory, TransferStatus.Cancelled);
            }
            catch (Exception ex)
            {
                // "error" is the failure status used by the upload and download entries; server
                // and P2P transfers use "failed". The TryGetValue guard changes nothing in
                // practice, since this class never removes entries.
                lock (_transferLock)
                {
                    if (_activeTransfers.TryGetValue(transferId, out var status))
                    {
                        status.Status = "error";
                        status.ErrorMessage = ex.Message;
                        status.EndTime = DateTime.UtcNow;
                    }
                }
                // The manager is released on failure as well as on success. The history then gets
                // Failed with one failed object and the exception message.
                GlobalClientTransferManager.CompleteTransfer(transferId);
                await UpdateTransferHistoryAsync(bgToken, bgHistory, TransferStatus.Failed, 
                    failedObjects: 1, errorMessage: ex.Message);
            }
        });
    }
    else
    {
        // For other cloud providers, also use background processing for immediate response
        var bgToken = resolvedToken;
        // For other providers the task gets only the token and history, because no status entry or
        // cancel source exists for it.
        var bgHistory = transferHistory;

        // CancellationToken.None means that once started, this upload cannot be stopped from any
        // endpoint here, and there is nothing to poll. Only the history record shows the result.
        _ = Task.Run(async () =>
        {
            try
            {
                await _cloudService.UploadObject(request, CancellationToken.None, deleteFile: false);
                await UpdateTransferHistoryAsync(bgToken, bgHistory, TransferStatus.Completed, transferredSize: fileSize, transferredObjects: 1);
            }
            catch (Exception ex)
            {
                await UpdateTransferHistoryAsync(bgToken, bgHistory, TransferStatus.Failed, failedObjects: 1, errorMessage: ex.Message);
            }
        });
    }

    // For P2P accounts this is the generated id. For other providers it is whatever Id the client
    // posted.
    return Ok(new { Id = request.Id });
}

/// <summary>
/// Mirrors UploadObject for the opposite direction: it records history, then for LocalHttp and
/// LocalP2p accounts registers a cancellable status entry, runs the download in the background and
/// replies with the id. The size is not known before the download, so history and status both start
/// with 0 bytes in total.
/// </summary>
[HttpPost("download_object")]
public async Task<ActionResult> DownloadObject([FromBody] DownloadFileRequest request, [FromQuery] string? token = null, CancellationToken cancellationToken = default)
    {
        var resolvedToken = token ?? _desktopAgentApp?.User.JWTToken;
        // The history name falls back to the last segment of ObjectKey when the request has none;
        // for example, "photos/trip/a.jpg" gives "a.jpg". The source side takes the account,
        // bucket and key, and the destination side takes only the local path.
        var origin = (request.CloudAccount.CloudType == CloudProvider.LocalHttp || request.CloudAccount.CloudType == CloudProvider.LocalP2p)
            ? TransferHistoryOrigin.Peer2Peer
            : TransferHistoryOrigin.Local;
        // Record transfer start
        var transferHistory = await RecordTransferHistoryAsync(
            resolvedToken,
            origin: origin,
            direction: TransferHistoryDirection.Download,
            status: TransferStatus.InProgress,
            sourceCloudAccountId: request.CloudAccount.Id,
            sourceCloudProvider: request.CloudAccount.CloudType,
            sourceBucket: request.StorageName,
            sourcePath: request.ObjectKey,
            destinationCloudAccountId: null,
            destinationCloudProvider: null,
            destinationBucket: string.Empty,
            destinationPath: request.DownloadPath,
            totalSize: 0,
            name: request.Name ?? Path.GetFileName(request.ObjectKey));

        // For Peer2Peer downloads, ALWAYS return immediately and use background processing
        // This ensures pause/resume commands can be processed without being blocked
        if (request.CloudAccount.CloudType == CloudProvider.LocalHttp || request.CloudAccount.CloudType == CloudProvider.LocalP2p)
        {
            // The id replaces request.Id, so the response, the dictionary key and the manager key
            // match, just as for uploads.
            var transferId = Guid.NewGuid().ToString();
            
            // Update the request with the client's transfer ID so it can be cancelled
            request.Id = transferId;
            
            // Create a cancellation token source
            var transferCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            
            // TotalBytes stays 0 and nothing here updates BytesTransferred. The entry's progress
            // therefore goes from 0 straight to 100 on completion. SourceBucket and SourcePath
            // hold the remote location, and TargetPath holds the local download path.
            var transferStatus = new FastrServerTransferStatus
            {
                TransferId = transferId,
                Status = "initiating",
                BytesTransferred = 0,
                TotalBytes = 0,
                Progress = 0,
                StartTime = DateTime.UtcNow,
                SourceAccountId = request.CloudAccount.Id,
                SourceAccountType = request.CloudAccount.CloudType,
                SourceAccountServiceUrl = request.CloudAccount.ServiceUrl,
                SourceAccountAccessKey = request.CloudAccount.AccessKey,
                SourceAccountSecretKey = request.CloudAccount.SecretKey,
                SourceBucket = request.StorageName,
                SourcePath = request.ObjectKey,
                TargetPath = request.DownloadPath,
                Metadata = new Dictionary<string, string>()
            };
            
            // The entry is stored before registration with the manager and before the task starts.
            lock (_transferLock)
            {
                _activeTransfers[transferId] = transferStatus;
            }
            
            // Register transfer in global manager
            GlobalClientTransferManager.RegisterTransfer(transferId, transferCts);

            // Start background processing
            var bgToken = resolvedToken;
            // Copies of the token and history record are captured by the lambda below.
            var bgHistory = transferHistory;
            // The task is started and its result discarded, so each outcome must be handled inside
            // it.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Linked to the request's token and to the source held by
                    // GlobalClientTransferManager, so client_transfer/cancel can stop it.
                    await _cloudService.DownloadObject(request, transferCts.Token);
                    GlobalClientTransferManager.CompleteTransfer(transferId);
                    // Unlike the upload path, BytesTransferred stays 0 even on success, because
                    // the downloaded size is never measured here.
                    lock (_transferLock)
                    {
                        (transferStatus.Status, transferStatus.Progress, transferStatus.EndTime) = ("completed", 100, DateTime.UtcNow);
                    }
                    // transferredSize defaults to 0. UpdateTransferHistoryAsync then falls back to
                    // the record's TotalSize, which is also 0, so the stored average speed is 0.
                    await UpdateTransferHistoryAsync(bgToken, bgHistory, TransferStatus.Completed, 
                        transferredObjects: 1);
                }
                // The provider wraps the cancellation in its own error; the status stays "cancelled".
                catch (Exception) when (transferCts.IsCancellationRequested)
                {
                    // The status entry is not changed on this path; it keeps what the cancelling
                    // endpoint wrote.
                    await UpdateTransferHistoryAsync(bgToken, bgHistory, TransferStatus.Cancelled);
                }
                catch (Exception ex)
                {
                    // Same failure handling as the upload branch: status "error" with the message,
                    // then the manager is released and history is marked Failed.
                    lock (_transferLock)
                    {
                        if (_activeTransfers.TryGetValue(transferId, out var status))
                        {
                            status.Status = "error";
                            status.ErrorMessage = ex.Message;
                            status.EndTime = DateTime.UtcNow;
                        }
                    }
                    GlobalClientTransferManager.CompleteTransfer(transferId);
                    await UpdateTransferHistoryAsync(bgToken, bgHistory, TransferStatus.Failed, 
                        failedObjects: 1, errorMessage: ex.Message);
                }
            });
        }
        else
        {
            // For other cloud providers, also use background processing for immediate response
            var bgToken = resolvedToken;
            // Only the token and history record are needed, because the other-provider branch has
            // no status entry.
            var bgHistory = transferHistory;

            // Runs without a cancellation source or status entry, so only the history record
            // reports the outcome.
            _ = Task.Run(async () =>
            {
                try
                {
                    // CancellationToken.None: this download cannot be cancelled through any
                    // endpoint once it has started.
                    await _cloudService.DownloadObject(request, CancellationToken.None);
                    await UpdateTransferHistoryAsync(bgToken, bgHistory, TransferStatus.Completed, transferredObjects: 1);
                }
                catch (Exception ex)
                {
                    await UpdateTransferHistoryAsync(bgToken, bgHistory, TransferStatus.Failed, failedObjects: 1, errorMessage: ex.Message);
                }
            });
        }

        // The response carries the generated id for P2P accounts, or the client's own Id for other
        // providers.
        return Ok(new { Id = request.Id });
    }

    /// <summary>
    /// Takes a multipart file and saves it under tmp/{accountId}/{storageName}/{fileName} in the
    /// current directory. It then uploads that file in the background with deleteFile true. No
    /// history record, status entry or id is created, so only the service and standard error see
    /// how the upload ends.
    /// </summary>
    [HttpPost("upload_object_from_form")]
    public async Task<ActionResult> UploadObjectFromForm([FromForm] UploadFileFromFormRequest request, CancellationToken cancellationToken = default)
    {
        // An empty file is refused as well as a missing one: a length of 0 returns 400 before
        // anything is written.
        if (request.File == null || request.File.Length == 0)
            return BadRequest("No file was uploaded.");

        // Deserialize CloudAccount
        var jsonOptions = new System.Text.Json.JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
        // Case-insensitive binding lets "id" and "Id" in the form's JSON fill the same property.
        var cloudAccount = System.Text.Json.JsonSerializer.Deserialize<CloudAccount>(
            request.CloudAccountJson, jsonOptions);

        // Save the file to disk
        var tmpRoot = Path.Combine(Environment.CurrentDirectory, "tmp");
        // GetFullPath resolves ".." segments before the check below. With tmp at /app/tmp,
        // StorageName "photos" gives /app/tmp/{id}/photos and passes, while "../../x" resolves to
        // /app/x and gets 400. The separator added to the root stops a sibling such as /app/tmp2
        // from passing the prefix test.
        var tmpFilesDirectoryPath = Path.GetFullPath(Path.Combine(
            tmpRoot,
            cloudAccount!.Id.ToString() ?? string.Empty,
            request.StorageName));
        // The storage name and the file name come from the form; neither may lead out of tmp.
        if (!tmpFilesDirectoryPath.StartsWith(Path.GetFullPath(tmpRoot) + Path.DirectorySeparatorChar))
            return BadRequest("Invalid storage name.");
        // CreateDirectory creates all missing levels, including the account-id folder, in one
        // call.
        if (!Directory.Exists(tmpFilesDirectoryPath))
            Directory.CreateDirectory(tmpFilesDirectoryPath);

        // GetFileName drops any directory part of the client's file name, so "a/b/c.txt" is saved
        // as "c.txt" inside the checked folder.
        var filePath = Path.Combine(tmpFilesDirectoryPath, Path.GetFileName(request.File.FileName));

        try
        {
            // FileMode.Create overwrites an earlier file with the same name in that folder. Two
            // uploads of one name to one storage therefore share a temp path.
            using (var stream = new FileStream(filePath, FileMode.Create))
            {
                await request.File.CopyToAsync(stream);
            }
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status499ClientClosedRequest, $"Error uploading file: {ex}");
        }

        // Equals the cleaned file name from above and becomes the object name, as in UploadObject.
        var objectName = Path.GetFileName(filePath);

        // Pass the actual filename to the UploadFileRequest
        var uploadRequest = new UploadFileRequest
        {
            CloudAccount = cloudAccount,
            LocalFilePath = filePath,
            StorageName = request.StorageName,
            UploadPath = request.UploadPath,
            Id = request.Id,
            Name = objectName
        };

        // deleteFile true hands the temp file to the service for removal after the upload. The
        // client already has its 200, and any failure is written only to standard error here.
        _ = Task.Run(async () =>
        {
            try
            {
                await _cloudService.UploadObject(uploadRequest, CancellationToken.None, deleteFile: true);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[{DateTime.Now}] Error uploading object: {ex}");
            }
        });

        // No id is returned, so this upload cannot be followed or cancelled through the transfer
        // endpoints.
        return Ok();
    }

    /// <summary>
    /// Storage and bucket management goes to IAgentCloudAccountService. The argument order varies:
    /// token comes first for these calls, but storageTier comes before the token for the usage
    /// calls further down.
    /// </summary>
    [HttpPost("add_storage")]
    public async Task<ActionResult<CloudAccount>> AddStorage([FromBody] AddStorageRequest request, [FromQuery] string? token, CancellationToken cancellationToken = default)
    {
        var result = await _cloudAccountService.AddStorage(token, request, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Returns the service's boolean through Ok, so the HTTP status is 200 whatever the result.
    /// </summary>
    [HttpDelete("delete_storage")]
    public async Task<ActionResult<bool>> DeleteStorage(Guid id, string? token, CancellationToken cancellationToken = default)
    {
        var result = await _cloudAccountService.DeleteStorage(token, id, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// The generic bucket calls take only a bucket name from the query string; the service decides
    /// which account it belongs to. The IDrive variants below also take cloudAccountId.
    /// </summary>
    [HttpPost("create_bucket")]
    public async Task<ActionResult> CreateBucket([FromQuery] string bucketName, [FromQuery] string? token, CancellationToken cancellationToken = default)
    {
        await _cloudAccountService.CreateBucket(token, bucketName, cancellationToken);
        return Ok();
    }

    [HttpDelete("delete_bucket")]
    public async Task<ActionResult> DeleteBucket([FromQuery] string bucketName, [FromQuery] string? token, CancellationToken cancellationToken = default)
    {
        await _cloudAccountService.DeleteBucket(token, bucketName, cancellationToken);
        return Ok();
    }

    /// <summary>
    /// Bucket information and cloud information (below) are returned as the service builds them.
    /// </summary>
    [HttpGet("get_bucket_info")]
    public async Task<ActionResult<BucketInfoResponse>> GetBucketInfo([FromQuery] string bucketName, [FromQuery] string? token, CancellationToken cancellationToken = default)
    {
        var result = await _cloudAccountService.GetBucketInfo(token, bucketName, cancellationToken);
        return Ok(result);
    }

    [HttpGet("get_cloud_info")]
    public async Task<ActionResult<CloudInfoResponse>> GetCloudInfo([FromQuery] string? token, CancellationToken cancellationToken = default)
    {
        var result = await _cloudAccountService.GetCloudInfoResponse(token, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// IDrive storage creation takes its own request type; the created account comes back in the
    /// body.
    /// </summary>
    [HttpPost("idrive_add_storage")]
    public async Task<ActionResult<CloudAccount>> IDriveAddStorage([FromBody] CreateIDriveStorageRequest request, [FromQuery] string? token, CancellationToken cancellationToken = default)
    {
        var result = await _cloudAccountService.IDriveAddStorage(token, request, cancellationToken);
        return Ok(result);
    }

    [HttpDelete("idrive_delete_storage")]
    public async Task<ActionResult<bool>> IDriveDeleteStorage(Guid id, string? token, CancellationToken cancellationToken = default)
    {
        var result = await _cloudAccountService.IDriveDeleteStorage(token, id, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// The IDrive bucket calls pass the token, account id and bucket name in that order.
    /// </summary>
    [HttpPost("idrive_create_bucket")]
    public async Task<ActionResult> IDriveCreateBucket([FromQuery] string bucketName, [FromQuery] Guid cloudAccountId, [FromQuery] string? token, CancellationToken cancellationToken = default)
    {
        await _cloudAccountService.IDriveCreateBucket(token, cloudAccountId, bucketName, cancellationToken);
        return Ok();
    }

    [HttpDelete("idrive_delete_bucket")]
    public async Task<ActionResult> IDriveDeleteBucket([FromQuery] string bucketName, [FromQuery] Guid cloudAccountId, [FromQuery] string? token, CancellationToken cancellationToken = default)
    {
        await _cloudAccountService.IDriveDeleteBucket(token, cloudAccountId, bucketName, cancellationToken);
        return Ok();
    }

    /// <summary>
    /// Regions come from the service using only the token.
    /// </summary>
    [HttpGet("idrive_regions")]
    public async Task<ActionResult<List<IDriveRegion>>> GetRegions(string? token, CancellationToken cancellationToken = default)
    {
        var result = await _cloudAccountService.IDriveRegions(token, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Each provider's sign-in works in two calls: the first returns an authorization URL as a
    /// string, and the callback posts the provider's reply and gets back the CloudAccount, or null,
    /// that the service returns. Dropbox, Box, OneDrive and Google Drive below all follow this
    /// pattern.
    /// </summary>
    [HttpPost("generate_dropbox_authorization_url")]
    public async Task<ActionResult<string>> GenerateDropboxAuthorizationUrl([FromBody] DropboxGenerateURLRequest request, [FromQuery] string? token, CancellationToken cancellationToken = default)
    {
        var result = await _cloudService.GenerateDropboxAuthorizationUrl(request, token, cancellationToken);
        return Ok(result);
    }

    [HttpPost("dropbox_authorization_callback")]
    public async Task<ActionResult<CloudAccount?>> DropboxAuthorizationCallback([FromBody] DropboxAuthorizationCallbackRequest request, [FromQuery] string? token, CancellationToken cancellationToken = default)
    {
        var result = await _cloudService.DropboxAuthorizationCallback(request, token, cancellationToken);
        return Ok(result);
    }

    [HttpPost("generate_box_authorization_url")]
    public async Task<ActionResult<string>> GenerateBoxAuthorizationUrl([FromBody] BoxGenerateURLRequest request, [FromQuery] string? token, CancellationToken cancellationToken = default)
    {
        var result = await _cloudService.GenerateBoxAuthorizationUrl(request, token, cancellationToken);
        return Ok(result);
    }

    [HttpPost("box_authorization_callback")]
    public async Task<ActionResult<CloudAccount?>> BoxAuthorizationCallback([FromBody] BoxAuthorizationCallbackRequest request, [FromQuery] string? token, CancellationToken cancellationToken = default)
    {
        var result = await _cloudService.BoxAuthorizationCallback(request, token, cancellationToken);
        return Ok(result);
    }

    [HttpPost("generate_onedrive_authorization_url")]
    public async Task<ActionResult<string>> GenerateOneDriveAuthorizationUrl([FromBody] OneDriveGenerateURLRequest request, [FromQuery] string? token, CancellationToken cancellationToken = default)
    {
        var result = await _cloudService.GenerateOneDriveAuthorizationUrl(request, token, cancellationToken);
        return Ok(result);
    }

    [HttpPost("onedrive_authorization_callback")]
    public async Task<ActionResult<CloudAccount?>> OneDriveAuthorizationCallback([FromBody] OneDriveAuthorizationCallbackRequest request, [FromQuery] string? token, CancellationToken cancellationToken = default)
    {
        var result = await _cloudService.OneDriveAuthorizationCallback(request, token, cancellationToken);
        return Ok(result);
    }

    [HttpPost("generate_googledrive_authorization_url")]
    public async Task<ActionResult<string>> GenerateGoogleDriveAuthorizationUrl([FromBody] GoogleDriveGenerateURLRequest request, [FromQuery] string? token, CancellationToken cancellationToken = default)
    {
        var result = await _cloudService.GenerateGoogleDriveAuthorizationUrl(request, token, cancellationToken);
        return Ok(result);
    }

    [HttpPost("googledrive_authorization_callback")]
    public async Task<ActionResult<CloudAccount?>> GoogleDriveAuthorizationCallback([FromBody] GoogleDriveAuthorizationCallbackRequest request, [FromQuery] string? token, CancellationToken cancellationToken = default)
    {
        var result = await _cloudService.GoogleDriveAuthorizationCallback(request, token, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// storageTier is Standard when the query omits it. The daily and total usage values come back
    /// as doubles, unchanged.
    /// </summary>
    [HttpGet("idrive_get_daily_usage")]
    public async Task<ActionResult<double>> GetIdriveDailyUsage(string? token, StorageTier storageTier = StorageTier.Standard, CancellationToken cancellationToken = default)
    {
        var result = await _cloudAccountService.GetIdriveDailyUsage(storageTier, token, cancellationToken);
        return Ok(result);
    }

    [HttpGet("idrive_get_usage")]
    public async Task<ActionResult<double>> GetIdriveUsage(string? token, StorageTier storageTier = StorageTier.Standard, CancellationToken cancellationToken = default)
    {
        var result = await _cloudAccountService.GetIdriveUsage(storageTier, token, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Validates the request, stores a "pending" entry and records history, then copies one object
    /// from a source server to a target server in the background with its own cancellation source.
    /// It replies 202 with the id. When the copy ends, the background task maps the entry's final
    /// state into the history record.
    /// </summary>
    [HttpPost("server_transfer/initiate")]
    public async Task<ActionResult<FastrServerTransferResponse>> InitiateServerTransfer([FromBody] FastrServerTransferRequest request, [FromQuery] string? token, CancellationToken cancellationToken = default)
    {
        try
        {
            // Whitespace-only values count as missing. The account ids are not required and may
            // reach the history record as null.
            if (string.IsNullOrWhiteSpace(request.SourceServerUrl) ||
                string.IsNullOrWhiteSpace(request.SourceBucket) ||
                string.IsNullOrWhiteSpace(request.SourcePath) ||
                string.IsNullOrWhiteSpace(request.TargetServerUrl) ||
                string.IsNullOrWhiteSpace(request.TargetBucket) ||
                string.IsNullOrWhiteSpace(request.TargetPath))
            {
                return BadRequest(new { Error = "All transfer parameters are required" });
            }

            // EndTime starts at DateTime.MinValue, which the speed calculation and the P2P status
            // responses read as "not ended".
            var transferId = Guid.NewGuid().ToString();
            
            // Create transfer status
            var transferStatus = new FastrServerTransferStatus
            {
                TransferId = transferId,
                Status = "pending",
                BytesTransferred = 0,
                TotalBytes = 0,
                Progress = 0,
                StartTime = DateTime.UtcNow,
                EndTime = DateTime.MinValue,
                ErrorMessage = string.Empty,
                // Add server-to-server transfer information
                SourceServerUrl = request.SourceServerUrl,
                SourceBucket = request.SourceBucket,
                SourcePath = request.SourcePath,
                TargetServerUrl = request.TargetServerUrl,
                TargetBucket = request.TargetBucket,
                TargetPath = request.TargetPath
            };

            // Stored before the awaited history call, so the id can be queried from this point on
            // even if recording is slow.
            lock (_transferLock)
            {
                _activeTransfers[transferId] = transferStatus;
            }

            // Record start of server transfer in Desktop backend
            var resolvedToken =
                token ?? _desktopAgentApp?.User.JWTToken;

            // Both providers are fixed to LocalP2p and the direction to Upload, whatever the
            // servers are. totalSize is 0 because the size is learned later from the HEAD
            // response.
            var transferHistory = await RecordTransferHistoryAsync(
                resolvedToken,
                origin: TransferHistoryOrigin.Server,
                direction: TransferHistoryDirection.Upload,
                status: TransferStatus.InProgress,
                sourceCloudAccountId: request.SourceAccountId,
                sourceCloudProvider: CloudProvider.LocalP2p,
                sourceBucket: request.SourceBucket,
                sourcePath: request.SourcePath,
                destinationCloudAccountId: request.TargetAccountId,
                destinationCloudProvider: CloudProvider.LocalP2p,
                destinationBucket: request.TargetBucket,
                destinationPath: request.TargetPath,
                totalSize: 0,
                name: Path.GetFileName(request.SourcePath));

            // Start background transfer; DELETE server_transfer/{id} cancels it through this source
            var transferCts = new CancellationTokenSource();
            // The source is not linked to the request's token, so the copy continues after the 202
            // response. CancelServerTransfer cancels it through GlobalClientTransferManager under
            // this id.
            GlobalClientTransferManager.RegisterTransfer(transferId, transferCts);
            // Given CancellationToken.None, so the task is always scheduled.
            // ExecuteServerTransferAsync records its own failures in the entry instead of
            // throwing.
            _ = Task.Run(async () =>
            {
                await ExecuteServerTransferAsync(transferId, request, transferCts.Token);
                // The manager is released whatever the outcome, before the entry is read for the
                // history update.
                GlobalClientTransferManager.CompleteTransfer(transferId);

                // After completion or failure/cancellation, update history
                FastrServerTransferStatus? status;
                // The entry is read under the lock. It is null only if ExecuteServerTransferAsync
                // found no entry and returned early, in which case no history update happens.
                lock (_transferLock)
                {
                    _activeTransfers.TryGetValue(transferId, out status);
                }

                if (status is not null)
                {
                    // Anything other than "completed" or "cancelled" counts as Failed;
                    // ExecuteServerTransferAsync leaves "failed" in that case.
                    TransferStatus finalStatus = status.Status switch
                    {
                        "completed" => TransferStatus.Completed,
                        "cancelled" => TransferStatus.Cancelled,
                        _ => TransferStatus.Failed
                    };

                    // Speed example: 50,000,000 bytes with an EndTime 20 s after StartTime gives
                    // 2,500,000 bytes/s, and under one second the divisor is clamped to 1. With
                    // TotalBytes 0 or no EndTime, 0 is passed, and UpdateTransferHistoryAsync
                    // derives a speed only for Completed. failedObjects stays 0 even on failure.
                    await UpdateTransferHistoryAsync(
                        resolvedToken,
                        transferHistory,
                        finalStatus,
                        transferredSize: status.BytesTransferred,
                        transferredObjects: finalStatus == TransferStatus.Completed ? 1 : 0,
                        failedObjects: 0,
                        averageSpeed: status.TotalBytes > 0 && status.EndTime != DateTime.MinValue
                            ? status.BytesTransferred / Math.Max(1, (status.EndTime - status.StartTime).TotalSeconds)
                            : 0.0,
                        errorMessage: status.ErrorMessage);
                }
            }, CancellationToken.None);

            // 202 Accepted: the client has to poll server_transfer/{id}/status for the outcome.
            return Accepted(new FastrServerTransferResponse
            {
                TransferId = transferId,
                Message = "Server transfer initiated",
                Status = "pending"
            });
        }
        catch (Exception ex)
        {
            // Errors inside the background task never reach this catch; they show up only in the
            // status entry and the history.
            return StatusCode(StatusCodes.Status500InternalServerError, new { Error = "Error initiating server transfer", Details = ex.Message });
        }
    }

    /// <summary>
    /// Looks up any entry by id, not only server transfers. The object returned is the live shared
    /// instance, and it is serialized after the lock is released.
    /// </summary>
    [HttpGet("server_transfer/{transferId}/status")]
    public ActionResult<FastrServerTransferStatus> GetServerTransferStatus(string transferId)
    {
        try
        {
            lock (_transferLock)
            {
                if (_activeTransfers.TryGetValue(transferId, out var status))
                {
                    return Ok(status);
                }
            }

            return NotFound(new { Error = "Transfer not found" });
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new { Error = "Error getting transfer status", Details = ex.Message });
        }
    }

    /// <summary>
    /// Cancels only entries in "running" or "pending". The entry is marked cancelled at once under
    /// the lock, so the status endpoint shows "cancelled" before the copy loop stops.
    /// ExecuteServerTransferAsync writes "cancelled" again when the token fires.
    /// </summary>
    [HttpDelete("server_transfer/{transferId}")]
    public ActionResult CancelServerTransfer(string transferId)
    {
        try
        {
            lock (_transferLock)
            {
                if (_activeTransfers.TryGetValue(transferId, out var status))
                {
                    if (status.Status == "running" || status.Status == "pending")
                    {
                        // The boolean result from the manager is ignored; the entry is marked
                        // cancelled either way.
                        GlobalClientTransferManager.CancelTransfer(transferId);
                        status.Status = "cancelled";
                        status.EndTime = DateTime.UtcNow;
                        status.ErrorMessage = "Transfer cancelled by user";
                        
                        return Ok(new { Message = "Transfer cancelled successfully" });
                    }
                    else
                    {
                        // "completed", "failed" and "cancelled" entries get 400, and so do entries
                        // from other endpoints in states such as "initiating" or "paused".
                        return BadRequest(new { Error = "Transfer cannot be cancelled in current state" });
                    }
                }
            }

            return NotFound(new { Error = "Transfer not found" });
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new { Error = "Error cancelling transfer", Details = ex.Message });
        }
    }

    /// <summary>
    /// Returns every entry in the shared dictionary, including upload, download and P2P entries and
    /// ones that ended long ago, since this class never removes entries. ToArray copies the set
    /// under the lock, but the elements are the same live objects.
    /// </summary>
    [HttpGet("server_transfer/all")]
    public ActionResult<IEnumerable<FastrServerTransferStatus>> GetAllServerTransfers()
    {
        try
        {
            lock (_transferLock)
            {
                return Ok(_activeTransfers.Values.ToArray());
            }
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new { Error = "Error getting transfers", Details = ex.Message });
        }
    }

    /// <summary>
    /// Copies one object between two servers in three HTTP steps: a HEAD for the length, a streamed
    /// GET read in 8 MiB pieces into memory, then one PUT of the buffered bytes. Progress, errors
    /// and the final state are written into the shared status entry. Nothing is thrown to the
    /// caller.
    /// </summary>
    private async Task ExecuteServerTransferAsync(string transferId, FastrServerTransferRequest request, CancellationToken cancellationToken)
    {
        FastrServerTransferStatus? status;
        
        lock (_transferLock)
        {
            // If the id is missing, the method returns without touching anything; the caller then
            // finds no entry and skips the history update.
            if (!_activeTransfers.TryGetValue(transferId, out status))
                return;
        }
        
        try
        {
            // status is the object held in the dictionary, so fields written here are visible to
            // readers straight away; UpdateTransferStatus re-stores the same reference under the
            // lock.
            status.Status = "running";
            UpdateTransferStatus(transferId, status);

            // Ignore SSL certificate errors for peer-to-peer connections
            using var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (sender, certificate, chain, sslPolicyErrors) => 
                {
                    // Accept all certificates for local peer-to-peer connections
                    return true;
                }
            };
            // One HttpClient per transfer, disposed with its handler when the method exits.
            using var httpClient = new HttpClient(handler);
            // This is HttpClient's per-request timeout, so the HEAD, GET and PUT each get 30
            // minutes of their own.
            httpClient.Timeout = TimeSpan.FromMinutes(30); // Set appropriate timeout

            // First, get file info from source
            var sourceUrl = $"{request.SourceServerUrl.TrimEnd('/')}/api/{request.SourceBucket}/{request.SourcePath.TrimStart('/')}";
            // sourceUrl joins the base, "api", bucket and path with single slashes: base "B/",
            // bucket "media" and path "/clips/a.mp4" give "B/api/media/clips/a.mp4". A failed HEAD
            // stops the transfer before any data moves, and the entry ends "failed" with the
            // status code in ErrorMessage.
            var headResponse = await httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Head, sourceUrl), cancellationToken);
            
            if (!headResponse.IsSuccessStatusCode)
            {
                throw new Exception($"Failed to get file info from source server: {headResponse.StatusCode} - {headResponse.ReasonPhrase}");
            }

            // A missing Content-Length gives 0. TotalBytes then stays 0, progress is reported as 0
            // throughout, and the history speed is not computed.
            var contentLength = headResponse.Content.Headers.ContentLength ?? 0;
            status.TotalBytes = contentLength;
            UpdateTransferStatus(transferId, status);

            // Download from source server
            var downloadResponse = await httpClient.GetAsync(sourceUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // ResponseHeadersRead lets this check run and the body be read as a stream, instead of
            // HttpClient buffering the whole body first.
            if (!downloadResponse.IsSuccessStatusCode)
            {
                throw new Exception($"Failed to download from source server: {downloadResponse.StatusCode} - {downloadResponse.ReasonPhrase}");
            }

            // Upload to target server
            var targetUrl = $"{request.TargetServerUrl.TrimEnd('/')}/api/{request.TargetBucket}/{request.TargetPath.TrimStart('/')}";
            
            // The source body is read directly from the network stream and disposed when the
            // method exits.
            using var sourceStream = await downloadResponse.Content.ReadAsStreamAsync(cancellationToken);
            
            // Each read takes up to 8,388,608 bytes. Progress and cancellation are updated once
            // per read, so they move in steps of at most that size.
            const int bufferSize = 8 * 1024 * 1024; // 8MB buffer
            var buffer = new byte[bufferSize];
            long totalBytesTransferred = 0;
            
            // Create upload request to target server
            using var targetRequest = new HttpRequestMessage(HttpMethod.Put, targetUrl);
            
            // Buffer the upload in memory
            using var uploadStream = new MemoryStream();
            
            int bytesRead;
            // The whole object builds up in uploadStream before the PUT starts, so memory use
            // grows with the file size. BytesTransferred counts bytes downloaded, and reaches the
            // full size before any byte is sent to the target.
            while ((bytesRead = await sourceStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                await uploadStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                totalBytesTransferred += bytesRead;
                
                // Update progress
                status.BytesTransferred = totalBytesTransferred;
                // The calculation uses long integer arithmetic: 3,000,000 of 8,000,000 bytes gives
                // 300,000,000 / 8,000,000 = 37. When the length is unknown, it stays 0.
                status.Progress = contentLength > 0 ? (int)(totalBytesTransferred * 100 / contentLength) : 0;
                UpdateTransferStatus(transferId, status);
                
                // Check for cancellation
                cancellationToken.ThrowIfCancellationRequested();
            }
            
            // Reset stream position and set content
            uploadStream.Seek(0, SeekOrigin.Begin);
            // The stream is rewound first because StreamContent sends from the current position,
            // which is the end after the loop.
            targetRequest.Content = new StreamContent(uploadStream);
            
            // The source's content type is passed on; application/octet-stream is used when the
            // source sent none.
            var contentType = downloadResponse.Content.Headers.ContentType?.ToString() ?? "application/octet-stream";
            targetRequest.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
            
            var uploadResponse = await httpClient.SendAsync(targetRequest, cancellationToken);
            // A failed PUT ends as "failed" with its status code. The progress fields keep the
            // download totals.
            if (!uploadResponse.IsSuccessStatusCode)
            {
                throw new Exception($"Failed to upload to target server: {uploadResponse.StatusCode} - {uploadResponse.ReasonPhrase}");
            }
            
            // Only a successful PUT reaches "completed"; EndTime and Progress 100 are set with it.
            status.Status = "completed";
            status.EndTime = DateTime.UtcNow;
            status.Progress = 100;
            UpdateTransferStatus(transferId, status);
        }
        catch (OperationCanceledException)
        {
            // Recorded for the token fired by CancelServerTransfer and for any other
            // OperationCanceledException, including the TaskCanceledException that HttpClient
            // throws.
            status.Status = "cancelled";
            status.EndTime = DateTime.UtcNow;
            status.ErrorMessage = "Transfer was cancelled";
            UpdateTransferStatus(transferId, status);
        }
        catch (Exception ex)
        {
            // "failed" with the exception message covers the HTTP errors thrown above as well as
            // network and stream failures.
            status.Status = "failed";
            status.EndTime = DateTime.UtcNow;
            status.ErrorMessage = ex.Message;
            UpdateTransferStatus(transferId, status);
        }
    }

    /// <summary>
    /// Re-stores the entry under the lock. Every caller passes the object already held under that
    /// id, so the dictionary entry itself does not change. The lock is re-entrant, so
    /// GetP2PTransferStatus can call this while already holding it.
    /// </summary>
    private void UpdateTransferStatus(string transferId, FastrServerTransferStatus status)
    {
        lock (_transferLock)
        {
            _activeTransfers[transferId] = status;
        }
    }
    
    // Transfer status tracking
    private static readonly Dictionary<string, FastrServerTransferStatus> _activeTransfers = new();
    /// <summary>
    /// Static, so the dictionary and this lock are shared by every controller instance (ASP.NET
    /// Core creates one per request) and outlive the request that started a transfer. Ids are GUID
    /// strings from every kind of transfer, in one key space. Lookups and inserts take this lock,
    /// and this class never removes entries.
    /// </summary>
    private static readonly object _transferLock = new();

    // P2P Transfer endpoints with global transfer management
    [HttpPost("p2p_transfer/initiate")]
    public async Task<ActionResult<LocalHttpProviderService.P2PTransferResponse>> InitiateP2PTransfer([FromBody] P2PTransferRequestWithAccount request, [FromQuery] string? token, CancellationToken cancellationToken = default)
    {
        // Starts a P2P copy carried out by a source server. It validates the request, stores an
        // "initiating" entry, registers it with GlobalP2PTransferManager and records history, then
        // replies 200 with the local id. A background task then asks the source server to start,
        // polls it to the end and writes the outcome to history. The source server's own id is
        // later stored in Metadata["ServerTransferId"].
        try
        {
            // TargetAccount is optional; when it is absent, the history destination account and
            // provider are null.
            if (request.SourceAccount == null || 
                string.IsNullOrWhiteSpace(request.SourceBucket) ||
                string.IsNullOrWhiteSpace(request.SourcePath) ||
                string.IsNullOrWhiteSpace(request.TargetServerUrl) ||
                string.IsNullOrWhiteSpace(request.TargetBucket) ||
                string.IsNullOrWhiteSpace(request.TargetPath))
            {
                return BadRequest(new { Error = "All transfer parameters including source account are required" });
            }

            // This local id is the one clients use; it differs from the id the source server will
            // assign.
            var transferId = Guid.NewGuid().ToString();
            
            // Create initial transfer status
            var transferStatus = new FastrServerTransferStatus
            {
                TransferId = transferId,
                Status = "initiating",
                BytesTransferred = 0,
                TotalBytes = 0,
                Progress = 0,
                StartTime = DateTime.UtcNow,
                SourceServerUrl = request.SourceAccount.ServiceUrl,
                SourceBucket = request.SourceBucket,
                SourcePath = request.SourcePath,
                TargetServerUrl = request.TargetServerUrl,
                TargetBucket = request.TargetBucket,
                TargetPath = request.TargetPath,
                SourceAccountId = request.SourceAccount.Id,
                SourceAccountType = request.SourceAccount.CloudType,
                SourceAccountServiceUrl = request.SourceAccount.ServiceUrl,
                SourceAccountAccessKey = request.SourceAccount.AccessKey,
                SourceAccountSecretKey = request.SourceAccount.SecretKey
            };

            // Stored before the history call and before the task, so status and cancel calls can
            // find the id at once.
            lock (_transferLock)
            {
                _activeTransfers[transferId] = transferStatus;
            }

            // Register with global transfer manager
            GlobalP2PTransferManager.RegisterTransfer(transferId, transferStatus);

            // Record server-to-server transfer in Desktop backend history
            var resolvedToken =
                token ?? _desktopAgentApp?.User.JWTToken;

            // Recorded before the task starts so the task can capture the returned record. A null
            // return, from a missing token or a backend failure, turns off the final history
            // update.
            var transferHistory = await RecordTransferHistoryAsync(
                resolvedToken,
                origin: TransferHistoryOrigin.Server,
                direction: TransferHistoryDirection.Upload,
                status: TransferStatus.InProgress,
                sourceCloudAccountId: request.SourceAccount.Id,
                sourceCloudProvider: request.SourceAccount.CloudType,
                sourceBucket: request.SourceBucket,
                sourcePath: request.SourcePath,
                destinationCloudAccountId: request.TargetAccount?.Id,
                destinationCloudProvider: request.TargetAccount?.CloudType,
                destinationBucket: request.TargetBucket,
                destinationPath: request.TargetPath,
                totalSize: 0,
                name: Path.GetFileName(request.SourcePath));

            // Send initial notification that transfer was created - ensures UI shows transfer immediately
            // This runs in background and doesn't block the response
            var loggerFactory = this._loggerFactory;
            // Copied into locals so the static helpers get them as arguments instead of reading
            // controller fields from the background task.
            var notificationWebSocketGroup = this._notificationWebSocketGroup;
            // No cancellation token is given; the transfer ends through server-reported states, or
            // through CancelP2PTransfer marking the entry and asking the server to stop.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Sent first, so the UI learns of the transfer with status "initiating" before
                    // the source server is contacted.
                    await SendInitialTransferProgressNotificationSafe(transferId, transferStatus, notificationWebSocketGroup, loggerFactory);
                    
                    // Start background transfer with proper error handling
                    await ExecuteP2PTransferAsyncSafe(transferId, request, CancellationToken.None, loggerFactory, notificationWebSocketGroup);

                    // After completion/failure update history
                    FastrServerTransferStatus? status;
                    // The helper returns once monitoring stops, after a failure, or at once if the
                    // entry was cancelled before it started. In each case the entry holds the last
                    // known status.
                    lock (_transferLock)
                    {
                        _activeTransfers.TryGetValue(transferId, out status);
                    }

                    // History is updated only when the entry, the inserted record and a token all
                    // exist; otherwise the result stays only in the entry.
                    if (status is not null && transferHistory != null && !string.IsNullOrEmpty(resolvedToken))
                    {
                        // "completed" and "cancelled" map to their own values; anything else
                        // counts as Failed.
                        var status_ = status.Status switch
                        {
                            "completed" => TransferStatus.Completed,
                            "cancelled" => TransferStatus.Cancelled,
                            _ => TransferStatus.Failed
                        };

                        transferHistory.TransferStatus = status_;
                        transferHistory.TransferredSize = status.BytesTransferred;
                        // TotalSize is overwritten with the total the server reported, because the
                        // record was inserted with 0.
                        transferHistory.TotalSize = status.TotalBytes;
                        transferHistory.TransferredObjects = status_ == TransferStatus.Completed ? 1 : 0;
                        transferHistory.ErrorMessage = status.ErrorMessage;
                        if (status_ is TransferStatus.Completed or TransferStatus.Cancelled or TransferStatus.Failed)
                        {
                            transferHistory.EndDate = DateTime.UtcNow;
                        }

                        // Speed example: 30,000,000 bytes over 12 s gives 2,500,000 bytes/s, and
                        // under one second the divisor is clamped to 1. With TotalBytes 0 or no
                        // EndTime, AverageSpeed is left unchanged.
                        if (status.TotalBytes > 0 && status.EndTime != DateTime.MinValue)
                        {
                            var duration = Math.Max(1.0, (status.EndTime - status.StartTime).TotalSeconds);
                            transferHistory.AverageSpeed = status.BytesTransferred / duration;
                        }

                        try
                        {
                            // Written directly through the history service instead of
                            // UpdateTransferHistoryAsync, so FailedObjects is not set on this
                            // path.
                            await _transferHistoryService.UpdateStatus(transferHistory, resolvedToken);
                        }
                        catch
                        {
                            // Don't let history update failure crash the task
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches anything that escapes the steps above. Logging is wrapped as well,
                    // so if the logger factory fails the error goes to standard error.
                    try
                    {
                        var logger = loggerFactory?.CreateLogger<CloudController>();
                        logger?.LogError(ex, "Background P2P transfer task failed for TransferId: {TransferId}", transferId);
                    }
                    catch
                    {
                        // Even logging failed, just write to console
                        Console.Error.WriteLine($"[CRITICAL] Background P2P transfer failed for {transferId}: {ex}");
                    }
                    
                    // Try to update transfer status to failed
                    if (transferHistory != null && !string.IsNullOrEmpty(resolvedToken))
                    {
                        // Only the status, message and end date are set; the transferred counts
                        // keep their earlier values.
                        transferHistory.TransferStatus = TransferStatus.Failed;
                        transferHistory.ErrorMessage = ex.Message;
                        transferHistory.EndDate = DateTime.UtcNow;
                        try
                        {
                            await _transferHistoryService.UpdateStatus(transferHistory, resolvedToken);
                        }
                        catch
                        {
                            // Ignore history update failures
                        }
                    }
                }
            });

            // Returned after the history insert but without contacting the source server, so a
            // wrong source address shows up later only as status "failed".
            return Ok(new LocalHttpProviderService.P2PTransferResponse
            {
                TransferId = transferId,
                Message = "P2P transfer initiated successfully"
            });
        }
        catch (Exception ex)
        {
            // Reached only by failures before the background task starts, such as during
            // validation, registration or the history call.
            return StatusCode(StatusCodes.Status500InternalServerError, new { Error = "Error initiating P2P transfer", Details = ex.Message });
        }
    }

    /// <summary>
    /// Answers from the source server when it can and falls back to the local entry. Entries with
    /// both SourceServerUrl and SourceAccountId, as made by p2p_transfer/initiate, are refreshed by
    /// a live query. Upload and download entries set SourceAccountServiceUrl but not
    /// SourceServerUrl, so they get the local copy.
    /// </summary>
    [HttpGet("p2p_transfer/{transferId}/status")]
    public async Task<ActionResult<LocalHttpProviderService.P2PTransferStatusResponse>> GetP2PTransferStatus(string transferId)
    {
        try
        {
            // Get local status first
            FastrServerTransferStatus? localStatus = null;
            lock (_transferLock)
            {
                _activeTransfers.TryGetValue(transferId, out localStatus);
            }

            if (localStatus == null)
            {
                return NotFound(new { Error = "Transfer not found" });
            }

            // Try to get updated status from source server if available
            if (!string.IsNullOrEmpty(localStatus.SourceServerUrl) && localStatus.SourceAccountId.HasValue)
            {
                // A new provider is built on each query from the stored URL and keys. The account
                // type defaults to LocalHttp and missing keys become empty strings.
                try
                {
                    // Create a CloudAccount object from the stored account information
                    var sourceAccount = new CloudAccount
                    {
                        Id = localStatus.SourceAccountId.Value,
                        CloudType = localStatus.SourceAccountType ?? CloudProvider.LocalHttp,
                        ServiceUrl = localStatus.SourceAccountServiceUrl,
                        AccessKey = localStatus.SourceAccountAccessKey ?? string.Empty,
                        SecretKey = localStatus.SourceAccountSecretKey ?? string.Empty
                    };

                    var providerService = new LocalHttpProviderService(new LocalHttpProviderServiceOptions
                    {
                        ServerBaseAddress = localStatus.SourceServerUrl,
                        UserAgent = "TorraRix-P2P-Client"
                    }, null, _loggerFactory);

                    // Uses the server's id once the background task has stored it; before that,
                    // the local id is sent instead.
                    var serverTransferId = localStatus.Metadata.TryGetValue("ServerTransferId", out var sid) ? sid : transferId;
                    var serverStatus = await providerService.GetPeerToPeerTransferStatusAsync(sourceAccount, serverTransferId);

                    // Update local status with server status
                    if (serverStatus != null)
                    {
                        // The entry is re-read under the lock before copying. UpdateTransferStatus
                        // takes the same lock again, which Monitor allows.
                        lock (_transferLock)
                        {
                            if (_activeTransfers.TryGetValue(transferId, out var currentStatus))
                            {
                                // The server's status string is copied as it is, so any value it
                                // uses, "paused" for example, becomes the local status.
                                currentStatus.Status = serverStatus.Status;
                                currentStatus.Progress = serverStatus.ProgressPercentage;
                                currentStatus.BytesTransferred = serverStatus.TransferredBytes;
                                currentStatus.TotalBytes = serverStatus.TotalBytes;
                                if (serverStatus.EndTime.HasValue)
                                {
                                    currentStatus.EndTime = serverStatus.EndTime.Value;
                                }
                                if (!string.IsNullOrEmpty(serverStatus.ErrorMessage))
                                {
                                    currentStatus.ErrorMessage = serverStatus.ErrorMessage;
                                }
                                
                                // Update the global manager
                                UpdateTransferStatus(transferId, currentStatus);
                            }
                        }
                        
                        // The server's response object is returned unchanged, so its TransferId
                        // and paths are whatever the server reports.
                        return Ok(serverStatus);
                    }
                }
                catch (Exception ex)
                {
                    // If we can't get server status, return local status converted to response format
                    // Update local status with error information
                    localStatus.ErrorMessage = $"Could not get server status: {ex.Message}";
                }
            }

            // Convert FastrServerTransferStatus to P2PTransferStatusResponse for consistent response format
            var responseToReturn = new LocalHttpProviderService.P2PTransferStatusResponse
            {
                TransferId = localStatus.TransferId,
                Status = localStatus.Status,
                TotalBytes = localStatus.TotalBytes,
                TransferredBytes = localStatus.BytesTransferred,
                ProgressPercentage = localStatus.Progress,
                StartTime = localStatus.StartTime,
                EndTime = localStatus.EndTime != DateTime.MinValue ? localStatus.EndTime : null,
                ErrorMessage = localStatus.ErrorMessage,
                SourceBucket = localStatus.SourceBucket,
                SourcePath = localStatus.SourcePath,
                TargetServerUrl = localStatus.TargetServerUrl,
                TargetBucket = localStatus.TargetBucket,
                TargetPath = localStatus.TargetPath
            };

            // The local fallback sends an EndTime of DateTime.MinValue, the "not ended" marker, as
            // null. A failed server query leaves its message in ErrorMessage.
            return Ok(responseToReturn);
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new { Error = "Error getting P2P transfer status", Details = ex.Message });
        }
    }

    /// <summary>
    /// Marks a P2P entry cancelled, asks the source server to cancel it, and notifies clients. It
    /// replies 200 even if the server could not be reached; CancelledOnServer reports whether the
    /// server accepted.
    /// </summary>
    [HttpPost("p2p_transfer/{transferId}/cancel")]
    public async Task<ActionResult<bool>> CancelP2PTransfer(string transferId)
    {
        try
        {
            // Get local status
            FastrServerTransferStatus? localStatus = null;
            lock (_transferLock)
            {
                _activeTransfers.TryGetValue(transferId, out localStatus);
            }

            if (localStatus == null)
            {
                return NotFound(new { Error = "Transfer not found" });
            }

            // Becomes true only if the source server accepted the cancel.
            bool cancelled = false;

            // Marked before the server is asked, so that a transfer the server is only now starting
            // sees the cancel once it has the server's id (ExecuteP2PTransferAsyncSafe).
            string serverTransferId;
            lock (_transferLock)
            {
                localStatus.Status = "cancelled";
                serverTransferId = localStatus.Metadata.TryGetValue("ServerTransferId", out var sid) ? sid : transferId;
            }

            // Try to cancel on source server if available
            if (!string.IsNullOrEmpty(localStatus.SourceServerUrl))
            {
                // Without a stored account id the server is not contacted at all, even when its
                // URL is known.
                if (localStatus.SourceAccountId.HasValue)
                {
                    try
                    {
                        var sourceAccount = new CloudAccount
                        {
                            Id = localStatus.SourceAccountId.Value,
                            CloudType = localStatus.SourceAccountType ?? CloudProvider.LocalHttp,
                            ServiceUrl = localStatus.SourceAccountServiceUrl,
                            AccessKey = localStatus.SourceAccountAccessKey,
                            SecretKey = localStatus.SourceAccountSecretKey
                        };

                        var providerService = new LocalHttpProviderService(new LocalHttpProviderServiceOptions
                        {
                            ServerBaseAddress = localStatus.SourceServerUrl,
                            UserAgent = "TorraRix-P2P-Client"
                        }, null, _loggerFactory);

                        // The server id comes from the locked read above; the local id is used if
                        // none was stored yet.
                        cancelled = await providerService.CancelPeerToPeerTransferAsync(sourceAccount, serverTransferId);
                    }
                    catch (Exception ex)
                    {
                        // A server failure is only logged, and the local cancel continues.
                        var logger = _loggerFactory.CreateLogger<CloudController>();
                        logger.LogWarning(ex, "Failed to cancel transfer on server, updating local status only");
                    }
                }
            }

            // Update local status - only cancel local part, don't stop sibling transfers
            // If target transfer is cancelled by server, the source will fail on next chunk upload
            localStatus.Status = "cancelled";
            // EndTime marks the local cancel even if the server is still running.
            localStatus.EndTime = DateTime.UtcNow;
            // An existing message, for example one left by a failed status query, is kept instead
            // of the default text.
            if (string.IsNullOrEmpty(localStatus.ErrorMessage))
            {
                localStatus.ErrorMessage = "Transfer cancelled by user";
            }

            // The notification carries the entry's last known bytes and progress with status
            // "cancelled".
            UpdateTransferStatus(transferId, localStatus);
            await SendTransferStatusNotification(transferId, "cancelled", localStatus.BytesTransferred,
                                                localStatus.TotalBytes, localStatus.Progress, "Transfer cancelled by user");

            // Success is reported whatever the server said; only CancelledOnServer shows the
            // server's answer.
            return Ok(new { Success = true, Message = "Transfer cancelled successfully", CancelledOnServer = cancelled });
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new { Error = "Error cancelling P2P transfer", Details = ex.Message });
        }
    }

    /// <summary>
    /// Returns every entry of every kind, like server_transfer/all, as a list copied under the
    /// lock. The elements are the live objects.
    /// </summary>
    [HttpGet("p2p_transfer/all")]
    public ActionResult<IEnumerable<FastrServerTransferStatus>> GetAllP2PTransfers()
    {
        try
        {
            lock (_transferLock)
            {
                return Ok(_activeTransfers.Values.ToList());
            }
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new { Error = "Error getting P2P transfers", Details = ex.Message });
        }
    }

    [HttpPost("p2p_transfer/{transferId}/pause")]
    public async Task<ActionResult<bool>> PauseP2PTransfer(string transferId)
    {
        try
        {
            // Get local status
            FastrServerTransferStatus? localStatus = null;
            lock (_transferLock)
            {
                _activeTransfers.TryGetValue(transferId, out localStatus);
            }

            if (localStatus == null)
            {
                return NotFound(new { Error = "Transfer not found" });
            }
            
            // Check current status
            if (localStatus.Status != "running" && localStatus.Status != "initiating")
            {
                // Only "running" and "initiating" can be paused. Just after the background task
                // starts, the entry reads "starting" or "initiated", so the request is refused
                // until a poll copies the server's "running" into it.
                return BadRequest(new { Error = "Transfer cannot be paused in current state: " + localStatus.Status });
            }

            // Stays false unless the server call below returns true; with no account id it is
            // never attempted.
            bool paused = false;
            // One logger serves every log line in this request.
            var logger = _loggerFactory.CreateLogger<CloudController>();

            // Get current server status before pause attempt
            var serverStatusBeforePause = await GetServerTransferStatus(localStatus, transferId);
            // The status read before the pause is only logged; it plays no part in the decision.
            logger.LogInformation("Pause attempt for transfer {TransferId} - Local status: {LocalStatus}, Server status: {ServerStatus}", 
                transferId, localStatus.Status, serverStatusBeforePause);

            // Try to pause on source server if available
            if (!string.IsNullOrEmpty(localStatus.SourceServerUrl))
            {
                if (localStatus.SourceAccountId.HasValue)
                {
                    try
                    {
                        var sourceAccount = new CloudAccount
                        {
                            Id = localStatus.SourceAccountId.Value,
                            CloudType = localStatus.SourceAccountType ?? CloudProvider.LocalHttp,
                            ServiceUrl = localStatus.SourceAccountServiceUrl,
                            AccessKey = localStatus.SourceAccountAccessKey,
                            SecretKey = localStatus.SourceAccountSecretKey
                        };

                        var providerService = new LocalHttpProviderService(new LocalHttpProviderServiceOptions
                        {
                            ServerBaseAddress = localStatus.SourceServerUrl,
                            UserAgent = "TorraRix-P2P-Client"
                        }, null, _loggerFactory);

                        var serverTransferId = localStatus.Metadata.TryGetValue("ServerTransferId", out var sid) ? sid : transferId;
                        logger.LogInformation("Attempting to pause transfer on server. Local ID: {LocalId}, Server ID: {ServerId}", 
                                             transferId, serverTransferId);
                        // The server is addressed by its own id when known, with the local id as
                        // fallback.
                        paused = await providerService.PausePeerToPeerTransferAsync(sourceAccount, serverTransferId);
                        logger.LogInformation("Server pause result: {Paused} for transfer {TransferId}", paused, transferId);

                        // Check server status after pause attempt
                        var serverStatusAfterPause = await GetServerTransferStatus(localStatus, transferId);
                        // The status read after the pause is logged too; the verification loop
                        // further down is what decides.
                        logger.LogInformation("Server status after pause attempt: {ServerStatus} for transfer {TransferId}", 
                                              serverStatusAfterPause, transferId);
                    }
                    catch (Exception ex)
                    {
                        // An exception from the server leaves paused false, which ends in the 400
                        // further down.
                        logger.LogError(ex, "Failed to pause transfer {TransferId} on server", transferId);
                        paused = false;
                    }
                }
            }

            // Always return failure if server pause didn't succeed
            if (paused || string.IsNullOrEmpty(localStatus.SourceServerUrl))
            {
                // If server pause succeeded or it's a local transfer, update local status
                if (!string.IsNullOrEmpty(localStatus.SourceServerUrl))
                {
                    // Server pause was attempted - verify server status with retries
                    string verifyServerStatus = "unknown";
                    // Up to three status checks 500 ms apart, with no wait after the last one: at
                    // most about one second of delay plus three round trips. The loop stops early
                    // on "paused".
                    const int maxRetries = 3;
                    const int retryDelay = 500;
                    
                    for (int retry = 0; retry < maxRetries; retry++)
                    {
                        verifyServerStatus = await GetServerTransferStatus(localStatus, transferId);
                        logger.LogInformation("Server status verification attempt {Retry}: {ServerStatus} for transfer {TransferId}", 
                                              retry + 1, verifyServerStatus, transferId);
                        
                        // Only "paused" stops the loop early; a "running" answer is re-checked
                        // until the attempts run out.
                        if (verifyServerStatus == "paused")
                        {
                            break; // Server confirmed paused
                        }
                        
                        // No delay follows the last attempt, so the final status is judged
                        // immediately.
                        if (retry < maxRetries - 1)
                        {
                            await Task.Delay(retryDelay);
                        }
                    }

                    // Check if server actually paused before updating local status
                    // Be more lenient - accept if server is paused OR if it's in a transitional state
                    if (paused && (verifyServerStatus == "paused" || verifyServerStatus == "running"))
                    {
                        // A server still reporting "running" after three checks is accepted too,
                        // as long as the pause call returned true. Any other value, such as
                        // "connection_error" from GetServerTransferStatus, leads to the 400 below.
                        lock (_transferLock)
                        {
                            localStatus.Status = "paused";
                            // Stored in round-trip "O" format so resume can parse it back as UTC.
                            // Resume also reads it as proof of an earlier pause.
                            localStatus.Metadata["PausedTime"] = DateTime.UtcNow.ToString("O");
                        }
                        
                        // Update global transfer manager
                        GlobalP2PTransferManager.UpdateTransferStatus(transferId, "paused");
                        // The entry was already changed under the lock; this re-stores it after
                        // GlobalP2PTransferManager has been told.
                        UpdateTransferStatus(transferId, localStatus);
                        logger.LogInformation("Local status updated to paused for transfer {TransferId} (server pause successful, status will sync)", transferId);
                        
                        // Send progress notification with proper status
                        await SendTransferStatusNotification(transferId, "paused", localStatus.BytesTransferred, 
                                                            localStatus.TotalBytes, localStatus.Progress, null);
                        
                        // The response includes the status found by verification, which may be
                        // "running".
                        return Ok(new { Success = true, Message = "Transfer paused successfully", PausedOnServer = paused, ServerStatus = verifyServerStatus });
                    }
                    else if (!paused)
                    {
                        logger.LogWarning("Server pause operation failed for transfer {TransferId}", transferId);
                        return BadRequest(new { Error = "Failed to pause transfer on server", PausedOnServer = false });
                    }
                    else
                    {
                        logger.LogWarning("Server pause operation returned success but server status is unexpected: {ServerStatus} for transfer {TransferId}",
                                        verifyServerStatus, transferId);
                        // The server accepted the pause but reported neither "paused" nor
                        // "running". The local entry keeps its old status.
                        return BadRequest(new { Error = "Server pause operation inconsistent. Server status: " + verifyServerStatus, PausedOnServer = false });
                    }
                }
                else
                {
                    // Local transfer - only update local status
                    lock (_transferLock)
                    {
                        // Reached when the entry has no SourceServerUrl, such as an upload or
                        // download entry. Only the entry and GlobalP2PTransferManager are updated;
                        // GlobalClientTransferManager is not called here.
                        localStatus.Status = "paused";
                        localStatus.Metadata["PausedTime"] = DateTime.UtcNow.ToString("O");
                    }
                    
                    // Update global transfer manager
                    GlobalP2PTransferManager.UpdateTransferStatus(transferId, "paused");
                    UpdateTransferStatus(transferId, localStatus);

                    // Local pauses succeed without any check against a running task.
                    return Ok(new { Success = true, Message = "Transfer paused successfully" });
                }
            }
            else
            {
                // The server URL is known, but the pause call returned false, threw an exception,
                // or could not be made because no account id was stored.
                return BadRequest(new { Error = "Failed to pause transfer on server", PausedOnServer = false });
            }
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new { Error = "Error pausing P2P transfer", Details = ex.Message });
        }
    }

    /// <summary>
    /// Resumes a paused P2P entry on its source server after checking that either side reports a
    /// pause. On success it polls for confirmation, sets the entry back to "running", logs how long
    /// it was paused and notifies clients.
    /// </summary>
    [HttpPost("p2p_transfer/{transferId}/resume")]
    public async Task<ActionResult<bool>> ResumeP2PTransfer(string transferId)
    {
        try
        {
            // Get local status
            FastrServerTransferStatus? localStatus = null;
            lock (_transferLock)
            {
                _activeTransfers.TryGetValue(transferId, out localStatus);
            }

            if (localStatus == null)
            {
                return NotFound(new { Error = "Transfer not found" });
            }

            var logger = _loggerFactory.CreateLogger<CloudController>();
            
            // A local "paused" status skips the checks below and goes straight to the resume call.
            if (localStatus.Status != "paused")
            {
                // Check if server is actually paused even if local status is different
                if (!string.IsNullOrEmpty(localStatus.SourceServerUrl))
                {
                    // The local status is not "paused" on this path. Resume goes ahead if the
                    // server says "paused", or if both say "running" and a PausedTime from an
                    // earlier pause is still present. Every other combination, including a failed
                    // status query, returns 400.
                    var resumeCheckServerStatus = await GetServerTransferStatus(localStatus, transferId);
                    logger.LogInformation("Resume check for transfer {TransferId} - local status: {LocalStatus}, server status: {ServerStatus}",
                                        transferId, localStatus.Status, resumeCheckServerStatus);
                    
                    // Be more lenient with server status
                    // Allow resume if server is paused (even if local is different)
                    // Or allow if local is paused (even if server is different - might be eventual consistency lag)
                    if (resumeCheckServerStatus == "paused" || localStatus.Status == "paused")
                    {
                        // Allow this - one of them shows paused, proceed with resume
                        logger.LogInformation("Allowing resume for transfer {TransferId} - one status shows paused", transferId);
                    }
                    else if (localStatus.Status == "running" && resumeCheckServerStatus == "running")
                    {
                        // Both show running - check if we have pause history
                        var wasPaused = localStatus.Metadata.ContainsKey("PausedTime");
                        // PausedTime is removed on a successful resume, so only a pause that was
                        // never resumed counts here.
                        logger.LogInformation("Transfer {TransferId} shows running/running, wasPaused: {WasPaused}", transferId, wasPaused);
                        if (wasPaused)
                        {
                            // Was paused before but status synced incorrectly - allow resume
                            logger.LogInformation("Allowing resume for transfer {TransferId} - was previously paused", transferId);
                        }
                        else
                        {
                            return BadRequest(new
                            {
                                Error = $"Transfer is not paused and has no pause history. Local status: {localStatus.Status}, Server status: {resumeCheckServerStatus}"
                            });
                        }
                    }
                    else
                    {
                        return BadRequest(new
                        {
                            Error = $"Transfer is not paused. Local status: {localStatus.Status}, Server status: {resumeCheckServerStatus}"
                        });
                    }
                }
                else
                {
                    // A transfer with no server URL can resume only from a local "paused".
                    logger.LogWarning("Cannot resume local transfer {TransferId} - status is {LocalStatus}", 
                                    transferId, localStatus.Status);
                    return BadRequest(new 
                    { 
                        Error = $"Transfer is not paused. Current status: {localStatus.Status}"
                    });
                }
            }

            // Set to true without any call when there is no server to contact.
            bool resumed = false;

            // Try to resume on client (source) server
            if (!string.IsNullOrEmpty(localStatus.SourceServerUrl))
            {
                // The server is contacted only when an account id is stored; otherwise resume is
                // treated as successful.
                if (localStatus.SourceAccountId.HasValue)
                {
                    try
                    {
                        var sourceAccount = new CloudAccount
                        {
                            Id = localStatus.SourceAccountId.Value,
                            CloudType = localStatus.SourceAccountType ?? CloudProvider.LocalHttp,
                            ServiceUrl = localStatus.SourceAccountServiceUrl,
                            AccessKey = localStatus.SourceAccountAccessKey,
                            SecretKey = localStatus.SourceAccountSecretKey
                        };

                        var providerService = new LocalHttpProviderService(new LocalHttpProviderServiceOptions
                        {
                            ServerBaseAddress = localStatus.SourceServerUrl,
                            UserAgent = "TorraRix-P2P-Client"
                        }, null, _loggerFactory);

                        var serverTransferId = localStatus.Metadata.TryGetValue("ServerTransferId", out var sid) ? sid : transferId;

                        logger.LogInformation("Attempting to resume transfer on server. Local ID: {LocalId}, Server ID: {ServerId}", 
                                             transferId, serverTransferId);
                        
                        // Check server status before attempting resume
                        var preResumeServerStatus = await GetServerTransferStatus(localStatus, transferId);
                        logger.LogInformation("Server status before resume attempt: {ServerStatus} for transfer {TransferId}", 
                                              preResumeServerStatus, transferId);

                        // The server is addressed by its own id when one has been stored.
                        resumed = await providerService.ResumePeerToPeerTransferAsync(sourceAccount, serverTransferId);
                        logger.LogInformation("Server resume result: {Resumed} for transfer {TransferId}", resumed, transferId);

                        // Check if server actually resumed
                        if (!resumed)
                        {
                            // Read only so the log can show why the server refused.
                            var serverStatusAfterResume = await GetServerTransferStatus(localStatus, transferId);
                            logger.LogWarning("Server resume failed. Pre-resume status: {PreStatus}, Post-resume status: {PostStatus}, Local ID: {LocalId}, Server ID: {ServerId}",
                                             preResumeServerStatus, serverStatusAfterResume, transferId, serverTransferId);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error resuming P2P transfer on source server for transfer {TransferId}", transferId);
                        // Unlike pause, an exception from the server call ends the request with
                        // 500 instead of 400.
                        return StatusCode(StatusCodes.Status500InternalServerError, new { Error = "Failed to resume transfer on source server", Details = ex.Message });
                    }
                }
                else
                {
                    // A server URL with no account id falls through to the verification loop
                    // below, which then reads "local" from GetServerTransferStatus.
                    resumed = true; // No server to communicate with, consider it successful
                }
            }
            else
            {
                // With no server URL, only the local entry is changed below.
                resumed = true; // No server to communicate with, consider it successful
            }

            // Always update local status if server resume was successful, regardless of polling results
            if (resumed || string.IsNullOrEmpty(localStatus.SourceServerUrl))
            {
                // Server was successfully resumed, or it's a local transfer
                if (!string.IsNullOrEmpty(localStatus.SourceServerUrl))
                {
                    // Server resume was attempted - verify server status with retries
                    string preResumeServerStatus = "unknown";
                    // Three checks at most, 500 ms apart; the loop stops early on "running".
                    const int maxRetries = 3;
                    const int retryDelay = 500;
                    
                    for (int retry = 0; retry < maxRetries; retry++)
                    {
                        preResumeServerStatus = await GetServerTransferStatus(localStatus, transferId);
                        logger.LogInformation("Server status verification attempt {Retry}: {ServerStatus} for transfer {TransferId}", 
                                              retry + 1, preResumeServerStatus, transferId);
                        
                        // This is the answer that confirms the resume; the loop keeps checking if
                        // the server still says "paused".
                        if (preResumeServerStatus == "running")
                        {
                            break; // Server confirmed resumed
                        }
                        
                        if (retry < maxRetries - 1)
                        {
                            await Task.Delay(retryDelay);
                        }
                    }

                    // If server resume succeeded, update local status regardless of polling results
                    // Be more lenient - accept if server is running OR if it's in a transitional state
                    if (resumed && (preResumeServerStatus == "running" || preResumeServerStatus == "paused"))
                    {
                        // "paused" after three checks is accepted as well, just as pause accepts
                        // "running".
                        lock (_transferLock)
                        {
                            localStatus.Status = "running";
                            if (localStatus.Metadata.ContainsKey("PausedTime"))
                            {
                                // RoundtripKind keeps the parsed time as UTC, so subtracting it
                                // from UtcNow gives the real pause length; a pause stored 150
                                // seconds earlier logs 150. The key is then removed, so a later
                                // running/running check no longer counts as pause history.
                                var pausedTime = DateTime.Parse(localStatus.Metadata["PausedTime"], null, DateTimeStyles.RoundtripKind);
                                var pausedDuration = DateTime.UtcNow - pausedTime;
                                logger.LogInformation("Transfer {TransferId} was paused for {PausedDuration} seconds", 
                                                     transferId, pausedDuration.TotalSeconds);
                                localStatus.Metadata.Remove("PausedTime");
                            }
                        }

                        // Update global transfer manager
                        GlobalP2PTransferManager.UpdateTransferStatus(transferId, "running");
                        // The entry is re-stored after GlobalP2PTransferManager has been told the
                        // new state.
                        UpdateTransferStatus(transferId, localStatus);
                        logger.LogInformation("Local status updated to running for transfer {TransferId} (server resume successful, status will sync)", transferId);
                        
                        // Send progress notification with proper status
                        await SendTransferStatusNotification(transferId, "running", localStatus.BytesTransferred, 
                                                            localStatus.TotalBytes, localStatus.Progress, null);

                        return Ok(new { Success = true, Message = "Transfer resumed successfully", ResumedOnServer = resumed, ServerStatus = preResumeServerStatus });
                    }
                    else if (!resumed)
                    {
                        logger.LogWarning("Server resume operation failed for transfer {TransferId}", transferId);
                        return BadRequest(new { Error = "Failed to resume transfer on server", ResumedOnServer = false });
                    }
                    else
                    {
                        logger.LogWarning("Server resume operation returned success but server status is unexpected: {ServerStatus} for transfer {TransferId}",
                                        preResumeServerStatus, transferId);
                        // The server accepted the resume but reported something other than
                        // "running" or "paused". The local entry stays as it was.
                        return BadRequest(new { Error = "Server resume operation inconsistent. Server status: " + preResumeServerStatus, ResumedOnServer = false });
                    }
                }
                else
                {
                    // Local transfer - only update local status
                    lock (_transferLock)
                    {
                        // Only the local entry changes: its status returns to "running" and its
                        // pause record is logged and cleared.
                        localStatus.Status = "running";
                        if (localStatus.Metadata.ContainsKey("PausedTime"))
                        {
                            var pausedTime = DateTime.Parse(localStatus.Metadata["PausedTime"], null, DateTimeStyles.RoundtripKind);
                            var pausedDuration = DateTime.UtcNow - pausedTime;
                            logger.LogInformation("Transfer {TransferId} was paused for {PausedDuration} seconds", 
                                                 transferId, pausedDuration.TotalSeconds);
                            localStatus.Metadata.Remove("PausedTime");
                        }
                    }
                    
                    // Update global transfer manager
                    GlobalP2PTransferManager.UpdateTransferStatus(transferId, "running");
                    UpdateTransferStatus(transferId, localStatus);

                    // Local resume always succeeds once the entry was "paused".
                    return Ok(new { Success = true, Message = "Transfer resumed successfully" });
                }
            }
            else
            {
                // Reached only when a server URL and account id exist and the server's resume call
                // returned false.
                return BadRequest(new { Error = "Failed to resume transfer on server", ResumedOnServer = false });
            }
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new { Error = "Error resuming P2P transfer", Details = ex.Message });
        }
    }

    /// <summary>
    /// Returns the source server's status string for an entry and never throws. "local" means there
    /// is no server or account to ask. Failures map to the strings below, and callers compare the
    /// result only with "paused" and "running", so every other value means "not confirmed". Despite
    /// the shared name, this is a private helper, not the status endpoint.
    /// </summary>
    private async Task<string> GetServerTransferStatus(FastrServerTransferStatus localStatus, string transferId)
    {
        try
        {
            if (string.IsNullOrEmpty(localStatus.SourceServerUrl) || !localStatus.SourceAccountId.HasValue)
            {
                // The sentinel for entries that the server cannot be asked about.
                return "local";
            }

            // Create a CloudAccount object from the stored account information
            var sourceAccount = new CloudAccount
            {
                Id = localStatus.SourceAccountId.Value,
                CloudType = localStatus.SourceAccountType ?? CloudProvider.LocalHttp,
                ServiceUrl = localStatus.SourceAccountServiceUrl,
                AccessKey = localStatus.SourceAccountAccessKey,
                SecretKey = localStatus.SourceAccountSecretKey
            };

            // A separate user agent marks these status checks; otherwise the provider is built the
            // same way as in the control endpoints.
            var providerService = new LocalHttpProviderService(new LocalHttpProviderServiceOptions
            {
                ServerBaseAddress = localStatus.SourceServerUrl,
                UserAgent = "TorraRix-P2P-StatusCheck"
            }, null, _loggerFactory);

            var serverTransferId = localStatus.Metadata.TryGetValue("ServerTransferId", out var sid) ? sid : transferId;
            
            try
            {
                var serverStatus = await providerService.GetPeerToPeerTransferStatusAsync(sourceAccount, serverTransferId);
                // A null response becomes "unknown".
                return serverStatus?.Status ?? "unknown";
            }
            catch (Exception ex)
            {
                // Log the specific exception for debugging
                var debugLogger = _loggerFactory.CreateLogger<CloudController>();
                debugLogger.LogWarning(ex, "Failed to get P2P transfer status from server for {TransferId}", transferId);
                
                // Check for specific error types
                if (ex is HttpRequestException)
                {
                    // HttpRequestException becomes "connection_error" and TaskCanceledException
                    // becomes "timeout". A message containing "not found" or "404" becomes
                    // "not_found", and anything else becomes "error".
                    return "connection_error";
                }
                else if (ex is TaskCanceledException)
                {
                    return "timeout";
                }
                else if (ex.Message.Contains("not found") || ex.Message.Contains("404"))
                {
                    // Contains is case-sensitive here, so a message reading "Not Found" falls
                    // through to "error".
                    return "not_found";
                }
                else
                {
                    return "error";
                }
            }
        }
        catch (Exception ex)
        {
            // The outer catch covers failures while building the account or provider.
            var logger = _loggerFactory.CreateLogger<CloudController>();
            logger.LogWarning(ex, "Failed to get server transfer status for {TransferId}", transferId);
            return "error";
        }
    }
    
    // P2P Client Transfer Management endpoints
    [HttpPost("client_transfer/{transferId}/pause")]
    public ActionResult<bool> PauseClientTransfer(string transferId)
    {
        // Pauses a transfer held by GlobalClientTransferManager, such as the P2P upload and
        // download entries. The entry becomes "paused" only when the manager reports success.
        try
        {
            // Check if transfer exists and get its current status
            FastrServerTransferStatus? transferStatus = null;
            lock (_transferLock)
            {
                _activeTransfers.TryGetValue(transferId, out transferStatus);
            }

            if (transferStatus == null)
            {
                return NotFound(new { Error = "Transfer not found" });
            }

            // Check current status
            if (transferStatus.Status != "running" && transferStatus.Status != "initiating")
            {
                // Same state rule as p2p_transfer pause: only "running" or "initiating" entries
                // are passed to the manager.
                return BadRequest(new { Error = "Transfer cannot be paused in current state: " + transferStatus.Status });
            }

            // Pause the client transfer using global manager
            bool paused = GlobalClientTransferManager.PauseTransfer(transferId);
            
            // The entry's status is changed only after the manager's answer, so a refusal leaves
            // it untouched.
            if (paused)
            {
                // Update local status
                lock (_transferLock)
                {
                    transferStatus.Status = "paused";
                    // Written in "O" format so resume can add the paused time to
                    // TotalPausedDuration.
                    transferStatus.Metadata["PausedTime"] = DateTime.UtcNow.ToString("O");
                }
                
                // Update the global tracking
                UpdateTransferStatus(transferId, transferStatus);
                
                return Ok(new { Success = true, Message = "Client transfer paused successfully" });
            }
            else
            {
                // The manager's false covers both an unknown id and a state it cannot pause.
                return BadRequest(new { Error = "Transfer not found or cannot be paused" });
            }
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new { Error = "Error pausing client transfer", Details = ex.Message });
        }
    }
    
    /// <summary>
    /// Resumes a client transfer through GlobalClientTransferManager and, on success, adds the time
    /// just spent paused to the entry's running total.
    /// </summary>
    [HttpPost("client_transfer/{transferId}/resume")]
    public ActionResult<bool> ResumeClientTransfer(string transferId)
    {
        try
        {
            // Check if transfer exists and is paused
            FastrServerTransferStatus? transferStatus = null;
            lock (_transferLock)
            {
                _activeTransfers.TryGetValue(transferId, out transferStatus);
            }

            if (transferStatus == null)
            {
                return NotFound(new { Error = "Transfer not found" });
            }

            // Only entries whose local status is "paused" are passed to the manager.
            if (transferStatus.Status != "paused")
            {
                return BadRequest(new { Error = "Transfer is not paused. Current status: " + transferStatus.Status });
            }

            // Resume the client transfer using global manager
            bool resumed = GlobalClientTransferManager.ResumeTransfer(transferId);
            
            if (resumed)
            {
                // Update local status
                lock (_transferLock)
                {
                    transferStatus.Status = "running";
                    if (transferStatus.Metadata.ContainsKey("PausedTime"))
                    {
                        var pausedTime = DateTime.Parse(transferStatus.Metadata["PausedTime"], null, DateTimeStyles.RoundtripKind);
                        var pausedDuration = DateTime.UtcNow - pausedTime;
                        // Pause time adds up as a TimeSpan string: a stored "00:01:00" plus a
                        // 30-second pause becomes "00:01:30", and the first pause starts from
                        // "00:00:00". TimeSpan.ToString's default format is one TimeSpan.Parse
                        // reads back.
                        transferStatus.Metadata["TotalPausedDuration"] = (TimeSpan.Parse(transferStatus.Metadata.GetValueOrDefault("TotalPausedDuration", "00:00:00")) + pausedDuration).ToString();
                        transferStatus.Metadata.Remove("PausedTime");
                    }
                }
                
                // Update the global tracking
                UpdateTransferStatus(transferId, transferStatus);
                
                return Ok(new { Success = true, Message = "Client transfer resumed successfully" });
            }
            else
            {
                return BadRequest(new { Error = "Transfer not found or cannot be resumed" });
            }
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new { Error = "Error resuming client transfer", Details = ex.Message });
        }
    }
    
    /// <summary>
    /// Cancels a client transfer through GlobalClientTransferManager and marks the entry cancelled
    /// when the manager agrees.
    /// </summary>
    [HttpPost("client_transfer/{transferId}/cancel")]
    public ActionResult<bool> CancelClientTransfer(string transferId)
    {
        try
        {
            // Check if transfer exists
            FastrServerTransferStatus? transferStatus = null;
            lock (_transferLock)
            {
                _activeTransfers.TryGetValue(transferId, out transferStatus);
            }

            if (transferStatus == null)
            {
                return NotFound(new { Error = "Transfer not found" });
            }

            // Check if transfer can be cancelled
            if (transferStatus.Status == "completed" || transferStatus.Status == "cancelled")
            {
                // Only "completed" and "cancelled" are refused here. "error", "failed", "paused"
                // and others go to the manager, whose answer decides between 400 and 200.
                return BadRequest(new { Error = "Transfer cannot be cancelled in current state: " + transferStatus.Status });
            }

            // Cancel the client transfer using global manager
            bool cancelled = GlobalClientTransferManager.CancelTransfer(transferId);
            
            // For upload and download entries, the running task then sees its linked source
            // cancelled and marks history Cancelled in its own catch.
            if (cancelled)
            {
                // Update local status
                lock (_transferLock)
                {
                    transferStatus.Status = "cancelled";
                    transferStatus.EndTime = DateTime.UtcNow;
                    // A message already on the entry is kept instead of being replaced.
                    if (string.IsNullOrEmpty(transferStatus.ErrorMessage))
                    {
                        transferStatus.ErrorMessage = "Transfer cancelled by user";
                    }
                }
                
                // Update the global tracking
                UpdateTransferStatus(transferId, transferStatus);
                
                return Ok(new { Success = true, Message = "Client transfer cancelled successfully" });
            }
            else
            {
                return BadRequest(new { Error = "Transfer not found or cannot be cancelled" });
            }
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new { Error = "Error cancelling client transfer", Details = ex.Message });
        }
    }
    
    /// <summary>
    /// Asks a LocalHttpProviderService, built from the entry's SourceAccountServiceUrl, for
    /// client-side status under the local id. A new provider is built on each call and queried
    /// synchronously. If it has nothing, the local entry is returned.
    /// </summary>
    [HttpGet("client_transfer/{transferId}/status")]
    public ActionResult<object> GetClientTransferStatus(string transferId)
    {
        try
        {
            // First check the transfer status we're managing here
            FastrServerTransferStatus? localStatus = null;
            lock (_transferLock)
            {
                _activeTransfers.TryGetValue(transferId, out localStatus);
            }
            
            if (localStatus == null)
            {
                return NotFound(new { Error = "Transfer not found" });
            }
            
            // Try to get updated status from client transfer manager
            if (localStatus.SourceAccountId.HasValue && !string.IsNullOrEmpty(localStatus.SourceAccountServiceUrl))
            {
                // The provider is only built when the entry has both a source account id and a
                // service URL, as the P2P upload and download entries do.
                var providerService = new LocalHttpProviderService(new LocalHttpProviderServiceOptions
                {
                    ServerBaseAddress = localStatus.SourceAccountServiceUrl,
                    UserAgent = "TorraRix-Client"
                }, null, _loggerFactory);
                
                var clientStatus = providerService.GetClientTransferStatus(transferId);
                if (clientStatus != null)
                {
                    // Update local status with client status
                    localStatus.Status = clientStatus.Status;
                    // Status, bytes, message and end time are copied; Progress is not.
                    localStatus.BytesTransferred = clientStatus.TransferredBytes;
                    localStatus.TotalBytes = clientStatus.TotalBytes;
                    if (!string.IsNullOrEmpty(clientStatus.ErrorMessage))
                    {
                        localStatus.ErrorMessage = clientStatus.ErrorMessage;
                    }
                    if (clientStatus.EndTime.HasValue)
                    {
                        localStatus.EndTime = clientStatus.EndTime.Value;
                    }
                    
                    // Update global tracking
                    UpdateTransferStatus(transferId, localStatus);
                    
                    // Both responses have the same fields; PausedDuration has a value only in the
                    // provider's answer.
                    return Ok(new
                    {
                        TransferId = clientStatus.TransferId,
                        Status = clientStatus.Status,
                        TransferredBytes = clientStatus.TransferredBytes,
                        TotalBytes = clientStatus.TotalBytes,
                        StartTime = clientStatus.StartTime,
                        EndTime = clientStatus.EndTime,
                        ErrorMessage = clientStatus.ErrorMessage,
                        PausedDuration = clientStatus.PausedDuration
                    });
                }
            }
            
            // Fallback to local status
            return Ok(new
            {
                TransferId = localStatus.TransferId,
                Status = localStatus.Status,
                TransferredBytes = localStatus.BytesTransferred,
                TotalBytes = localStatus.TotalBytes,
                StartTime = localStatus.StartTime,
                EndTime = localStatus.EndTime != DateTime.MinValue ? (DateTime?)localStatus.EndTime : null,
                ErrorMessage = localStatus.ErrorMessage,
                PausedDuration = (TimeSpan?)null
            });
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new { Error = "Error getting client transfer status", Details = ex.Message });
        }
    }
    
    /// <summary>
    /// Keeps entries that have a source account id and SourceAccountServiceUrl but no
    /// ServerTransferId: the P2P upload and download entries, plus p2p_transfer entries that have
    /// not yet received a server id. Server transfers from server_transfer/initiate have no account
    /// id and drop out at the first filter.
    /// </summary>
    [HttpGet("client_transfer/all")]
    public ActionResult<object> GetAllClientTransfers()
    {
        try
        {
            var clientTransfers = new List<FastrServerTransferStatus>();
            
            // Select client transfers from local tracking
            lock (_transferLock)
            {
                clientTransfers = _activeTransfers.Values
                    .Where(t => t.SourceAccountId.HasValue && !string.IsNullOrEmpty(t.SourceAccountServiceUrl))
                    .Where(t => !t.Metadata.ContainsKey("ServerTransferId")) // Exclude server transfers
                    .ToList();
            }
            
            // The projection runs outside the lock on the live objects, turning an EndTime of
            // DateTime.MinValue into null.
            var result = clientTransfers.Select(t => new
            {
                TransferId = t.TransferId,
                Status = t.Status,
                TransferredBytes = t.BytesTransferred,
                TotalBytes = t.TotalBytes,
                StartTime = t.StartTime,
                EndTime = t.EndTime != DateTime.MinValue ? (DateTime?)t.EndTime : null,
                ErrorMessage = t.ErrorMessage,
                SourceBucket = t.SourceBucket,
                SourcePath = t.SourcePath,
                TargetBucket = t.TargetBucket,
                TargetPath = t.TargetPath,
                Progress = t.Progress
            }).ToList();
            
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new { Error = "Error getting client transfers", Details = ex.Message });
        }
    }

    private async Task ExecuteP2PTransferAsync(string transferId, P2PTransferRequestWithAccount request, CancellationToken cancellationToken)
    {
        var logger = _loggerFactory.CreateLogger<CloudController>();

        try
        {
            logger.LogInformation("Starting P2P transfer execution for TransferId: {TransferId}", transferId);

            // Update status to starting
            lock (_transferLock)
            {
                if (_activeTransfers.TryGetValue(transferId, out var status))
                {
                    status.Status = "starting";
                    _activeTransfers[transferId] = status;
                }
            }

            await SendTransferStatusNotification(transferId, "starting", 0, 0, 0, null);

            // Initiate P2P transfer on source server (this returns the server's transfer ID)
            var providerService = new LocalHttpProviderService(new LocalHttpProviderServiceOptions
            {
                ServerBaseAddress = request.SourceAccount.ServiceUrl,
                UserAgent = "TorraRix-P2P-Client"
            }, null, _loggerFactory);

            logger.LogInformation("Initiating P2P transfer on source server: {SourceServerUrl}", request.SourceAccount.ServiceUrl);
            var serverTransferId = await providerService.InitiatePeerToPeerTransferAsync(
                request.SourceAccount,
                request.SourceBucket,
                request.SourcePath,
                request.TargetServerUrl,
                request.TargetBucket,
                request.TargetPath,
                request.Overwrite,
                request.ChunkSizeMB,
                cancellationToken,
                request.TargetCloudAccountId);

            logger.LogInformation("P2P transfer initiated successfully. Client TransferId: {ClientTransferId}, Server TransferId: {ServerTransferId}",
                transferId, serverTransferId);

            // Keep the server's transfer ID for tracking
            lock (_transferLock)
            {
                if (_activeTransfers.TryGetValue(transferId, out var status))
                {
                    status.Status = "initiated";
                    status.Metadata["ServerTransferId"] = serverTransferId;
                    _activeTransfers[transferId] = status;
                }
            }

            await SendTransferStatusNotification(transferId, "initiated", 0, 0, 0, null);

            await MonitorP2PTransferProgressAsync(transferId, serverTransferId, request.SourceAccount, providerService, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "P2P transfer execution failed for TransferId: {TransferId}", transferId);

            lock (_transferLock)
            {
                if (_activeTransfers.TryGetValue(transferId, out var status))
                {
                    status.Status = "failed";
                    status.ErrorMessage = ex.Message;
                    status.EndTime = DateTime.UtcNow;
                    _activeTransfers[transferId] = status;
                }
            }

            await SendTransferStatusNotification(transferId, "failed", 0, 0, 0, ex.Message);
        }
    }

    /// <summary>
    /// Pushes one Transfer notification over the WebSocket group, built from the caller's status
    /// and figures plus the entry's paths and start time. It is used by the P2P cancel, pause and
    /// resume endpoints. An unknown id sends nothing, and failures are logged, not thrown.
    /// </summary>
    private async Task SendTransferStatusNotification(string transferId, string status, long bytesTransferred, long totalBytes, double progress, string? errorMessage = null)
    {
        try
        {
            FastrServerTransferStatus? transferStatus = null;
            lock (_transferLock)
            {
                _activeTransfers.TryGetValue(transferId, out transferStatus);
            }

            if (transferStatus == null)
            {
                return;
            }

            // Elapsed time runs from StartTime and includes any paused time.
            var totalTransferTime = DateTime.UtcNow - transferStatus.StartTime;
            var speed = 0.0;
            if (totalTransferTime.TotalSeconds > 0 && bytesTransferred > 0)
            {
                // Bytes per second since the start; it is multiplied by 8 below, so Speed is in
                // bits per second. For example, 10,485,760 bytes after 5 s gives 2,097,152 B/s and
                // a Speed of 16,777,216.
                speed = (double)bytesTransferred / totalTransferTime.TotalSeconds;
            }

            // EstimatedCompletionTime is always the moment of sending. FileName is the last
            // segment of SourcePath, e.g. "clips/a.mp4" gives "a.mp4", and the S2T fields repeat
            // the source bucket and path.
            var newNotification = new TorraRix.Desktop.Services.Models.Notification()
            {
                Type = TorraRix.Desktop.Services.Models.NotificationType.Transfer,
                Data = new
                {
                    TransferId = transferId,
                    TransferType = "P2P",
                    Status = status,
                    SourceProvider = "LocalHttp",
                    SourcePath = $"{transferStatus.SourceBucket}/{transferStatus.SourcePath}",
                    BytesTransferred = bytesTransferred,
                    TotalBytes = totalBytes,
                    ErrorMessage = errorMessage ?? string.Empty,
                    FileName = Path.GetFileName(transferStatus.SourcePath) ?? transferStatus.SourcePath,
                    SourceBucket = transferStatus.SourceBucket,
                    Speed = speed * 8,
                    MethodSpeed = totalTransferTime,
                    StartTime = transferStatus.StartTime,
                    EstimatedCompletionTime = DateTime.UtcNow,
                    S2TBucket = transferStatus.SourceBucket,
                    S2TPath = transferStatus.SourcePath,
                    TargetBucket = transferStatus.TargetBucket,
                    TargetPath = transferStatus.TargetPath,
                    TargetServerUrl = transferStatus.TargetServerUrl,
                    Progress = progress
                }
            };

            var logger = _loggerFactory.CreateLogger<CloudController>();
            logger.LogInformation("Sending P2P transfer notification - TransferId: {TransferId}, Status: {Status}, Progress: {Progress}%, Speed: {Speed} Mbps",
                transferId, status, progress, speed / 1024 / 1024);
            // Sent to the whole notification group, so every connected client gets every
            // transfer's updates.
            await _notificationWebSocketGroup.SendAsync(newNotification);
        }
        catch (Exception ex)
        {
            var logger = _loggerFactory.CreateLogger<CloudController>();
            logger.LogError(ex, "Failed to send WebSocket notification for transfer {TransferId}", transferId);
        }
    }

    private async Task SendTransferProgressNotification(string transferId, LocalHttpProviderService.P2PTransferStatusResponse status)
    {
        try
        {
            var totalTransferTime = DateTime.UtcNow - status.StartTime;
            var speed = 0.0;
            if (totalTransferTime.TotalSeconds > 0 && status.TransferredBytes > 0)
            {
                speed = (double)status.TransferredBytes / totalTransferTime.TotalSeconds;
            }

            var newNotification = new TorraRix.Desktop.Services.Models.Notification()
            {
                Type = TorraRix.Desktop.Services.Models.NotificationType.Transfer,
                Data = new
                {
                    TransferId = transferId,
                    TransferType = "P2P",
                    Status = status.Status,
                    SourceProvider = "LocalHttp",
                    SourcePath = $"{status.SourceBucket}/{status.SourcePath}",
                    BytesTransferred = status.TransferredBytes,
                    TotalBytes = status.TotalBytes,
                    ErrorMessage = status.ErrorMessage ?? string.Empty,
                    FileName = Path.GetFileName(status.SourcePath) ?? status.SourcePath,
                    SourceBucket = status.SourceBucket,
                    Speed = speed * 8,
                    MethodSpeed = totalTransferTime,
                    StartTime = status.StartTime,
                    EstimatedCompletionTime = DateTime.UtcNow,
                    S2TBucket = status.SourceBucket,
                    S2TPath = status.SourcePath,
                    TargetBucket = status.TargetBucket,
                    TargetPath = status.TargetPath,
                    TargetServerUrl = status.TargetServerUrl,
                    Progress = status.ProgressPercentage
                }
            };

            var logger = _loggerFactory.CreateLogger<CloudController>();
            logger.LogInformation("Sending P2P transfer progress notification - TransferId: {TransferId}, Status: {Status}, Progress: {Progress}%, Speed: {Speed} Mbps, Error: {Error}",
                transferId, status.Status, status.ProgressPercentage, speed / 1024 / 1024, status.ErrorMessage);
            await _notificationWebSocketGroup.SendAsync(newNotification);
        }
        catch (Exception ex)
        {
            var logger = _loggerFactory.CreateLogger<CloudController>();
            logger.LogError(ex, "Failed to send WebSocket progress notification for transfer {TransferId}", transferId);
        }
    }

    private async Task SendInitialTransferProgressNotification(string transferId, FastrServerTransferStatus status)
    {
        try
        {
            var newNotification = new TorraRix.Desktop.Services.Models.Notification
            {
                Type = TorraRix.Desktop.Services.Models.NotificationType.Transfer,
                Data = new
                {
                    TransferId = transferId,
                    TransferType = "P2P",
                    Status = status.Status,
                    SourceProvider = "LocalHttp",
                    SourcePath = $"{status.SourceBucket}/{status.SourcePath}",
                    BytesTransferred = 0L,
                    TotalBytes = status.TotalBytes,
                    ErrorMessage = status.ErrorMessage ?? string.Empty,
                    FileName = Path.GetFileName(status.SourcePath) ?? status.SourcePath,
                    SourceBucket = status.SourceBucket,
                    Speed = 0.0,
                    MethodSpeed = TimeSpan.Zero,
                    StartTime = status.StartTime,
                    EstimatedCompletionTime = DateTime.UtcNow,
                    S2TBucket = status.SourceBucket,
                    S2TPath = status.SourcePath,
                    TargetBucket = status.TargetBucket,
                    TargetPath = status.TargetPath,
                    TargetServerUrl = status.TargetServerUrl,
                    Progress = 0.0
                }
            };

            var logger = _loggerFactory.CreateLogger<CloudController>();
            logger.LogInformation("Sending initial P2P transfer notification - TransferId: {TransferId}, Status: {Status}",
                transferId, status.Status);
            await _notificationWebSocketGroup.SendAsync(newNotification);
        }
        catch (Exception ex)
        {
            var logger = _loggerFactory.CreateLogger<CloudController>();
            logger.LogError(ex, "Failed to send initial WebSocket notification for transfer {TransferId}", transferId);
        }
    }

    private async Task MonitorP2PTransferProgressAsync(
        string transferId,
        string serverTransferId,
        CloudAccount sourceAccount,
        LocalHttpProviderService providerService,
        CancellationToken cancellationToken)
    {
        var logger = _loggerFactory.CreateLogger<CloudController>();

        try
        {
            logger.LogInformation("Starting P2P transfer monitoring for TransferId: {TransferId}, ServerTransferId: {ServerTransferId}",
                transferId, serverTransferId);

            int lastProgress = -1;
            bool isCompleted = false;

            while (!isCompleted && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var status = await providerService.GetPeerToPeerTransferStatusAsync(sourceAccount, serverTransferId, cancellationToken);

                    if (status != null)
                    {
                        lock (_transferLock)
                        {
                            if (_activeTransfers.TryGetValue(transferId, out var transferStatus))
                            {
                                transferStatus.Status = status.Status;
                                transferStatus.Progress = (int)status.ProgressPercentage;
                                transferStatus.BytesTransferred = status.TransferredBytes;
                                transferStatus.TotalBytes = status.TotalBytes;
                                if (status.EndTime.HasValue)
                                {
                                    transferStatus.EndTime = status.EndTime.Value;
                                }
                                if (!string.IsNullOrEmpty(status.ErrorMessage))
                                {
                                    transferStatus.ErrorMessage = status.ErrorMessage;
                                }
                                _activeTransfers[transferId] = transferStatus;
                            }
                        }

                        if (Math.Abs(status.ProgressPercentage - lastProgress) >= 1.0 ||
                            status.Status == "completed" ||
                            status.Status == "failed" ||
                            status.Status == "cancelled")
                        {
                            await SendTransferProgressNotification(transferId, status);
                            lastProgress = (int)status.ProgressPercentage;
                        }

                        isCompleted = status.Status == "completed" || status.Status == "failed" || status.Status == "cancelled";

                        if (isCompleted)
                        {
                            logger.LogInformation("P2P transfer monitoring completed for TransferId: {TransferId}, Status: {Status}", transferId, status.Status);
                        }
                    }
                    else
                    {
                        logger.LogWarning("Received null status from server for TransferId: {TransferId}", transferId);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error getting P2P transfer status for TransferId: {TransferId}", transferId);

                    lock (_transferLock)
                    {
                        if (_activeTransfers.TryGetValue(transferId, out var transferStatus))
                        {
                            transferStatus.ErrorMessage = "Monitoring error: " + ex.Message;
                            _activeTransfers[transferId] = transferStatus;
                        }
                    }
                }

                if (!isCompleted)
                {
                    await Task.Delay(500, cancellationToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
            logger.LogInformation("P2P transfer monitoring cancelled for TransferId: {TransferId}", transferId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "P2P transfer monitoring failed for TransferId: {TransferId}", transferId);

            lock (_transferLock)
            {
                if (_activeTransfers.TryGetValue(transferId, out var status))
                {
                    status.Status = "failed";
                    status.ErrorMessage = "Monitoring failed: " + ex.Message;
                    status.EndTime = DateTime.UtcNow;
                    _activeTransfers[transferId] = status;
                }
            }
        }
    }

    /// <summary>
    /// Safe version that sends initial notification without requiring controller instance
    /// </summary>
    private static async Task SendInitialTransferProgressNotificationSafe(
        string transferId,
        FastrServerTransferStatus status,
        TorraRix.Web.IWebSocketGroup<TorraRix.Desktop.Services.Models.Notification> notificationWebSocketGroup,
        ILoggerFactory loggerFactory)
    {
        // Sends the first notification of a P2P transfer from the background task, with the
        // factory and group passed in. It reports zero bytes, zero speed and zero progress, plus
        // the entry's status and totals at that moment, normally "initiating" and 0.
        try
        {
            var newNotification = new TorraRix.Desktop.Services.Models.Notification
            {
                Type = TorraRix.Desktop.Services.Models.NotificationType.Transfer,
                Data = new
                {
                    TransferId = transferId,
                    TransferType = "P2P",
                    Status = status.Status,
                    SourceProvider = "LocalHttp",
                    SourcePath = $"{status.SourceBucket}/{status.SourcePath}",
                    BytesTransferred = 0L,
                    TotalBytes = status.TotalBytes,
                    ErrorMessage = status.ErrorMessage ?? string.Empty,
                    FileName = Path.GetFileName(status.SourcePath) ?? status.SourcePath,
                    SourceBucket = status.SourceBucket,
                    Speed = 0.0,
                    MethodSpeed = TimeSpan.Zero,
                    StartTime = status.StartTime,
                    EstimatedCompletionTime = DateTime.UtcNow,
                    S2TBucket = status.SourceBucket,
                    S2TPath = status.SourcePath,
                    TargetBucket = status.TargetBucket,
                    TargetPath = status.TargetPath,
                    TargetServerUrl = status.TargetServerUrl,
                    Progress = 0.0
                }
            };

            // The factory may be null, so every logger use is null-conditional.
            var logger = loggerFactory?.CreateLogger<CloudController>();
            logger?.LogInformation("Sending initial P2P transfer notification - TransferId: {TransferId}, Status: {Status}", 
                transferId, status.Status);
            // Failures here are logged. If logging fails too, the catch writes to standard error,
            // so nothing escapes into the caller's task.
            await notificationWebSocketGroup.SendAsync(newNotification);
        }
        catch (Exception ex)
        {
            try
            {
                var logger = loggerFactory?.CreateLogger<CloudController>();
                logger?.LogError(ex, "Failed to send initial WebSocket notification for transfer {TransferId}", transferId);
            }
            catch
            {
                Console.Error.WriteLine($"[ERROR] Failed to send initial notification for {transferId}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Safe version of P2P transfer execution that doesn't rely on controller instance
    /// </summary>
    private static async Task ExecuteP2PTransferAsyncSafe(
        string transferId,
        P2PTransferRequestWithAccount request,
        CancellationToken cancellationToken,
        ILoggerFactory loggerFactory,
        TorraRix.Web.IWebSocketGroup<TorraRix.Desktop.Services.Models.Notification> notificationWebSocketGroup)
    {
        // Drives a P2P transfer from the background task without touching controller fields. It
        // marks the entry "starting", asks the source server to start and stores the server's id,
        // then hands over to MonitorP2PTransferProgressAsyncSafe. A cancel that arrives before or
        // during the start call is honoured on both sides. Failures end as "failed" with a
        // notification.
        ILogger? logger = null;

        try
        {
            logger = loggerFactory?.CreateLogger<CloudController>();

            logger?.LogInformation("Starting P2P transfer execution for TransferId: {TransferId}", transferId);
            
            // Update status to starting, unless it was cancelled already
            lock (_transferLock)
            {
                if (_activeTransfers.TryGetValue(transferId, out var status))
                {
                    // If a cancel arrived before the task got this far, the entry already reads
                    // "cancelled". The method then returns without contacting the server, and the
                    // caller records history as Cancelled.
                    if (status.Status == "cancelled") return;
                    status.Status = "starting";
                    _activeTransfers[transferId] = status;
                }
            }

            // The counts are zero because nothing has moved yet.
            await SendTransferStatusNotificationSafe(transferId, "starting", 0, 0, 0, null, notificationWebSocketGroup, loggerFactory);

            // Initiate P2P transfer on source server (this returns the server's transfer ID)
            var providerService = new LocalHttpProviderService(new LocalHttpProviderServiceOptions
            {
                ServerBaseAddress = request.SourceAccount.ServiceUrl,
                UserAgent = "TorraRix-P2P-Client"
            }, null, loggerFactory);

            logger?.LogInformation("Initiating P2P transfer on source server: {SourceServerUrl}", request.SourceAccount.ServiceUrl);
            // Awaited until the source server answers with its own id. Meanwhile the entry reads
            // "starting", which p2p_transfer pause refuses, while cancel marks it "cancelled" for
            // the check below.
            var serverTransferId = await providerService.InitiatePeerToPeerTransferAsync(
                request.SourceAccount,
                request.SourceBucket,
                request.SourcePath,
                request.TargetServerUrl,
                request.TargetBucket,
                request.TargetPath,
                request.Overwrite,
                request.ChunkSizeMB,
                cancellationToken,
                request.TargetCloudAccountId);

            logger?.LogInformation("P2P transfer initiated successfully. Client TransferId: {ClientTransferId}, Server TransferId: {ServerTransferId}",
                transferId, serverTransferId);

            // Update our local transfer status with the server's transfer ID for tracking
            var cancelledMeanwhile = false;
            lock (_transferLock)
            {
                if (_activeTransfers.TryGetValue(transferId, out var status))
                {
                    // A cancel that came before the server knew the transfer stays in force.
                    cancelledMeanwhile = status.Status == "cancelled";
                    if (!cancelledMeanwhile) status.Status = "initiated";
                    // The server id is stored even when the entry is cancelled, so later status
                    // and cancel calls address the server's transfer.
                    status.Metadata["ServerTransferId"] = serverTransferId;
                    _activeTransfers[transferId] = status;
                }
            }

            if (cancelledMeanwhile)
            {
                // Cancelled on the server by its own id. The method then returns without the
                // "initiated" notification or any monitoring; CancelP2PTransfer has already sent
                // the "cancelled" notification.
                await providerService.CancelPeerToPeerTransferAsync(request.SourceAccount, serverTransferId);
                return;
            }

            // Sent only for transfers that were not cancelled during the start call.
            await SendTransferStatusNotificationSafe(transferId, "initiated", 0, 0, 0, null, notificationWebSocketGroup, loggerFactory);

            // Monitor the transfer progress using the server's transfer ID
            await MonitorP2PTransferProgressAsyncSafe(transferId, serverTransferId, request.SourceAccount, providerService, cancellationToken, notificationWebSocketGroup, loggerFactory);
        }
        catch (Exception ex)
        {
            // Each step in this catch is wrapped on its own, so a failing logger, lock section or
            // notification does not stop the next step. The "failed" notification carries zero
            // counts.
            try { logger?.LogError(ex, "P2P transfer execution failed for TransferId: {TransferId}", transferId); }
            catch { }

            try
            {
                lock (_transferLock)
                {
                    if (_activeTransfers.TryGetValue(transferId, out var status))
                    {
                        status.Status = "failed";
                        status.ErrorMessage = ex.Message;
                        status.EndTime = DateTime.UtcNow;
                        _activeTransfers[transferId] = status;
                    }
                }
            }
            catch { }

            try { await SendTransferStatusNotificationSafe(transferId, "failed", 0, 0, 0, ex.Message, notificationWebSocketGroup, loggerFactory); }
            catch { }
        }
    }
    
    /// <summary>
    /// Safe version that doesn't depend on controller instance - prevents controller disposal during async operations
    /// </summary>
    private static async Task SendTransferStatusNotificationSafe(
        string transferId,
        string status,
        long bytesTransferred,
        long totalBytes,
        double progress,
        string? errorMessage,
        TorraRix.Web.IWebSocketGroup<TorraRix.Desktop.Services.Models.Notification> notificationWebSocketGroup,
        ILoggerFactory loggerFactory)
    {
        // Sends a notification with the usual payload, filled from the given status and counts
        // plus the entry's paths. An unknown id sends nothing, and only failures are logged.
        try
        {
            FastrServerTransferStatus? transferStatus = null;
            lock (_transferLock)
            {
                _activeTransfers.TryGetValue(transferId, out transferStatus);
            }

            if (transferStatus != null)
            {
                // Speed is the byte count divided by the time since StartTime, paused time
                // included, then multiplied by 8 in the payload.
                var totalTransferTime = DateTime.UtcNow - transferStatus.StartTime;
                var speed = 0.0;
                if (totalTransferTime.TotalSeconds > 0 && bytesTransferred > 0)
                {
                    speed = (double)bytesTransferred / totalTransferTime.TotalSeconds;
                }

                var newNotification = new TorraRix.Desktop.Services.Models.Notification()
                {
                    Type = TorraRix.Desktop.Services.Models.NotificationType.Transfer,
                    Data = new
                    {
                        TransferId = transferId,
                        TransferType = "P2P",
                        Status = status,
                        SourceProvider = "LocalHttp",
                        SourcePath = $"{transferStatus.SourceBucket}/{transferStatus.SourcePath}",
                        BytesTransferred = bytesTransferred,
                        TotalBytes = totalBytes,
                        ErrorMessage = errorMessage ?? string.Empty,
                        FileName = Path.GetFileName(transferStatus.SourcePath) ?? transferStatus.SourcePath,
                        SourceBucket = transferStatus.SourceBucket,
                        Speed = speed * 8,
                        MethodSpeed = totalTransferTime,
                        StartTime = transferStatus.StartTime,
                        EstimatedCompletionTime = DateTime.UtcNow,
                        S2TBucket = transferStatus.SourceBucket,
                        S2TPath = transferStatus.SourcePath,
                        TargetBucket = transferStatus.TargetBucket,
                        TargetPath = transferStatus.TargetPath,
                        TargetServerUrl = transferStatus.TargetServerUrl,
                        Progress = progress
                    }
                };

                // The send happens only when the entry exists.
                await notificationWebSocketGroup.SendAsync(newNotification);
            }
        }
        catch (Exception ex)
        {
            try
            {
                var logger = loggerFactory?.CreateLogger<CloudController>();
                logger?.LogError(ex, "Failed to send WebSocket notification for transfer {TransferId}", transferId);
            }
            catch { }
        }
    }
    
    /// <summary>
    /// Safe version that doesn't depend on controller instance - polls server directly instead of listening for callbacks
    /// </summary>
    private static async Task MonitorP2PTransferProgressAsyncSafe(
        string transferId,
        string serverTransferId,
        CloudAccount sourceAccount,
        LocalHttpProviderService providerService,
        CancellationToken cancellationToken,
        TorraRix.Web.IWebSocketGroup<TorraRix.Desktop.Services.Models.Notification> notificationWebSocketGroup,
        ILoggerFactory loggerFactory)
    {
        // Polls the source server for one P2P transfer every 500 ms, copies each answer into the
        // local entry and notifies clients when the status changes notably. It ends on
        // "completed", "failed" or "cancelled". Errors are retried after one second; other states,
        // such as "paused", keep the loop polling.
        ILogger? logger = null;

        try
        {
            logger = loggerFactory?.CreateLogger<CloudController>();

            logger?.LogInformation("Starting P2P transfer monitoring for TransferId: {TransferId}, ServerTransferId: {ServerTransferId}",
                transferId, serverTransferId);

            // Monitor the transfer progress by polling the server
            int lastProgress = -1;
            bool isCompleted = false;

            // lastProgress starts at -1, so the first answer with a percentage of 0 or more is
            // always sent. After that, a notification goes out when the percentage moves at least
            // one point from the last value sent, which is stored truncated. For example, after
            // sending 12.7 (stored as 12), 13.4 is sent; after storing 13, 13.6 is not. The caller
            // passes CancellationToken.None, so the loop ends only on a terminal status or one of
            // the breaks below.
            while (!isCompleted && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // The server is asked by its own id; the local entry is updated under the
                    // local id.
                    var status = await providerService.GetPeerToPeerTransferStatusAsync(sourceAccount, serverTransferId, cancellationToken);
                    
                    if (status != null)
                    {
                        // Update local transfer status
                        lock (_transferLock)
                        {
                            if (_activeTransfers.TryGetValue(transferId, out var transferStatus))
                            {
                                // The server's status replaces the local one on every poll,
                                // including a local "paused" or "cancelled", until the server's
                                // own value changes. Progress is truncated to an int.
                                transferStatus.Status = status.Status;
                                transferStatus.Progress = (int)status.ProgressPercentage;
                                transferStatus.BytesTransferred = status.TransferredBytes;
                                transferStatus.TotalBytes = status.TotalBytes;
                                if (status.EndTime.HasValue)
                                {
                                    transferStatus.EndTime = status.EndTime.Value;
                                }
                                if (!string.IsNullOrEmpty(status.ErrorMessage))
                                {
                                    transferStatus.ErrorMessage = status.ErrorMessage;
                                }
                                _activeTransfers[transferId] = transferStatus;
                            }
                        }

                        // Send progress notification if progress changed significantly
                        // This is safe as long as we handle exceptions gracefully
                        if (Math.Abs(status.ProgressPercentage - lastProgress) >= 1.0 || 
                            status.Status == "completed" || 
                            status.Status == "failed" || 
                            status.Status == "cancelled")
                        {
                            // Terminal states are always sent, even without a change in
                            // percentage.
                            await SendTransferProgressNotificationSafe(transferId, status, notificationWebSocketGroup, loggerFactory);
                            lastProgress = (int)status.ProgressPercentage;
                        }

                        // Only these three strings end monitoring; any other server status keeps
                        // the loop going.
                        isCompleted = status.Status == "completed" || status.Status == "failed" || status.Status == "cancelled";
                        
                        if (isCompleted)
                        {
                            logger?.LogInformation("P2P transfer completed for TransferId: {TransferId} with status: {Status}", transferId, status.Status);
                        }
                    }

                    // Wait before next poll
                    if (!isCompleted)
                    {
                        // The 500 ms wait also runs after a null answer, so such a server is
                        // polled at the same rate.
                        await Task.Delay(500, cancellationToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Monitoring was cancelled, exit gracefully
                    // The async operation may still be running on server
                    break;
                }
                catch (Exception ex)
                {
                    // Error polling, but don't abort - might be transient network issue
                    logger?.LogWarning(ex, "Error polling transfer status for {TransferId}, will retry", transferId);
                    
                    // Wait a bit before retrying on error
                    try
                    {
                        // There is no retry limit: a server that keeps failing is polled every
                        // second until it gives a terminal answer.
                        await Task.Delay(1000, cancellationToken);
                    }
                    catch
                    {
                        // Reached only if the delay itself throws, which requires a cancellable
                        // token.
                        break;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Logged as a normal stop; the entry keeps its last status.
            logger?.LogInformation("P2P transfer monitoring cancelled for TransferId: {TransferId}", transferId);
        }
        catch (Exception ex)
        {
            try 
            { 
                // Failures outside the polling loop mark the entry "failed" with a "Monitoring
                // failed:" prefix.
                logger?.LogError(ex, "P2P transfer monitoring failed for TransferId: {TransferId}", transferId); 
                
                lock (_transferLock)
                {
                    if (_activeTransfers.TryGetValue(transferId, out var status))
                    {
                        status.Status = "failed";
                        status.ErrorMessage = "Monitoring failed: " + ex.Message;
                        status.EndTime = DateTime.UtcNow;
                        _activeTransfers[transferId] = status;
                    }
                }
            }
            catch { }
        }
    }
    
    /// <summary>
    /// Safe version that doesn't depend on controller instance
    /// </summary>
    private static async Task SendTransferProgressNotificationSafe(
        string transferId,
        LocalHttpProviderService.P2PTransferStatusResponse status,
        TorraRix.Web.IWebSocketGroup<TorraRix.Desktop.Services.Models.Notification> notificationWebSocketGroup,
        ILoggerFactory loggerFactory)
    {
        // Builds the notification from the server's status response instead of the local entry, so
        // paths, totals and start time are the server's. Speed is bytes since that start time,
        // times 8.
        try
        {
            // Uses the server's StartTime, so the elapsed time depends on the clock of the server
            // that reported it.
            var totalTransferTime = DateTime.UtcNow - status.StartTime;
            var speed = 0.0;
            if (totalTransferTime.TotalSeconds > 0 && status.TransferredBytes > 0)
            {
                speed = (double)status.TransferredBytes / totalTransferTime.TotalSeconds;
            }

            var newNotification = new TorraRix.Desktop.Services.Models.Notification()
            {
                Type = TorraRix.Desktop.Services.Models.NotificationType.Transfer,
                Data = new
                {
                    TransferId = transferId,
                    TransferType = "P2P",
                    Status = status.Status,
                    SourceProvider = "LocalHttp",
                    SourcePath = $"{status.SourceBucket}/{status.SourcePath}",
                    BytesTransferred = status.TransferredBytes,
                    TotalBytes = status.TotalBytes,
                    ErrorMessage = status.ErrorMessage ?? string.Empty,
                    FileName = Path.GetFileName(status.SourcePath) ?? status.SourcePath,
                    SourceBucket = status.SourceBucket,
                    Speed = speed * 8,
                    MethodSpeed = totalTransferTime,
                    StartTime = status.StartTime,
                    EstimatedCompletionTime = DateTime.UtcNow,
                    S2TBucket = status.SourceBucket,
                    S2TPath = status.SourcePath,
                    TargetBucket = status.TargetBucket,
                    TargetPath = status.TargetPath,
                    TargetServerUrl = status.TargetServerUrl,
                    Progress = status.ProgressPercentage
                }
            };

            // Failures are logged through the optional factory and never reach the monitoring
            // loop.
            await notificationWebSocketGroup.SendAsync(newNotification);
        }
        catch (Exception ex)
        {
            try
            {
                var logger = loggerFactory?.CreateLogger<CloudController>();
                logger?.LogError(ex, "Failed to send progress notification for transfer {TransferId}", transferId);
            }
            catch { }
        }
    }

    #region Transfer history recording

    /// <summary>
    /// Inserts a history record and returns what the service's Insert returns, or null when there
    /// is no token or the insert throws. Callers keep the result and pass it to
    /// UpdateTransferHistoryAsync, which ignores null, so a history failure never stops a transfer.
    /// </summary>
    private async Task<TransferHistory?> RecordTransferHistoryAsync(
        string? token,
        TransferHistoryOrigin origin,
        TransferHistoryDirection direction,
        TransferStatus status,
        Guid? sourceCloudAccountId,
        CloudProvider? sourceCloudProvider,
        string? sourceBucket,
        string? sourcePath,
        Guid? destinationCloudAccountId,
        CloudProvider? destinationCloudProvider,
        string? destinationBucket,
        string? destinationPath,
        long totalSize,
        string? name)
    {
        try
        {
            // With no token, nothing is sent to the backend and the transfer goes ahead without
            // history.
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }

            // TotalObjects is fixed at 1, and null strings become empty. StartDate is taken here,
            // after whatever the caller did before the call.
            var history = new TransferHistory
            {
                Origin = origin,
                Direction = direction,
                TransferStatus = status,
                SourceCloudAccountId = sourceCloudAccountId,
                SourceCloudProvider = sourceCloudProvider,
                SourceBucket = sourceBucket ?? string.Empty,
                SourcePath = sourcePath ?? string.Empty,
                DestinationCloudAccountId = destinationCloudAccountId,
                DestinationCloudProvider = destinationCloudProvider,
                DestinationBucket = destinationBucket ?? string.Empty,
                DestinationPath = destinationPath ?? string.Empty,
                StartDate = DateTime.UtcNow,
                TotalSize = totalSize,
                TotalObjects = 1,
                Name = name ?? string.Empty
            };

            // The inserted record is what later updates modify and send back.
            return await _transferHistoryService.Insert(history, token);
        }
        catch (Exception ex)
        {
            // Only a warning is logged; the caller continues with a null record.
            _loggerFactory?.CreateLogger<CloudController>().LogWarning(ex, "Failed to record transfer history");
            return null;
        }
    }

    /// <summary>
    /// Sets a history record's final or interim state and sends it to the backend. Sizes and counts
    /// replace the earlier values instead of being added to them. A missing token or record makes
    /// it do nothing, and failures are only logged.
    /// </summary>
    private async Task UpdateTransferHistoryAsync(
        string? token,
        TransferHistory? history,
        TransferStatus status,
        long transferredSize = 0,
        long transferredObjects = 0,
        long failedObjects = 0,
        double averageSpeed = 0.0,
        string? errorMessage = null)
    {
        try
        {
            // Callers pass the possibly null record straight from RecordTransferHistoryAsync; this
            // check makes that harmless.
            if (string.IsNullOrEmpty(token) || history is null)
            {
                return;
            }

            // ErrorMessage is overwritten even with null, so a success clears any earlier message.
            history.TransferStatus = status;
            history.TransferredSize = transferredSize;
            history.TransferredObjects = transferredObjects;
            history.FailedObjects = failedObjects;
            history.ErrorMessage = errorMessage;

            // Every terminal status stamps EndDate; InProgress leaves it unchanged.
            if (status is TransferStatus.Completed or TransferStatus.Failed or TransferStatus.Cancelled)
            {
                history.EndDate = DateTime.UtcNow;
            }

            // A speed is derived only for Completed when none was given. It uses transferredSize,
            // or TotalSize if that is 0, over at least one second. For example, 104,857,600 bytes
            // over 8 s gives 13,107,200 bytes/s, and 0 bytes leaves the speed at 0.
            if (averageSpeed == 0.0 && status == TransferStatus.Completed && history.EndDate.HasValue)
            {
                var size = transferredSize > 0 ? transferredSize : history.TotalSize;
                var duration = Math.Max(1.0, (history.EndDate.Value - history.StartDate).TotalSeconds);
                if (size > 0)
                {
                    averageSpeed = size / duration;
                }
            }

            // The given or derived speed replaces any earlier value, 0 included.
            history.AverageSpeed = averageSpeed;

            // The whole record, carrying its backend id, goes back through UpdateStatus with the
            // same token used for the insert.
            await _transferHistoryService.UpdateStatus(history, token);
        }
        catch (Exception ex)
        {
            // Logs the record id when there is one; a failed update leaves the backend record as
            // it was.
            _loggerFactory?.CreateLogger<CloudController>().LogWarning(ex, "Failed to update transfer history {Id}", history?.Id);
        }
    }

    #endregion
}
