using TorraRix.Cloud.Transfer;
using TorraRix.Desktop.Services.Core;
using TorraRix.Entities;
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace TorraRix.Desktop.Services.Models
{
    /// <summary>
    /// Represents the strategy used for synchronizing cloud storage with local option.
    /// </summary>
    public enum CloudDriveSyncType
    {
        /// <summary>
        /// A file transfer mode that streams files to objects.
        /// </summary>
        Stream = 1,
        /// <summary>
        /// A file transfer mode that maintains a full mirror of files on a mapped local file system path.
        /// </summary>
        Mirror = 2
    }

    /// <summary>
    /// Defines the type of cloud storage drive.
    /// </summary>
    public enum CloudDriveType
    {
        /// <summary>
        /// A virtual drive, typically mounted as a file system.
        /// </summary>
        VirtualDrive = 1,
        /// <summary>
        /// A standard local file system path.
        /// </summary>
        LocalPath = 2,
        /// <summary>
        /// Names the agent uses for a plain local folder.
        /// </summary>
        Local = LocalPath,
        LocalDrive = LocalPath,
    }


    /// <summary>
    /// Declares the states under which the object should be able to handle internal commands.
    /// </summary>
    public enum DesktopAgentCommand
    {
        /// <summary>
        /// Start is 0, so a default value means Start. The other members are single bits.
        /// </summary>
        Start = 0,
        /// <summary>
        /// Dispose of all unmanaged resources.
        /// </summary>
        Dispose = 1,
        /// <summary>
        /// Pause operations without clearing resources allocated.
        /// </summary>
        Pause = 2,
        /// <summary>
        /// Resume operations.
        /// </summary>
        Resume = 4,

        /// <summary>
        /// Interrupt operations and exit the application.
        /// </summary>
        Exit = 8,

        /// <summary>
        /// Request an exit from the host environment.
        /// </summary>
        RequestExit = 16,

        /// <summary>
        /// Names the agent's command route uses: Stop disposes, ExitForced requests the exit;
        /// the others are single bits with no work attached.
        /// </summary>
        Stop = Dispose,
        ExitForced = RequestExit,
        None = 32,
        SignIn = 64,
        SignOut = 128,
        AttachStorage = 256,
        DettachStorage = 512
    }

    /// <summary>
    /// Specifies the types of notifications that can be sent, including progress, user notifications, and application notifications.
    /// </summary>
    public enum NotificationType
    {
        /// <summary>
        /// Members are distinct powers of two. Add new kinds as the next free bit, 16.
        /// </summary>
        Progress = 1,
        UserNotification = 2,
        AppNotification = 4,
        AppUpdateProgress = 8,
        /// <summary>
        /// Names the agent sends under: transfers as progress, alerts as user notifications,
        /// application events as app notifications; operations and update states get their own bits.
        /// </summary>
        Transfer = Progress,
        Alert = UserNotification,
        Application = AppNotification,
        Operation = 16,
        UpdateState = 32
    }

    /// <summary>
    /// Provides an interface for accessing the backend info.
    /// </summary>
    public interface ICloudInfoProvider
    {
        /// <summary>
        /// Gets the cloud info of all properties of the provider. Read-only.
        /// </summary>
        ICloudInfo CloudInfo { get; }
    }

    /// <summary>
    /// Declares the properties used to create and map a cloud storage resource.
    /// </summary>
    public interface ICloudInfo
    {
        /// <summary>
        /// Gets the unique identifier.
        /// </summary>
        string Id { get; }
        /// <summary>
        /// Nullable: a drive that is not shared may carry no shared drive id.
        /// </summary>
        string? SharedDriveId { get; set; }
        bool Active { get; set; }

        /// <summary>
        /// Gets or sets the name. Used to represent the human-readable name of the drive item.
        /// </summary>
        string Name { get; set; }
        /// <summary>
        /// LocalPath is required, while PermanentLocalPath may be null.
        /// </summary>
        string LocalPath { get; set; }
        string? PermanentLocalPath { get; set; }

        /// <summary>
        /// Prefix, PrefixId, StorageId and StorageName are read-only through this interface.
        /// </summary>
        string Prefix { get; }
        string PrefixId { get; }
        string StorageId { get; }
        string StorageName { get; }
        /// <summary>
        /// The sync interval is in seconds.
        /// </summary>
        int SyncIntervalSeconds { get; set; }
        ICloudAccount Account { get; set; }
        TransferOptions TransferOptions { get; set; }

        /// <summary>
        /// Gets the storage type of this instance.
        /// </summary>
        [JsonIgnore]
        StorageType StorageType { get; }
        /// <summary>
        /// A byte limit on the local cache. It pairs with the settable IFileStateManager.CacheSize.
        /// </summary>
        long MaximumCacheSize { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this instance is shared.
        /// </summary>
        bool SharedDrive { get; set; }
        /// <summary>
        /// RotationalCache, PermissionType and LocalCacheEncrypted can all be set after
        /// construction.
        /// </summary>
        bool RotationalCache { get; set; }
        ResourcePermissionType PermissionType { get; set; }
        bool LocalCacheEncrypted { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether the cloud objects are encrypted.
        /// </summary>
        bool CloudObjectsEncrypted {  get; set; }

        /// <summary>
        /// Indicates whether the drive is parent style.
        /// </summary>
        bool IsParentStyle { get; }
        /// <summary>
        /// Whether the drive can remove a folder or prefix and everything below it in a single operation.
        /// </summary>
        bool SupportsFolderCascadeDelete { get; }

        /// <summary>
        /// Gets or sets whether files are kept after upload.
        /// </summary>
        public bool KeepFileAfterUpload { get; set; }
    }

    /// <summary>
    /// A synchronised drive model: the cloud info plus drive-level settings.
    /// </summary>
    public interface ICloudDriveModel : ICloudInfo
    {
        /// <summary>
        /// Settable, unlike DriveName and DriveType, which are read-only here.
        /// </summary>
        int ObjectsPerFolder { get; set; }
        string DriveName { get; }
        bool AllowDelete { get; set; }
        CloudDriveType DriveType { get; }
        CloudDriveSyncType SyncType { get; set; }
        UserModel UserModel { get; set; }
    }

    /// <summary>
    /// Every member is nullable except Active, so a blank entry can exist before it is configured.
    /// </summary>
    public interface INFSClientModel
    {
        string? Id { get; set; }
        string? Name { get; set; }
        string? NFSShare { get; set; }
        string? Version { get; set; }
        string? LocalPath { get; set; }
        bool Active { get; set; }
    }

    /// <summary>
    /// Credential fields sit beside IsAuthenticated. All of them are nullable, so callers must
    /// handle missing values.
    /// </summary>
    public interface ISMBClientModel
    {
        string? Id { get; set; }
        string? Name { get; set; }
        string? SMBShare { get; set; }
        string? Version { get; set; }
        string? LocalPath { get; set; }
        bool Active { get; set; }
        bool IsAuthenticated { get; set; }
        string? Username { get; set; }
        string? Password { get; set; }
        string? Domain { get; set; }
    }

    /// <summary>
    /// Resource target of some shared drive operations.
    /// </summary>
    public enum SharedDriveOperation
    {
        /// <summary>
        /// Values are distinct bits: 1, 2 and 4.
        /// </summary>
        Upload = 1,
        Delete = 2,
        CreateFolder = 4
    }

}
