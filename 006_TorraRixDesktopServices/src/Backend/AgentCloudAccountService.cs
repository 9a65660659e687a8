/*
 * Manages cloud storage accounts and their buckets through two parallel sets of endpoints: the
 * plain ones and the ones prefixed with IDrive. Every method is a single SendAsync call with the
 * caller's token. Identifiers and names travel in the query string, and only AddStorage and
 * IDriveAddStorage send a JSON body. Both bucket creation and bucket removal come in two forms.
 * The plain form names only the bucket, while the IDrive form also names the cloud account that
 * owns it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorraRix.Entities;
using TorraRix.Desktop.Services.Models;
using TorraRix.Servives;
using TorraRix.Services;
using System.Text.Json;
using System.Net.Http.Json;

namespace TorraRix.Desktop.Services.Backend;

public class AgentCloudAccountService : HttpClientServiceBase, IAgentCloudAccountService
{
    public AgentCloudAccountService(HttpClient client) : base(client)
    {

    }

    /// <summary>
    /// The request travels in the POST body, and the created CloudAccount is read from the reply,
    /// which may be null.
    /// </summary>
    public async Task<CloudAccount?> AddStorage(string token, AddStorageRequest request, CancellationToken cancellationToken = default)
    {
        return await SendAsync<CloudAccount?>(HttpMethod.Post, "/api/cloudaccount/add_storage", request, token, cancellationToken);
    }

    /// <summary>
    /// The Guid is formatted with its default ToString, the hyphenated 36-character form. The bool
    /// comes from the reply body, not from the HTTP status.
    /// </summary>
    public async Task<bool> DeleteStorage(string token, Guid id, CancellationToken cancellationToken = default)
    {
        return await SendAsync<bool>(HttpMethod.Delete, $"/api/cloudaccount/delete_storage?id={id}", null, token, cancellationToken);
    }

    /// <summary>
    /// Only the bucket name is sent, with no account id, and the non-generic SendAsync returns
    /// nothing to the caller.
    /// </summary>
    public async Task CreateBucket(string token, string bucketName, CancellationToken cancellationToken = default)
    {
        await SendAsync(HttpMethod.Post, $"/api/cloudaccount/create_bucket?bucketName={bucketName}", null, token, cancellationToken);
    }

    public async Task DeleteBucket(string token, string bucketName, CancellationToken cancellationToken = default)
    {
        await SendAsync(HttpMethod.Delete, $"/api/cloudaccount/delete_bucket?bucketName={bucketName}", null, token, cancellationToken);
    }

    public async Task<BucketInfoResponse?> GetBucketInfo(string token, string bucketName, CancellationToken cancellationToken = default)
    {
        return await SendAsync<BucketInfoResponse?>(HttpMethod.Get, $"/api/cloudaccount/get_bucket_info?bucketName={bucketName}", null, token, cancellationToken);
    }

    public async Task<CloudInfoResponse?> GetCloudInfoResponse(string token, CancellationToken cancellationToken = default)
    {

        return await SendAsync<CloudInfoResponse?>(HttpMethod.Get, "/api/cloudaccount/get_cloud_info", null, token, cancellationToken);
    }

    /// <summary>
    /// This is the IDrive counterpart of AddStorage. It posts its own request type to a separate
    /// endpoint and returns the created CloudAccount.
    /// </summary>
    public async Task<CloudAccount?> IDriveAddStorage(string token, CreateIDriveStorageRequest request, CancellationToken cancellationToken = default)
    {
        return await SendAsync<CloudAccount?>(HttpMethod.Post, "/api/cloudaccount/idrive_add_storage", request, token, cancellationToken);
    }

    public async Task<bool> IDriveDeleteStorage(string token, Guid id, CancellationToken cancellationToken = default)
    {
        return await SendAsync<bool>(HttpMethod.Delete, $"/api/cloudaccount/idrive_delete_storage?id={id}", null, token, cancellationToken);
    }

    /// <summary>
    /// Unlike CreateBucket, this call also sends cloudAccountId, which ties the bucket to one
    /// specific account.
    /// </summary>
    public async Task IDriveCreateBucket(string token, Guid cloudAccountId, string bucketName, CancellationToken cancellationToken = default)
    {
        await SendAsync(HttpMethod.Post, $"/api/cloudaccount/idrive_create_bucket?bucketName={bucketName}&cloudAccountId={cloudAccountId}", null, token, cancellationToken);
    }

    public async Task IDriveDeleteBucket(string token, Guid cloudAccountId, string bucketName, CancellationToken cancellationToken = default)
    {
        await SendAsync(HttpMethod.Delete, $"/api/cloudaccount/idrive_delete_bucket?bucketName={bucketName}&cloudAccountId={cloudAccountId}", null, token, cancellationToken);
    }

    /// <summary>
    /// Fetches the available IDrive regions as a list, which may be null.
    /// </summary>
    public async Task<List<IDriveRegion>?> IDriveRegions(string token, CancellationToken cancellationToken = default)
    {
        return await SendAsync<List<IDriveRegion>?>(HttpMethod.Get, "/api/cloudaccount/idrive_regions", null, token, cancellationToken);
    }

    /// <summary>
    /// The parameter order differs from the other methods here, with storageTier placed before
    /// token. Interpolating the enum writes its member name, not its number, into the query. A
    /// value with no named member is written as its number instead.
    /// </summary>
    public async Task<double> GetIdriveDailyUsage(StorageTier storageTier, string token, CancellationToken cancellationToken = default)
    {
        return await SendAsync<double>(HttpMethod.Get, $"/api/cloudaccount/idrive_get_daily_usage?storageTier={storageTier}", null, token, cancellationToken);
    }

    /// <summary>
    /// Builds its query the same way as GetIdriveDailyUsage and reads the usage back as a double.
    /// </summary>
    public async Task<double> GetIdriveUsage(StorageTier storageTier, string token, CancellationToken cancellationToken = default)
    {
        return await SendAsync<double>(HttpMethod.Get, $"/api/cloudaccount/idrive_get_usage?storageTier={storageTier}", null, token, cancellationToken);
    }
}
