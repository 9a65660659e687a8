// Stand-in for Dropbox.Api (not served here): serves the temporary, upload and shared links the
// stand-in hands out, from the local folder, over HTTP on 127.0.0.1 (a free port, chosen when the
// first link is made). GET answers Range requests with 206; an upload link takes one POST.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Dropbox.Api.Files;

namespace Dropbox.Api
{
    internal sealed class LinkServer
    {
        private sealed record Link(string LocalPath, DateTime ExpiresUtc, bool Upload, WriteMode Mode);

        private static readonly Lazy<LinkServer> Lazy = new(() => new LinkServer());
        internal static LinkServer Instance => Lazy.Value;

        /// <summary>
        /// Links are kept only in this process's memory, so a restart ends every temporary, upload
        /// and shared link made so far, while a Dropbox shared link stays until it is revoked.
        /// </summary>
        private readonly ConcurrentDictionary<string, Link> _links = new();
        private readonly HttpListener _listener = new();
        private readonly string _baseUrl;

        private LinkServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _baseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(_baseUrl);
            _listener.Start();
            _ = Task.Run(AcceptLoop);
        }

        internal string AddDownload(string localPath, TimeSpan lifetime) =>
            Add("t/", new Link(localPath, DateTime.UtcNow + lifetime, false, null), "");

        internal string AddUpload(string localPath, WriteMode mode, TimeSpan lifetime) =>
            Add("u/", new Link(localPath, DateTime.UtcNow + lifetime, true, mode), "");

        /// <summary>A shared link has no expiry; like Dropbox's, it ends in "?dl=0".</summary>
        internal string AddShared(string localPath) =>
            Add("s/", new Link(localPath, DateTime.MaxValue, false, null), "/" + Uri.EscapeDataString(Path.GetFileName(localPath)) + "?dl=0");

        private string Add(string kind, Link link, string suffix)
        {
            var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            _links[id] = link;
            return _baseUrl + kind + id + suffix;
        }

        private async Task AcceptLoop()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                _ = Task.Run(() => Serve(context));
            }
        }

        private async Task Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var segments = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                if (segments.Length < 2 || !_links.TryGetValue(segments[1], out var link) || link.ExpiresUtc < DateTime.UtcNow
                    || link.Upload != (segments[0] == "u"))
                {
                    response.StatusCode = 404;
                }
                else if (link.Upload)
                {
                    if (context.Request.HttpMethod != "POST")
                        response.StatusCode = 405;
                    else
                    {
                        FilesUserRoutes.WriteFile(link.LocalPath, link.Mode);
                        await using (var target = File.Create(link.LocalPath))
                            await context.Request.InputStream.CopyToAsync(target);
                        _links.TryRemove(segments[1], out _);
                        response.StatusCode = 200;
                    }
                }
                else if (!File.Exists(link.LocalPath))
                {
                    // A shared link to a folder also gets 404 here, while Dropbox shows the
                    // folder's contents at such a link.
                    response.StatusCode = 404;
                }
                else
                {
                    // Shared links are served here as raw file bytes whatever their dl query says,
                    // while a Dropbox shared link ending in dl=0 opens a preview page and only
                    // dl=1 downloads.
                    await using var file = new FileStream(link.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    long start = 0, end = file.Length - 1;
                    var rangeHeader = context.Request.Headers["Range"];
                    if (rangeHeader != null && RangeHeaderValue.TryParse(rangeHeader, out var range) && range.Ranges.Count == 1)
                    {
                        var r = range.Ranges.First();
                        if (r.From == null) { start = Math.Max(0, file.Length - r.To.Value); }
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
            }
            catch (DropboxException e)
            {
                response.StatusCode = 409;
                var body = System.Text.Encoding.UTF8.GetBytes($"{{\"error_summary\": \"{e.Message}\"}}");
                await response.OutputStream.WriteAsync(body);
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
