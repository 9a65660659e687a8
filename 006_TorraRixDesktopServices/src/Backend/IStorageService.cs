/*
 * Declares asynchronous calls for storage access keys (paged listing, creation, deletion by Guid)
 * and for buckets (create, status, update, delete), each taking a token string.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Services;
using System;
using System.Threading.Tasks;

namespace TorraRix.Desktop.Services.Backend
{
    public interface IStorageService
    {
        Task<DTOResDesktopObject<StorageApiKey>> GetStorageAccessKeys(string token, int page, int pagesize, string sortfield, bool descending, CancellationToken cancellationToken = default);

        /// <summary>
        /// Creation returns a ShowStorageApiKey rather than the StorageApiKey type that the listing
        /// pages.
        /// </summary>
        Task<ShowStorageApiKey?> CreateStorageAccessKey(string token, StorageCreateAccessRequest request, CancellationToken cancellationToken = default);

        Task DeleteStorageAccessKey(string token, Guid id, CancellationToken cancellationToken = default);

        Task CreateBucket(string token, StorageCreateBucketRequest request, CancellationToken cancellationToken = default);
        Task<BucketStatus?> GetBucketStatus(string token, StorageGetBucketStatusRequest request, CancellationToken cancellationToken = default);

        Task UpdateBucket(string token, StorageUpdateBucketRequest request, CancellationToken cancellationToken = default);
        /// <summary>
        /// Unlike the other bucket calls, delete takes no request object but a cloud account Guid
        /// and a bucket name.
        /// </summary>
        Task DeleteBucket(string token, Guid cloudAccountId, string bucketName, CancellationToken cancellationToken = default);
    }
}
