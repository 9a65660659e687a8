/*
 * Group of WebSockets that sockets join and leave, with a send to the whole group or to one given
 * member.
 */
using System.Net.WebSockets;

namespace TorraRix.Web
{
  public interface IWebSocketGroup
  {
    Task Join(WebSocket socket);

    bool Disjoin(WebSocket socket);

    Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken = default);
    Task SendAsync(WebSocket socket, ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken = default);

    IEnumerable<WebSocket> WebSockets { get; }
  }

  /// <summary>
  /// The generic variant adds a send that takes a TData value instead of raw bytes.
  /// </summary>
  public interface IWebSocketGroup<TData> : IWebSocketGroup
  {
    Task SendAsync(TData data, CancellationToken cancellationToken = default);
  }
}
