/*
 * Covers storage access keys and buckets, each call going through SendAsync of
 * HttpClientServiceBase with the caller's token. Listing keys uses a paged GET, creating one uses
 * a POST whose result type differs from the listed key type, and deleting one puts an id in the
 * query. Bucket creation, status and update send request objects in the body, while bucket
 * deletion names the bucket by account id and bucket name in the query.
 */
using System.Net.Http.Json;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Security;
using TorraRix;
using System.Net.Http;
using TorraRix.Servives;
using TorraRix.Cloud;
using TorraRix.Services;
using System.Web;
using System.Text.Json;
using TorraRix.Desktop.Services.Models;

namespace TorraRix.Desktop.Services.Backend;

public class StorageService : HttpClientServiceBase, IStorageService {
  public StorageService(HttpClient client)
    :base(client)
  {
  }

  /// <summary>
  /// A null sortfield becomes an empty value; descending is sent as True or False.
  /// </summary>
  public async Task<DTOResDesktopObject<StorageApiKey>> GetStorageAccessKeys(string token, int page, int pagesize,
    string? sortfield, bool descending, CancellationToken cancellationToken = default)
  {
    var url = $"/api/storage/get_storage_key?page={page}&pagesize={pagesize}&sortfield={sortfield}&descending={descending}";
    return await SendAsync<DTOResDesktopObject<StorageApiKey>>(
      httpMethod: HttpMethod.Get,
      url: url,
      value: null,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// Returns ShowStorageApiKey, a different type from the StorageApiKey items of
  /// GetStorageAccessKeys.
  /// </summary>
  public async Task<ShowStorageApiKey> CreateStorageAccessKey(string token, StorageCreateAccessRequest request, CancellationToken cancellationToken = default)
  {
   return await SendAsync<ShowStorageApiKey>(
      httpMethod: HttpMethod.Post,
      url: "/api/storage/create_storage_key",
      value: request,
      token: token,
      cancellationToken: cancellationToken );
  }
  public async Task DeleteStorageAccessKey(string token, Guid id, CancellationToken cancellationToken = default)
  {
    await SendAsync(
      httpMethod: HttpMethod.Delete,
      url: $"/api/storage/delete_storage_key?id={id}",
      value: null,
      token: token,
      cancellationToken: cancellationToken );
  }

  /// <summary>
  /// Returns nothing; the created bucket is not read back.
  /// </summary>
  public async Task CreateBucket(string token, StorageCreateBucketRequest request, CancellationToken cancellationToken = default)
  {
    await SendAsync(
      httpMethod: HttpMethod.Post,
      url: "/api/storage/create_bucket",
      value: request,
      token: token,
      cancellationToken: cancellationToken );
  }

  /// <summary>
  /// Reads status with POST and a request body instead of GET with query values.
  /// </summary>
  public async Task<BucketStatus> GetBucketStatus(string token, StorageGetBucketStatusRequest request, CancellationToken cancellationToken = default)
  {
    return await SendAsync<BucketStatus>(
      httpMethod: HttpMethod.Post,
      url: "/api/storage/bucket_status",
      value: request,
      token: token,
      cancellationToken: cancellationToken);
  }

  public async Task UpdateBucket(string token, StorageUpdateBucketRequest request, CancellationToken cancellationToken = default)
  {
    await SendAsync(
      httpMethod: HttpMethod.Put,
      url: "/api/storage/update_bucket",
      value: request,
      token: token,
      cancellationToken: cancellationToken );
  }

  /// <summary>
  /// Picks the bucket by account id plus bucket name, both in the query, instead of by a single id
  /// as the other deletes do.
  /// </summary>
  public async Task DeleteBucket(string token, Guid cloudAccountId, string bucketName, CancellationToken cancellationToken = default)
  {
    await SendAsync(
      httpMethod: HttpMethod.Delete,
      url: $"/api/storage/delete_bucket?cloudAccountId={cloudAccountId}&bucketName={bucketName}",
      value: null,
      token: token,
      cancellationToken: cancellationToken);
  }
}
