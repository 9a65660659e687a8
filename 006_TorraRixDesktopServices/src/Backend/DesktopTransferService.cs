/*
 * Covers transfers: a paged list, starting a transfer and cancelling one, each through SendAsync
 * of HttpClientServiceBase with the caller's token. Only the list call reads a typed result; the
 * other two just await completion.
 */
using System.Net.Http.Json;
using TorraRix.Entities;
using System.Net.Http;
using TorraRix.Servives;
using TorraRix.Services;

namespace TorraRix.Desktop.Services.Backend;

public class DesktopTransferService : HttpClientServiceBase, IDesktopTransferService {
  public DesktopTransferService(HttpClient client)
    :base(client)
  {
  }

  /// <summary>
  /// type is an int filter sent as given; descending appears as True or False.
  /// </summary>
  public async Task<DTOResDesktopObject<Transfer>> GetTransfers(string token, int page, int pagesize, string sortfield, bool descending, int type, CancellationToken cancellationToken = default)
  {
    return await SendAsync<DTOResDesktopObject<Transfer>>(
      httpMethod: HttpMethod.Get,
      url: $"/api/transfer/get_all?page={page}&pagesize={pagesize}&sortfield={sortfield}&descending={descending}&type={type}",
      value: default,
      token: token,
      cancellationToken: cancellationToken);
  }

  public async Task Transfer(TransferRequest value, string token, CancellationToken cancellationToken = default)
  {
    await SendAsync(
      httpMethod: HttpMethod.Post,
      url: "/api/transfer/transfer",
      value: value,
      token: token,
      cancellationToken: cancellationToken);
  }


  /// <summary>
  /// The Guid key goes in a POST body wrapped as EntityReuest&lt;Guid&gt;, not in the query string
  /// as the delete calls of the other services do.
  /// </summary>
  public async Task CancelTransfer(EntityReuest<System.Guid> value, string token, CancellationToken cancellationToken = default)
  {
    await SendAsync(
      httpMethod: HttpMethod.Post,
      url: "/api/transfer/cancel_transfer",
      value: value,
      token: token,
      cancellationToken: cancellationToken);
  }
}
