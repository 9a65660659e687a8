using TorraRix.Cloud;
using TorraRix.Cloud.Transfer;
using TorraRix.Desktop.Services.Core;
using TorraRix.Entities;
using System;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace TorraRix.Desktop.Services.Models
{
    /// <summary>
    /// Settings for one cloud backup. Its ICloudInfo members let the path and key helpers in
    /// CloudInfoExtensions treat it the same way as a drive.
    /// </summary>
    public class CloudBackupModel : ICloudBackupModel
    {
        /// <summary>
        /// System.Text.Json runs this constructor before it applies stored values. Fields missing
        /// from saved data therefore keep these values: a fresh Id, Active, and a 3600-second (one
        /// hour) interval.
        /// </summary>
        public CloudBackupModel()
        {
            Id = Guid.NewGuid().ToString();
            Active = true;
            TransferOptions = new TransferOptions();
            SyncIntervalSeconds = 3600;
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
        public int SyncIntervalSeconds { get; set; }

        /// <summary>
        /// DefaultValue is only metadata and assigns nothing. The real starting value comes from
        /// the constructor or an initializer, as with KeepFileAfterUpload.
        /// </summary>
        [DefaultValue(0)]
        public long MaximumCacheSize { get; set; }

        [DefaultValue(false)]
        public bool LocalCacheEncrypted { get; set; }
        [DefaultValue(false)]
        public bool CloudObjectsEncrypted { get; set; }
        [DefaultValue(true)]
        public bool KeepFileAfterUpload { get; set; } = true;

        /// <summary>
        /// Reads Account, so Account must be set first or this throws NullReferenceException.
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
        /// Also needs a non-null Account. BackBlaze counts as parent-style but is not in this list.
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

        public TransferOptions TransferOptions { get; set; }
        public CloudAccount Account { get; set; }

        /// <summary>
        /// Always <see cref="StorageType.CloudBackup"/> — satisfies <see cref="ICloudInfo"/>
        /// so backups can be handled wherever both are expected.
        /// </summary>
        public StorageType StorageType => StorageType.CloudBackup;

        [DefaultValue(false)]
        public bool SharedDrive { get; set; }

        [DefaultValue(false)]
        public bool RotationalCache { get; set; }

        /// <summary>
        /// The attribute does not set this. A new instance holds the enum's zero value until it is
        /// assigned.
        /// </summary>
        [DefaultValue(ResourcePermissionType.ReadBlobWrite)]
        public ResourcePermissionType PermissionType { get; set; }

        ICloudAccount ICloudInfo.Account
        {
            get => Account;
            // The cast throws InvalidCastException for any ICloudAccount that is not a
            // CloudAccount.
            set => Account = (CloudAccount)value;
        }

    }
}
