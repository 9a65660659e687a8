/*
 * Describes a shared cloud drive in full. It holds the drive's identifiers, name, storage
 * settings, encryption and delete flags, drive and sync types, the whole CloudAccount behind it,
 * and lists of linked projects, users and user groups. Every property reads and writes its private
 * field directly, with no checks.
 */
namespace TorraRix.Services.DTO;

using TorraRix.Data;
    using TorraRix.Entities;

public class SharedCloudDriveWithDetailsDTO : IDTO
{
    Guid _id;
    Guid _accountId;
    Guid _creatorUserId;
    Guid _cloudAccountId;
    Boolean _active;
    String _name;
    String _prefix;
    String _prefixId;
    String _storageId;
    String _storageName;
    /// <summary>
    /// Any Int32 is accepted here, zero and negative values included; no range is enforced in this
    /// class.
    /// </summary>
    Int32 _objectsPerFolder;
    Boolean _allowDelete;
    Boolean _localCacheEncrypted;
    /// <summary>
    /// LocalCacheEncrypted and CloudObjectsEncrypted are separate flags, so the local cache and the
    /// cloud objects can differ in this respect.
    /// </summary>
    Boolean _cloudObjectsEncrypted;

    SharedCloudDriveType _driveType;
    SharedCloudDriveSyncType _syncType;
    /// <summary>
    /// Deleted is kept apart from Active, and nothing in this class ties one to the other.
    /// </summary>
    Boolean _deleted;

    CloudAccount _cloudAccount;
    /// <summary>
    /// These three lists start empty, not null.
    /// </summary>
    List<SharedCloudDriveProjectDTO> _projects = new List<SharedCloudDriveProjectDTO>();
    List<UserSharedCloudDrivePermissionDTO> _users = new List<UserSharedCloudDrivePermissionDTO>();
    List<UserGroupSharedCloudDrivePermissionDTO> _groups = new List<UserGroupSharedCloudDrivePermissionDTO>();

    public Guid Id { get => _id; set => _id = value; }
    public Guid AccountId { get => _accountId; set => _accountId = value; }
    public Guid CreatorUserId { get => _creatorUserId; set => _creatorUserId = value; }
    public Guid CloudAccountId { get => _cloudAccountId; set => _cloudAccountId = value; }
    public Boolean Active { get => _active; set => _active = value; }
    public String Name { get => _name; set => _name = value; }
    public String Prefix { get => _prefix; set => _prefix = value; }
    public String PrefixId { get => _prefixId; set => _prefixId = value; }
    public String StorageId { get => _storageId; set => _storageId = value; }
    public String StorageName { get => _storageName; set => _storageName = value; }
    public Int32 ObjectsPerFolder { get => _objectsPerFolder; set => _objectsPerFolder = value; }
    public Boolean AllowDelete { get => _allowDelete; set => _allowDelete = value; }
    public Boolean LocalCacheEncrypted { get => _localCacheEncrypted; set => _localCacheEncrypted = value; }
    public Boolean CloudObjectsEncrypted { get => _cloudObjectsEncrypted; set => _cloudObjectsEncrypted = value; }
    public CloudAccount CloudAccount { get => _cloudAccount; set => _cloudAccount = value; }
    public List<SharedCloudDriveProjectDTO> ProjectsData { get => _projects; set => _projects = value; }
    public List<UserSharedCloudDrivePermissionDTO> UsersData { get => _users; set => _users = value; }
    public List<UserGroupSharedCloudDrivePermissionDTO> GroupsData { get => _groups; set => _groups = value; }
    public SharedCloudDriveType DriveType { get => _driveType; set => _driveType = value; }
    public SharedCloudDriveSyncType SyncType { get => _syncType; set => _syncType = value; }
    public Boolean Deleted { get => _deleted; set => _deleted = value; }
}
