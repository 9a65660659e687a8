using TorraRix.Cloud.Transfer;
using TorraRix.Desktop.Services.Models;
using System.Text.Json.Serialization;

namespace TorraRix.Desktop.Services.Core
{
    /// <summary>
    /// Defines the states of a circuit breaker.
    /// </summary>
    public enum CircuitState
    {
        /// <summary>
        /// Closed is 0, so a default-initialised value reads as Closed.
        /// </summary>
        Closed = 0,
        Open = 1,
        HalfOpen = 2
    }

    /// <summary>
    /// Defines file state metadata enums stored in the synchronization cache.
    /// </summary>
    public enum FileState 
    { 
        /// <summary>
        /// Fully synced and available
        /// </summary>
        Normal=0,
        /// <summary>
        /// Temporary local status for unclosed file operations.
        /// </summary>
        Temporary = 1, 
        /// <summary>
        /// A downloading operation is in process.
        /// </summary>
        Downloading = 2,
        /// <summary>
        /// The file has been changed or added locally and is scheduled for upload.
        /// </summary>
        Uploading = 4, 
        /// <summary>
        /// The file is being deleted.
        /// </summary>
        Deleting = 8, 
        /// <summary>
        /// File is added to the ignore list and will not be sent to the cloud.
        /// </summary>
        Ignore = 16, 
        /// <summary>
        /// Values are single bits apart from Normal = 0. Keep any new member a distinct power of
        /// two so values stay separable. The enum has no Flags attribute, however.
        /// </summary>
        RenameDeleting = 32 ,
        /// <summary>
        /// Tombstone marking an object as deleted.
        /// </summary>
        Deleted = 64,
        /// <summary>
        /// A read operation is in process.
        /// </summary>
        Reading = 128,
        /// <summary>
        /// Values follow the doubling sequence: 128, then 256, then 512.
        /// </summary>
        Error = 256,

        /// <summary>
        /// Temporary rename state
        /// </summary>
        Renaming = 512,

        /// <summary>
        /// Names the agent and the engine also use, kept to the states the workers react to:
        /// a requested download is Downloading, a read-only fetch Reading, a requested delete
        /// Deleting, a local copy Normal, a cloud-only placeholder (archived, online only)
        /// Temporary, a removed row Deleted; a mirror re-check downloads (Pending).
        /// </summary>
        DownloadRequested = Downloading,
        ReadDownloadRequested = Reading,
        DeleteRequested = Deleting,
        Local = Normal,
        Archived = Temporary,
        OnlineOnly = Temporary,
        Removed = Deleted,
        Pending = Downloading,
        /// <summary>
        /// A backed-up file that is tracked but not to be uploaded now.
        /// </summary>
        LocalOnly = 1024
    }

    /// <summary>
    /// Provides the operation context for file transfer mode, or specifically the objective of a transfer.
    /// </summary>
    public enum FileTransferMode
    {
        /// <summary>
        /// Copies content from the local file system to cloud storage.
        /// </summary>
        Upload = 1,
        /// <summary>
        /// Copies content from cloud storage to the local file system.
        /// </summary>
        Download = 2,
        /// <summary>
        /// Deletes content from cloud storage, or deletes local cache entries or files.
        /// </summary>
        Delete = 4,
        /// <summary>
        /// Encrypts source items for transfer. 
        /// </summary>
        Encrypt = 8, 
        /// <summary>
        /// Decrypts source items for transfer/storage.
        /// </summary>
        Decrypt = 16,
        /// <summary>
        /// Copies objects remotely within cloud storage interface.
        /// </summary>
        Copy = 32,
        /// <summary>
        /// Moves objects remotely within cloud storage interface.
        /// </summary>
        Move = 64, 
        /// <summary>
        /// Renames objects remotely within cloud storage interface.
        /// </summary>
        Rename  = 128,
        /// <summary>
        /// The agent's names for the data transfers it records (uploads and downloads) and for
        /// short operations it does not record.
        /// </summary>
        UploadStream = Upload,
        DownloadStream = Download,
        DeleteShort = Delete,
        MapFiles = 256,
        MapDirectory = 512,
    }

    /// <summary>
    /// Provides the operation context for an operation jobs queue.
    /// </summary>
    public enum OperationType 
    { 
        /// <summary>
        /// Exiting the application.
        /// </summary>
        AppExit = 1, 

        /// <summary>
        /// EndpointExecution
        /// </summary>
        EndpointExecution = 2,

        /// <summary>
        /// Requesting an exit from the application.
        /// </summary>
        AppExitRequested = 3,

        /// <summary>
        /// Names the agent uses: Exit for the exit, Exiting for a requested exit; Update and
        /// PostAppNotify tell clients that data changed or an app notice was posted.
        /// </summary>
        Exit = AppExit,
        Exiting = AppExitRequested,
        Update = 4,
        PostAppNotify = 5,
    }

    /// <summary>
    /// Defines the kind of storage a drive represents.
    /// </summary>
    public enum StorageType
    {
        /// <summary>
        /// A synchronized cloud drive.
        /// </summary>
        CloudDrive = 1,
        /// <summary>
        /// A cloud backup.
        /// </summary>
        CloudBackup = 2,
        /// <summary>
        /// A direct upload to a cloud storage bucket.
        /// </summary>
        DirectUpload = 4,
        /// <summary>
        /// Any cloud storage, when no drive or backup is known.
        /// </summary>
        Cloud = 8,
    }
}
