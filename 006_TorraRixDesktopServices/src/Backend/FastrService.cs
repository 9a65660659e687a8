/*
 * Covers Fastr server records: listing, inserting, a PUT to manage_share, and deleting, each
 * through SendAsync of HttpClientServiceBase. The list call reads a DTOResObject envelope and
 * unwraps its Data list into an array before returning.
 */
using System.Net.Http.Json;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Security;
using TorraRix;
using System.Net.Http;
using TorraRix.Servives;

namespace TorraRix.Desktop.Services.Backend;

public class FastrService : HttpClientServiceBase, IFastrService {
  public FastrService(HttpClient client)
    :base(client)
  {
  }

  public async Task<FastrServer[]> GetFastrServers(string token, CancellationToken cancellationToken = default)
  {
    var response = await SendAsync<DTOResObject<FastrServer>>(
      httpMethod: HttpMethod.Get,
      url: "/api/fastr/get_all",
      value: default,
      token: token,
      cancellationToken: cancellationToken);
    // If the response leaves Data null, this line throws NullReferenceException instead of
    // yielding an empty array.
    return response.Data.ToArray();
  }

  public async Task<FastrServer> InsertFastrServer(FastrServer fastrServer, string token, CancellationToken cancellationToken = default)
  {
    return await SendAsync<FastrServer>(
      httpMethod: HttpMethod.Post,
      url: "/api/fastr/insert",
      value: fastrServer,
      token: token,
      cancellationToken: cancellationToken);
  }

  public async Task ManageShareFastrServer(FastrServer fastrServer, string token, CancellationToken cancellationToken = default)
  {
    await SendAsync(
      httpMethod: HttpMethod.Put,
      url: "/api/fastr/manage_share",
      value: fastrServer,
      token: token,
      cancellationToken: cancellationToken);
  }
  /// <summary>
  /// Returns true whenever the awaited call completes; no path here returns false.
  /// </summary>
  public async Task<bool> Delete(Guid id, string token, CancellationToken cancellationToken = default)
  {
    await SendAsync(
      httpMethod: HttpMethod.Delete,
      url: $"/api/fastr/delete?id={id}",
      value: default,
      token: token,
      cancellationToken: cancellationToken);
    return true;
  }
}
/// <summary>
/// Envelope for the list response; because it is a struct, its default value has a null Data.
/// </summary>
struct DTOResObject<T>
{
  public List<T> Data
  {
    get;set;
  }
}
