// Stand-in for Box.V2 (not served here): serves the download links GetDownloadUriAsync hands out
// (Box's dl.boxcloud.com addresses) from the local folder, over HTTP on 127.0.0.1 (a free port,
// chosen when the first link is made). GET answers a single Range with 206.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Box.V2.Request
{
    internal sealed class BoxLinkServer
    {
        private static readonly Lazy<BoxLinkServer> Lazy = new(() => new BoxLinkServer());
        internal static BoxLinkServer Instance => Lazy.Value;

        private readonly ConcurrentDictionary<string, (string LocalPath, DateTime ExpiresUtc)> _links = new();
        private readonly HttpListener _listener = new();
        private readonly string _baseUrl;

        private BoxLinkServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _baseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(_baseUrl);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    _ = Task.Run(() => Serve(context));
                }
            });
        }

        /// <summary>
        /// Each link works only from this machine, only while this process runs, and until the
        /// lifetime passed in ends. A link handed out by Box works from anywhere until Box expires
        /// it.
        /// </summary>
        internal Uri Add(string localPath, TimeSpan lifetime)
        {
            var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            _links[id] = (localPath, DateTime.UtcNow + lifetime);
            return new Uri(_baseUrl + "d/" + id + "/" + Uri.EscapeDataString(Path.GetFileName(localPath)));
        }

        private async Task Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var segments = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                if (context.Request.HttpMethod != "GET" || segments.Length < 2 || segments[0] != "d"
                    || !_links.TryGetValue(segments[1], out var link) || link.ExpiresUtc < DateTime.UtcNow || !File.Exists(link.LocalPath))
                {
                    response.StatusCode = 404;
                    return;
                }
                await using var file = new FileStream(link.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                long start = 0, end = file.Length - 1;
                var rangeHeader = context.Request.Headers["Range"];
                if (rangeHeader != null && RangeHeaderValue.TryParse(rangeHeader, out var range) && range.Ranges.Count == 1)
                {
                    var r = range.Ranges.First();
                    if (r.From == null) start = Math.Max(0, file.Length - r.To.Value);
                    else { start = r.From.Value; end = Math.Min(r.To ?? end, end); }
                    if (start >= file.Length || start > end)
                    {
                        response.StatusCode = 416;
                        response.AddHeader("Content-Range", $"bytes */{file.Length}");
                        return;
                    }
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", $"bytes {start}-{end}/{file.Length}");
                }
                response.ContentType = "application/octet-stream";
                response.ContentLength64 = end - start + 1;
                file.Position = start;
                var buffer = new byte[81920];
                for (long left = end - start + 1; left > 0;)
                {
                    var read = await file.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)));
                    if (read == 0) break;
                    await response.OutputStream.WriteAsync(buffer.AsMemory(0, read));
                    left -= read;
                }
            }
            catch (Exception)
            {
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }
    }
}
