/*
 * Wraps the transfer-history endpoints as typed async calls. Each method builds a path under
 * /api/transferhistory, with any filters, paging and sort options placed in the query string. It
 * hands that path to SendAsync from HttpClientServiceBase along with the caller's token and
 * cancellation token, and returns the typed result of that call. Reads use GET; Insert posts a
 * TransferHistory, UpdateStatus puts one, and Delete sends an id in the query. No state is kept
 * between calls beyond the HttpClient given to the base class.
 */
using System.Net.Http.Json;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Security;
using TorraRix;
using System.Net.Http;
using TorraRix.Servives;
using TorraRix.Cloud;
using System.Collections.Generic;
using TorraRix.Services.Services;

namespace TorraRix.Desktop.Services.Backend;

public class DesktopTransferHistoryService : HttpClientServiceBase, IDesktopTransferHistoryService {
  /// <summary>
  /// The HttpClient goes straight to the base class; this class declares no fields of its own.
  /// </summary>
  public DesktopTransferHistoryService(HttpClient client)
    :base(client)
  {
  }

  /// <summary>
  /// Lists every history row a page at a time. origin, status and direction go out as raw integers,
  /// descending as True or False (the default text of a bool), and a null sortfield as an empty
  /// value. For example, page 2, pagesize 50, sortfield null and descending true give
  /// page=2&amp;pagesize=50&amp;sortfield=&amp;descending=True.
  /// </summary>
  public async Task<DTOResDesktopObject<TransferHistoryDetail>> GetAll(string token, int page, int pagesize, string sortfield,
      bool descending, int origin, int status, int direction, CancellationToken cancellationToken = default)
  {
    return await SendAsync<DTOResDesktopObject<TransferHistoryDetail>>(
      httpMethod: HttpMethod.Get,
      url: $"/api/transferhistory/get_all?page={page}&pagesize={pagesize}&sortfield={sortfield}&descending={descending}&origin={origin}&status={status}&direction={direction}",
      value: default,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// The drive id is written in the Guid's default 36-character hyphenated form. Here status comes
  /// before page, unlike GetAll, and all of them are ints, so swapped positional arguments still
  /// compile: GetByDrive(t, id, 1, 0, 20, ...) asks for status 1, page 0.
  /// </summary>
  public async Task<DTOResDesktopObject<TransferHistoryDetail>> GetByDrive(string token, System.Guid sharedCloudDriveId, int status, int page, int pagesize, string sortfield,
      bool descending, CancellationToken cancellationToken = default)
  {
    return await SendAsync<DTOResDesktopObject<TransferHistoryDetail>>(
      httpMethod: HttpMethod.Get,
      url: $"/api/transferhistory/get_by_drive?sharedCloudDriveId={sharedCloudDriveId}&status={status}&page={page}&pagesize={pagesize}&sortfield={sortfield}&descending={descending}",
      value: default,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// The backup id is a string, so it is escaped to stay one query value; a null id is sent as an
  /// empty cloudBackupId instead of reaching EscapeDataString as null.
  /// </summary>
  public async Task<DTOResDesktopObject<TransferHistoryDetail>> GetByBackup(string token, string cloudBackupId, int status, int page, int pagesize, string sortfield,
      bool descending, CancellationToken cancellationToken = default)
  {
    return await SendAsync<DTOResDesktopObject<TransferHistoryDetail>>(
      httpMethod: HttpMethod.Get,
      url: $"/api/transferhistory/get_by_backup?cloudBackupId={Uri.EscapeDataString(cloudBackupId ?? "")}&status={status}&page={page}&pagesize={pagesize}&sortfield={sortfield}&descending={descending}",
      value: default,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// days is forwarded with no range check here, so zero or negative values reach the server as
  /// given.
  /// </summary>
  public async Task<List<TransferTrendDay>> GetTrendsByDrive(string token, System.Guid sharedCloudDriveId, int days,
      CancellationToken cancellationToken = default)
  {
    return await SendAsync<List<TransferTrendDay>>(
      httpMethod: HttpMethod.Get,
      url: $"/api/transferhistory/get_trends_by_drive?sharedCloudDriveId={sharedCloudDriveId}&days={days}",
      value: default,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// Applies the same null-to-empty and escaping rule for the backup id as GetByBackup.
  /// </summary>
  public async Task<List<TransferTrendDay>> GetTrendsByBackup(string token, string cloudBackupId, int days,
      CancellationToken cancellationToken = default)
  {
    return await SendAsync<List<TransferTrendDay>>(
      httpMethod: HttpMethod.Get,
      url: $"/api/transferhistory/get_trends_by_backup?cloudBackupId={Uri.EscapeDataString(cloudBackupId ?? "")}&days={days}",
      value: default,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// Returns one summary object for the account over the given days, not the per-day list of
  /// GetTrendsByCloudAccount.
  /// </summary>
  public async Task<CloudAccountSummaryData> GetCloudAccountSummary(string token, System.Guid cloudAccountId, int days,
      CancellationToken cancellationToken = default)
  {
    return await SendAsync<CloudAccountSummaryData>(
      httpMethod: HttpMethod.Get,
      url: $"/api/transferhistory/get_cloud_account_summary?cloudAccountId={cloudAccountId}&days={days}",
      value: default,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// Takes the most filters of the list calls. role, origin, status and direction, all ints,
  /// precede page, so argument order must match this signature exactly.
  /// </summary>
  public async Task<DTOResDesktopObject<TransferHistoryDetail>> GetByCloudAccount(string token, System.Guid cloudAccountId, int role,
      int origin, int status, int direction, int page, int pagesize, string sortfield, bool descending,
      CancellationToken cancellationToken = default)
  {
    return await SendAsync<DTOResDesktopObject<TransferHistoryDetail>>(
      httpMethod: HttpMethod.Get,
      url: $"/api/transferhistory/get_by_cloud_account?cloudAccountId={cloudAccountId}&role={role}&origin={origin}&status={status}&direction={direction}&page={page}&pagesize={pagesize}&sortfield={sortfield}&descending={descending}",
      value: default,
      token: token,
      cancellationToken: cancellationToken);
  }

  public async Task<List<TransferTrendDay>> GetTrendsByCloudAccount(string token, System.Guid cloudAccountId, int days,
      CancellationToken cancellationToken = default)
  {
    return await SendAsync<List<TransferTrendDay>>(
      httpMethod: HttpMethod.Get,
      url: $"/api/transferhistory/get_trends_by_cloud_account?cloudAccountId={cloudAccountId}&days={days}",
      value: default,
      token: token,
      cancellationToken: cancellationToken);
  }

  public async Task<List<OriginBreakdownItem>> GetOriginBreakdownByCloudAccount(string token, System.Guid cloudAccountId, int days,
      CancellationToken cancellationToken = default)
  {
    return await SendAsync<List<OriginBreakdownItem>>(
      httpMethod: HttpMethod.Get,
      url: $"/api/transferhistory/get_origin_breakdown_by_cloud_account?cloudAccountId={cloudAccountId}&days={days}",
      value: default,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// top limits the number of entries requested; both it and days are sent unchecked.
  /// </summary>
  public async Task<TopPartnersData> GetTopPartnersByCloudAccount(string token, System.Guid cloudAccountId, int days, int top,
      CancellationToken cancellationToken = default)
  {
    return await SendAsync<TopPartnersData>(
      httpMethod: HttpMethod.Get,
      url: $"/api/transferhistory/get_top_partners_by_cloud_account?cloudAccountId={cloudAccountId}&days={days}&top={top}",
      value: default,
      token: token,
      cancellationToken: cancellationToken);
  }

  public async Task<TopBucketsData> GetTopBucketsByCloudAccount(string token, System.Guid cloudAccountId, int days, int top,
      CancellationToken cancellationToken = default)
  {
    return await SendAsync<TopBucketsData>(
      httpMethod: HttpMethod.Get,
      url: $"/api/transferhistory/get_top_buckets_by_cloud_account?cloudAccountId={cloudAccountId}&days={days}&top={top}",
      value: default,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// As in the two top-N calls above, days and top are both query values.
  /// </summary>
  public async Task<CloudAccountErrorSummaryData> GetErrorSummaryByCloudAccount(string token, System.Guid cloudAccountId, int days, int top,
      CancellationToken cancellationToken = default)
  {
    return await SendAsync<CloudAccountErrorSummaryData>(
      httpMethod: HttpMethod.Get,
      url: $"/api/transferhistory/get_error_summary_by_cloud_account?cloudAccountId={cloudAccountId}&days={days}&top={top}",
      value: default,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// Returns the TransferHistory produced by SendAsync, not the value argument.
  /// </summary>
  public async Task<TransferHistory> Insert(TransferHistory value, string token, CancellationToken cancellationToken = default)
  {
    return await SendAsync<TransferHistory>(
      httpMethod: HttpMethod.Post,
      url: "/api/transferhistory/insert",
      value: value,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// Sends the whole TransferHistory with PUT, not a status value alone.
  /// </summary>
  public async Task<TransferHistory> UpdateStatus(TransferHistory value, string token, CancellationToken cancellationToken = default)
  {
    return await SendAsync<TransferHistory>(
      httpMethod: HttpMethod.Put,
      url: "/api/transferhistory/update_status",
      value: value,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// No result is read; the id travels in the query string.
  /// </summary>
  public async Task Delete(System.Guid id, string token, CancellationToken cancellationToken = default)
  {
    await SendAsync(
      httpMethod: HttpMethod.Delete,
      url: $"/api/transferhistory/delete?id={id}",
      value: default,
      token: token,
      cancellationToken: cancellationToken);
  }
}
