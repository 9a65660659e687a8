/*
 * Cloud drive service contract exposing its uploader, downloader, encryptor, OS integration and
 * file state manager, plus per-path state and object-info queries. State can be set for one path
 * or for a prefix. A sync request returns a SyncRequestOutcome synchronously instead of a Task.
 */
using TorraRix.Cloud.Storage;
using TorraRix.Desktop.Services.Core;
using TorraRix.Desktop.Services.Models;

namespace TorraRix.Desktop.Services;

public interface ICloudDriveService : IFileSynchronizer, ICloudInfoProvider, TorraRix.Servives.IRunnableService
{
    IFileUploader Uploader { get; }
    IFileDownloader Downloader { get; }
    ICloudDriveOsService OsService { get; }
    ICloudDriveModel CloudInfo { get; }
    IFileStateManager FileStateManager { get; }
    IFileEncryptor Encryptor { get; }
    FileState GetObjectState(string path);
    IReadOnlyList<(string Path, FileState State)> GetAllObjectStates();
    void SetObjectState(string path, FileState state);
    /// <summary>
    /// Takes a prefix path, where SetObjectState takes a single object path.
    /// </summary>
    void SetDirectoryObjectsState(string prefixPath, FileState state);
    ObjectInfoModel GetObjectInfo(string path);
    FileStateModel GetObjectInfoModel(string path);
    ObjectInfoModel[] GetObjectsInfo(string path);
    ObjectInfoModel[] GetAllObjectsInfo(string path);
    ObjectInfoModel[] GetAllNestedObjectsInfo(string path);
    Task ReadObject(string path);
    Task DeletecEncryptedObjectFromCache(string path);
    Task CreateCloudFolderAsync(string localPath, CancellationToken cancellationToken);

    bool CancelInFlightUpload(string path);

    /// <summary>
    /// With the defaults, this targets the root path "/" with no id.
    /// </summary>
    SyncRequestOutcome RequestSynchronizeObjects(string path = "/", string? id = null);

    /// <summary>
    /// These are read-only here, unlike the settable counterparts on ICloudDriveOsService.
    /// </summary>
    string DatabaseGeneration { get; }
    bool AdoptedExistingRecords { get; }
    /// <summary>
    /// The timestamps are nullable, so callers must handle a null value.
    /// </summary>
    DateTime? InitialSyncCompletedUtc { get; }
    DateTime? LastSyncCompletedUtc { get; }
    bool InitialSyncCompleted { get; }
}
