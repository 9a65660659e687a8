/*
 * Defines the options and operations for Storj storage. The options carry an optional API key and
 * a base address. The service creates and deletes storage, creates, deletes and lists buckets, and
 * reads bucket and account info.
 */
using TorraRix.Common;
using TorraRix.Servives;
using TorraRix.Services.DTO;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorraRix.Services
{
    public interface IStorjOptions : IOptionBase
    {
        /// <summary>
        /// Contains access key which will be used for identifying user permissions for the apis.
        /// </summary>
        string? ApiKey { get; }

        Uri BaseAddress { get; }
    }

    public interface IStorjService : IServiceBase
    {
        Task<CreateStorageResponse> CreateStorageAsync(CreateStorageRequest request);


        /// <summary>
        /// Calls are addressed by the user's email, and the bucket calls also take a bucket title
        /// or name.
        /// </summary>
        Task DeleteStorageAsync(string userEmail);


        Task CreateBucketAsync(CreateBucketRequest request);


        Task DeleteBucketAsync(string userEmail, string bucketTitle);


        Task<List<ListBucketsResponse>> ListBucketsAsync(string userEmail);


        Task<BucketInfoResponse> GetBucketInfoAsync(string userEmail, string bucketName);


        Task<CloudInfoResponse> GetCloudAccountInfoAsync(string userEmail);
    }
}
