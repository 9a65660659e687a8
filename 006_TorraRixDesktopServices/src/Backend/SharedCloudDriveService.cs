/*
 * Covers shared cloud drives. Insert, update and delete send a SharedCloudDrive or an id, and two
 * list calls fetch pages of plain drives or of drives with details, all through SendAsync of
 * HttpClientServiceBase. The two list calls build their query strings differently, so the same
 * arguments produce different URLs.
 */
using System.Net.Http.Json;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Security;
using TorraRix;
using System.Net.Http;
using TorraRix.Servives;
using TorraRix.Desktop.Services.Models;

namespace TorraRix.Desktop.Services.Backend;

public class SharedCloudDriveService : HttpClientServiceBase, ISharedCloudDriveService {
  public SharedCloudDriveService(HttpClient client)
    :base(client)
  {
  }

  /// <summary>
  /// Returns the SharedCloudDrive from the call, not the argument.
  /// </summary>
  public async Task<SharedCloudDrive> InsertSharedCloudDrive(string token, SharedCloudDrive sharedCloudDrive, CancellationToken cancellationToken = default)
  {
   return await SendAsync<SharedCloudDrive>(
      httpMethod: HttpMethod.Post,
      url: "/api/sharedclouddrive/insert",
      value: sharedCloudDrive,
      token: token,
      cancellationToken: cancellationToken );
  }

  public async Task<DTOResDesktopObject<SharedCloudDrive>> GetSharedCloudDrives(string token, int page, int pagesize,
    string? sortfield, bool descending, string? name, CancellationToken cancellationToken = default)
  {
    // Null name or sortfield becomes an empty parameter; the name is escaped so reserved
    // characters stay within its value.
    var url = $"/api/sharedclouddrive/get_all?page={page}&name={Uri.EscapeDataString(name ?? string.Empty)}&pagesize={pagesize}&sortfield={sortfield}&descending={descending}";
    return await SendAsync<DTOResDesktopObject<SharedCloudDrive>>(
      httpMethod: HttpMethod.Get,
      url: url,
      value: null,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// Sent with PUT to the update path; returns the drive produced by the call.
  /// </summary>
  public async Task<SharedCloudDrive> UpdateSharedCloudDrive(string token, SharedCloudDrive sharedCloudDrive, CancellationToken cancellationToken = default)
  {
   return await SendAsync<SharedCloudDrive>(
      httpMethod: HttpMethod.Put,
      url: "/api/sharedclouddrive/update",
      value: sharedCloudDrive,
      token: token,
      cancellationToken: cancellationToken );
  }

  /// <summary>
  /// The id is written in the Guid's default hyphenated form.
  /// </summary>
  public async Task DeleteSharedCloudDrive(string token, Guid id, CancellationToken cancellationToken = default)
  {
    await SendAsync(
      httpMethod: HttpMethod.Delete,
      url: $"/api/sharedclouddrive/delete?id={id}",
      value: null,
      token: token,
      cancellationToken: cancellationToken );
  }

  /// <summary>
  /// Follows GetProjectsWithDetails: an empty name or sortfield is omitted, both are escaped, and
  /// descending goes out as true or false. With page 1, pagesize 10, descending false, an empty
  /// name and sortfield "Name", the query is
  /// page=1&amp;pagesize=10&amp;descending=false&amp;sortfield=Name.
  /// </summary>
  public async Task<DTOResDesktopObject<SharedCloudDriveWithDetailsDTO>> GetSharedCloudDrivesWithDetails(string token, int page, int pagesize,
    string? sortfield, bool descending, string? name, CancellationToken cancellationToken = default)
  {
    var queryParams = new List<string>
    {
      $"page={page}",
      $"pagesize={pagesize}",
      $"descending={descending.ToString().ToLower()}"
    };

    if (!string.IsNullOrEmpty(name))
      queryParams.Add($"name={Uri.EscapeDataString(name)}");
    
    if (!string.IsNullOrEmpty(sortfield))
      queryParams.Add($"sortfield={Uri.EscapeDataString(sortfield)}");

    // Join keeps insertion order, so name precedes sortfield whenever both are present.
    var queryString = string.Join("&", queryParams);
    var url = $"/api/sharedclouddrive/get_all_with_details?{queryString}";
    return await SendAsync<DTOResDesktopObject<SharedCloudDriveWithDetailsDTO>>(
      httpMethod: HttpMethod.Get,
      url: url,
      value: null,
      token: token,
      cancellationToken: cancellationToken);
  }
}
