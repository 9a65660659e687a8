/*
 * Defines the options and operations for IDrive storage. The options give an optional API key and
 * a base address. The service creates and deletes storage and manages buckets, regions, usage,
 * access keys, and bucket policy, encryption and versioning. Every call is asynchronous, and all
 * except GetRegionsAsync take a single request object.
 */
using TorraRix.Common;
using TorraRix.Servives;
using TorraRix.Services.DTO;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorraRix.Services
{
    public interface IIDriveOptions : IOptionBase
    {
        /// <summary>
        /// Contains access key which will be used for identifying user permissions for the apis.
        /// </summary>
        string? ApiKey { get; }

        /// <summary>
        /// Unlike ApiKey, BaseAddress is not nullable.
        /// </summary>
        Uri BaseAddress { get; }
    }


    public interface IIDriveService : IServiceBase
    {
       
        Task<CreateStorageResponse> CreateStorageAsync(CreateIDriveStorageRequest request);

    
        Task DeleteStorageAsync(DeleteStorageRequest request);

      
        Task CreateBucketAsync(CreateIDriveBucketRequest request);

        
        /// <summary>
        /// Deleting, listing, bucket info and account info all share IDriveBucketOperationRequest.
        /// </summary>
        Task DeleteBucketAsync(IDriveBucketOperationRequest request);

     
        Task<List<ListBucketsResponse>> ListBucketsAsync(IDriveBucketOperationRequest request);

        
        Task<BucketInfoResponse> GetBucketInfoAsync(IDriveBucketOperationRequest request);

        
        Task<CloudInfoResponse> GetCloudAccountInfoAsync(IDriveBucketOperationRequest request);

        Task<List<IDriveRegionRes>> GetRegionsAsync();
        /// <summary>
        /// Returns a Task even though its name lacks the Async suffix.
        /// </summary>
        Task<IDriveUsage> GetStorageUsage(IDriveStorageUsageRequest request);

        Task<CreateIDriveAddAccessKeyResponse> CreateAccessKeyAsync(CreateIDriveAccessKeyRequest request);
        Task DeleteAccessKeyAsync(RemoveIDriveAccessKeyRequest request);

        Task PutBucketPolicyAsync(IDrivePutBucketPolicyRequest request);

        Task BucketEncryptionEnabledAsync(IDriveBucketEncryptionRequest request);
    
        Task BucketVersioningEnabledAsync(IDriveBucketVersioningRequest request);
        Task<BucketStatus> GetBucketStatusAsync(IDriveBucketStatusRequest request);
    }
}
