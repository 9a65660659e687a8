/*
 * Backend operations on agent cloud storage accounts, each authorized by a token string. The
 * general bucket calls name a bucket only, while the IDrive variants also take a cloud account id,
 * so they can address a bucket under a specific account. Region listing and usage queries complete
 * the set.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Services;

namespace TorraRix.Desktop.Services.Backend;

public interface IAgentCloudAccountService
{
    Task<CloudAccount> AddStorage(string token, AddStorageRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both delete variants report their result as a bool, where the bucket calls return a plain
    /// Task.
    /// </summary>
    Task<bool> DeleteStorage(string token, Guid id, CancellationToken cancellationToken = default);
    Task CreateBucket(string token, string bucketName, CancellationToken cancellationToken = default);
    Task DeleteBucket(string token, string bucketName, CancellationToken cancellationToken = default);
    Task<BucketInfoResponse> GetBucketInfo(string token, string bucketName, CancellationToken cancellationToken = default);
    Task<CloudInfoResponse> GetCloudInfoResponse(string token, CancellationToken cancellationToken = default);

    // IDrive-specific methods
    Task<CloudAccount> IDriveAddStorage(string token, CreateIDriveStorageRequest request, CancellationToken cancellationToken = default);
    Task<bool> IDriveDeleteStorage(string token, Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// The IDrive bucket calls need the cloud account id before the bucket name, unlike
    /// CreateBucket and DeleteBucket above.
    /// </summary>
    Task IDriveCreateBucket(string token, Guid cloudAccountId, string bucketName, CancellationToken cancellationToken = default);
    Task IDriveDeleteBucket(string token, Guid cloudAccountId, string bucketName, CancellationToken cancellationToken = default);

    // IDrive Regions
    Task<List<IDriveRegion>> IDriveRegions(string token, CancellationToken cancellationToken = default);

    // Usage
    Task<double> GetIdriveDailyUsage(StorageTier storageTier, string token, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the other members, both usage queries take the storage tier before the token, and
    /// each returns a double.
    /// </summary>
    Task<double> GetIdriveUsage(StorageTier storageTier, string token, CancellationToken cancellationToken = default);
}
