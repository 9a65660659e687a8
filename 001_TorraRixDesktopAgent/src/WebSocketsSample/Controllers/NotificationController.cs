using TorraRix.Desktop.Services.Models;
using TorraRix.Web;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

using System;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WebSocketsSample.Controllers
{
    [ApiExplorerSettings(IgnoreApi = true)]
    public class NotificationController : ControllerBase
    {
        private const int ReceiveBufferSize = 4096;

        // Keepalive ping interval and pong deadline for /notification sockets.
        private static readonly TimeSpan KeepAlivePingInterval = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan KeepAlivePongTimeout = TimeSpan.FromSeconds(30);

        // Bounds the close handshake on the notification socket.
        private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(5);

        // Reply sent for application-level "ping" messages received on /notification.
        private static readonly byte[] PongMessage = Encoding.UTF8.GetBytes("{\"type\":\"pong\"}");

        private readonly IWebSocketGroup<Notification> _notificationWebSocketGroup;
        private readonly IWebSocketGroup<StateChangeModel> _stateChangeWebSocketGroup;
        private readonly ILogger<NotificationController>? _logger;
        public NotificationController(IWebSocketGroup<Notification> notificationWebSocketGroup,
                IWebSocketGroup<StateChangeModel> stateChangeWebSocketGroup,
                ILogger<NotificationController>? logger = null)
        {
            _notificationWebSocketGroup = notificationWebSocketGroup;
            _stateChangeWebSocketGroup = stateChangeWebSocketGroup;
            _logger = logger;
        }

        [Route("/notification")]
        public async Task ConnectNotification(CancellationToken cancellationToken = default)
        {
            if (HttpContext.WebSockets.IsWebSocketRequest)
            {
                using WebSocket webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync(new WebSocketAcceptContext
                {
                    KeepAliveInterval = KeepAlivePingInterval,
                    KeepAliveTimeout = KeepAlivePongTimeout
                });

                using CancellationTokenSource connection = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

                Task membership = _notificationWebSocketGroup.Join(webSocket);
                Task receiving = ReceiveUntilClosed(_notificationWebSocketGroup, webSocket, connection.Token);
                try
                {
                    // Whichever finishes first ends the connection: the group dropping the socket,
                    // or the client closing, failing or cancelling the request.
                    await Task.WhenAny(membership, receiving);
                }
                finally
                {
                    // Leave the group before closing, so that broadcasts stop targeting a socket
                    // that is being torn down.
                    _notificationWebSocketGroup.Disjoin(webSocket);

                    // A pending read that is cancelled aborts the socket, so while the receive
                    // loop is still reading, close first; the pending read then takes the close reply.
                    if (!receiving.IsCompleted)
                    {
                        await CloseQuietly(webSocket, cancellationToken);
                    }

                    // Unblock the other task and the underlying socket before observing it,
                    // so an early exit (e.g. cancellation) never leaves the join hanging.
                    connection.Cancel();
                    // Wait for the receive loop to stop before any remaining close.
                    await Observe(receiving);
                    await CloseQuietly(webSocket, cancellationToken);
                    // Observe the join task last, once the socket is closed. Its failure is
                    // swallowed so that it cannot hide the cleanup.
                    await Observe(membership);
                }
            }
            else
            {
                // A plain HTTP request to this route gets 400 and never joins a group.
                HttpContext.Response.StatusCode = StatusCodes.Status400BadRequest;
            }
        }

        // Reads the client socket until it closes, answering "ping" heartbeats and skipping
        // any other frames. This also drains the socket so its close handshake and abort
        // detection can complete.
        private async Task ReceiveUntilClosed(IWebSocketGroup group, WebSocket webSocket, CancellationToken cancellationToken)
        {
            byte[] buffer = new byte[ReceiveBufferSize];
            // This stays true while the tail frames of a message longer than the buffer are read.
            // For example, a 10,000-byte message arrives as reads of 4096, 4096 and 1808 bytes,
            // and none of them is treated as a ping.
            bool skippingOversizedMessage = false;

            while (webSocket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
            {
                WebSocketReceiveResult result;
                try
                {
                    result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                }
                catch (WebSocketException ex)
                {
                    // No close handshake: the client crashed or lost its connection.
                    _logger?.LogDebug(ex, "The notification socket ended without a close handshake");
                    // Leaving the loop hands cleanup to the caller. Rethrowing here would only be
                    // swallowed by Observe.
                    break;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
                {
                    break;
                }

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // The client began the close handshake, so CloseQuietly finishes it from the
                    // CloseReceived state.
                    return;
                }

                // A foreign client's oversized frame cannot kill the connection: the declared
                // buffer size bounds the heap, oversized messages are drained and ignored.
                bool completeTextMessage = result.EndOfMessage && !skippingOversizedMessage;
                // This read only completes a message if the previous read ended one. A final chunk
                // after oversized data therefore stays skipped.
                skippingOversizedMessage = !result.EndOfMessage;

                if (completeTextMessage && result.MessageType == WebSocketMessageType.Text && IsPing(buffer, result.Count))
                {
                    // The pong goes through the group so that it is serialized with broadcasts to
                    // the same socket.
                    await group.SendAsync(webSocket,
                        new ArraySegment<byte>(PongMessage),
                        WebSocketMessageType.Text,
                        true,
                        cancellationToken);
                }
            }
        }

        // True when the frame is a JSON object with a case-insensitive "type" of "ping".
        private static bool IsPing(byte[] buffer, int count)
        {
            // An empty text message is not a ping. Checking here avoids a parse error.
            if (count <= 0)
            {
                return false;
            }

            try
            {
                using JsonDocument document = JsonDocument.Parse(buffer.AsMemory(0, count));
                return document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("type", out JsonElement type)
                    && type.ValueKind == JsonValueKind.String
                    && string.Equals(type.GetString(), "ping", StringComparison.OrdinalIgnoreCase);
            }
            catch (JsonException)
            {
                // Malformed JSON is ignored like any other non-ping message. It never closes the
                // connection.
                return false;
            }
        }

        // Closes the connection with a bounded wait, tolerating peers that vanish mid-handshake.
        private static async Task CloseQuietly(WebSocket webSocket, CancellationToken cancellationToken)
        {
            // In any other state, such as already closed, aborted or CloseSent, CloseAsync would
            // throw or has nothing left to do.
            if (webSocket.State != WebSocketState.Open && webSocket.State != WebSocketState.CloseReceived)
            {
                return;
            }

            try
            {
                using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // This bounds the wait at 5 seconds even when the request token never fires.
                deadline.CancelAfter(CloseTimeout);

                await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", deadline.Token);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException)
            {
                // The peer is gone or never completed the handshake; the connection needs no more.
            }
        }

        private static async Task Observe(Task task)
        {
            try
            {
                // Catching here also covers cancellation and faults from a task cancelled by the
                // linked token.
                await task;
            }
            catch (Exception)
            {
                // The task's outcome is not needed once the connection is closing.
            }
        }

        [Route("/statechange")]
        public async Task ConnectStateChnage(CancellationToken cancellationToken = default)
        {

            if (HttpContext.WebSockets.IsWebSocketRequest)
            {
                using WebSocket webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync();
                try
                {
                    // This socket's connection lasts only as long as its group membership. No
                    // receive loop runs, so a client's close frame is not read here.
                    await _stateChangeWebSocketGroup.Join(webSocket);
                }
                finally
                {
                    _stateChangeWebSocketGroup.Disjoin(webSocket);
                    // This close is unbounded and can throw if the peer has already gone.
                    await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", cancellationToken);
                }
            }
            else
            {
                HttpContext.Response.StatusCode = StatusCodes.Status400BadRequest;
            }
        }
    }
}
