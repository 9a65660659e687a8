using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace TorraRix.Web
{
    /// <summary>
    /// WebSocketGroup is a thread-safety collection of web sockets. So multithread invokes are expected.
    /// </summary>
    public class WebSocketGroup : IWebSocketGroup
    {
        private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Each socket maps to a completion source whose task ends when the socket is closed, fails
        /// or leaves the group.
        /// </summary>
        private readonly ConcurrentDictionary<WebSocket, TaskCompletionSource> _sockets = new ConcurrentDictionary<WebSocket, TaskCompletionSource>();
        /// <summary>
        /// One send at a time per socket; a web socket does not allow overlapping sends.
        /// </summary>
        private readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> _sendLocks = new ConcurrentDictionary<WebSocket, SemaphoreSlim>();
        public IEnumerable<WebSocket> WebSockets => _sockets.Keys;

        public Task Join(WebSocket socket)
        {            
            // Joining the same socket twice returns the same task instead of adding a second
            // entry.
            return _sockets.GetOrAdd(socket, _ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
        }
        public bool Disjoin(WebSocket socket)
        {
            if (_sockets.Remove(socket, out var completion))
            {
                _sendLocks.TryRemove(socket, out _);
                // Wakes any caller awaiting Join with a cancellation.
                completion.TrySetCanceled();
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Send a message into all web sockets.
        /// </summary>
        /// <param name="buffer">The data of message.</param>
        /// <param name="messageType">One of <see cref="WebSocketMessageType"/> message while forming <paramref name="buffer"/>.</param>
        /// <param name="endOfMessage">Indicates whether <paramref name="buffer"/> is the last part of message.</param>
        /// <param name="cancellationToken">The token to monitor for cancellation.</param>
        public async Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken = default)
        {
            // Copies the keys first so sockets that join or leave during the broadcast do not
            // affect this pass; one slow socket does not delay the others.
            await Task.WhenAll(_sockets.Keys.ToList().Select(t => SendAsync(t, buffer, messageType, endOfMessage, cancellationToken)));
        }
        /// <summary>
        /// Send a message into a specified socket where the socket must be contained in the WebSocketGroup.
        /// </summary>
        /// <param name="socket">The specified socket.</param>
        /// <param name="buffer">The data of message.</param>
        /// <param name="messageType">One of <see cref="WebSocketMessageType"/> message while forming <paramref name="buffer"/>.</param>
        /// <param name="endOfMessage">Indicates whether <paramref name="buffer"/> is the last part of message.</param>
        /// <param name="cancellationToken">The token to monitor for cancellation.</param>
        public async Task SendAsync(WebSocket socket, ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken = default)
        {
            // A socket that is not in the group is ignored.
            if (_sockets.TryGetValue(socket, out var completion))
            {
                if (socket.CloseStatus == null)
                {
                    try
                    {
                        var sendLock = _sendLocks.GetOrAdd(socket, _ => new SemaphoreSlim(1, 1));
                        await sendLock.WaitAsync(cancellationToken);
                        try
                        {
                            // Linking to the caller's token lets either the caller or the timeout stop
                            // the send.
                            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                            deadline.CancelAfter(SendTimeout);
                            await socket.SendAsync(buffer, messageType, endOfMessage, deadline.Token);
                        }
                        finally { sendLock.Release(); }
                    }
                    catch (Exception ex) { completion.TrySetException(ex); }
                }
                else { completion.TrySetResult(); }
            }
        }
    }

    public class WebSocketGroup<TData> : WebSocketGroup, IWebSocketGroup<TData>
    {
        public async Task SendAsync(TData data, CancellationToken cancellationToken = default)
        {
            // The payload is sent whole as a single UTF-8 text frame.
            var messageJson = JsonSerializer.Serialize<TData>(data);
            var bytes = Encoding.UTF8.GetBytes(messageJson);
            await SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken);
        }
    }
}
