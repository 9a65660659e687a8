/*
 * Holds the stored settings of one cloud drive: the account and storage it binds to, the local
 * folder it mirrors, and how syncing, caching, encryption and deletion behave. The constructor
 * sets the starting values for a new drive. Two read-only flags are derived from the account's
 * provider, so Account must be assigned before either is read. StorageType is fixed and kept out
 * of JSON, and the explicit ICloudInfo.Account lets interface-typed code read and replace the
 * account.
 */
using TorraRix.Cloud;
using TorraRix.Cloud.Transfer;
using TorraRix.Desktop.Services.Core;
using TorraRix.Entities;
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorraRix.Desktop.Services.Models
{
    public class CloudDriveModel : ICloudDriveModel
    {
        public CloudDriveModel()
        {
            // Each new instance gets a fresh GUID string, which the public setter can overwrite
            // with a stored Id.
            Id = Guid.NewGuid().ToString();
            Active = true;
            // 21600 seconds is six hours between syncs.
            SyncIntervalSeconds = 21600;
            ObjectsPerFolder = 1000;
            TransferOptions = new TransferOptions();
            SyncType = CloudDriveSyncType.Stream;
            DriveType = CloudDriveType.VirtualDrive;
            PermissionType = TorraRix.Entities.ResourcePermissionType.ReadBlobWrite;
        }

        public string Id { get; set; }
        public string? SharedDriveId { get; set; }
        public bool Active { get; set; }
        public string Name { get; set; }

        public string LocalPath { get; set; }

        // For Cloud Backup, LocalPath contains the fullpath of the original local
        // directory.  PermanentLocalPath contains the full path of the directory
        // where local content is mirrored to, so that the original can be safely
        // altered while the comparison can be done with the mirrored version.
        public string? PermanentLocalPath { get; set; }
        public string? Prefix { get; set; }
        public string? PrefixId { get; set; }
        public string StorageId { get; set; }
        public string StorageName { get; set; }

        public string? DriveName { get; set; }
        public int SyncIntervalSeconds { get; set; }
        public int ObjectsPerFolder { get; set; }
        public long MaximumCacheSize { get; set; }

        // If set to true allows deleting the cloud objects and local
        // cache when deleting a directory, cloud obj or local cache file.
        public bool AllowDelete { get; set; }


        [DefaultValue(false)]
        public bool SharedDrive { get; set; }

        [DefaultValue(false)]
        public bool RotationalCache { get; set; }

        [DefaultValue(false)]
        public bool LocalCacheEncrypted { get; set; }

        [DefaultValue(false)]
        public bool CloudObjectsEncrypted { get; set; }

        /// <summary>
        /// Unlike the DefaultValue attributes on the false flags, which are only metadata, this
        /// initializer actually makes new instances keep files after upload.
        /// </summary>
        [DefaultValue(true)]
        public bool KeepFileAfterUpload { get; set; } = true;

        /// <summary>
        /// True for DigitalOcean, BackBlaze, Gdrive and Azure accounts; any other provider gives
        /// false.
        /// </summary>
        public bool IsParentStyle
        {
            get
            {
                return Account.CloudType == CloudProvider.DigitalOcean ||
                    Account.CloudType == CloudProvider.BackBlaze ||
                    Account.CloudType == CloudProvider.Gdrive ||
                    Account.CloudType == CloudProvider.Azure;
            }
        }

        /// <summary>
        /// True only for Azure, Gdrive and DigitalOcean, so BackBlaze counts as parent-style here
        /// but gives false.
        /// </summary>
        public bool SupportsFolderCascadeDelete
        {
            get
            {
                return Account.CloudType == CloudProvider.Azure ||
                Account.CloudType == CloudProvider.Gdrive ||
                Account.CloudType == CloudProvider.DigitalOcean;
            }
        }

        [DefaultValue(ResourcePermissionType.ReadBlobWrite)]
        public ResourcePermissionType PermissionType { get; set; }

        public CloudDriveType DriveType { get; set; }
        public CloudDriveSyncType SyncType { get; set; }
        public TransferOptions TransferOptions { get; set; }
        public CloudAccount Account { get; set; }
        public UserModel UserModel { get; set; }

        /// <summary>
        /// Always CloudDrive, and ignored by System.Text.Json, so it is not written to serialized
        /// drive settings.
        /// </summary>
        [JsonIgnore]
        public StorageType StorageType { get => StorageType.CloudDrive; }

        ICloudAccount ICloudInfo.Account
        {
            get => Account;
            // The cast means only a CloudAccount can be assigned through the interface; any other
            // ICloudAccount implementation throws InvalidCastException.
            set => Account = (CloudAccount)value;
        }
    }

 
}
