// Stand-in for the Fastr server's server-to-server (P2P) transfers: copies an object of this
// server to the target server named in the request, over that server's HTTP API (chunked PUTs
// with Content-Range), and keeps the status that the status, cancel, pause, resume and list
// routes answer with. Pause and cancel take effect between chunks (cancel also stops a chunk).
using System.Collections.Concurrent;

namespace FastrServer;

public enum FileExistsAction { Overwrite = 0, SkipIfSame = 1, KeepBoth = 2 }

public sealed class P2PTransferRequest
{
    public string SourceBucket { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public string TargetServerUrl { get; set; } = "";
    public string TargetBucket { get; set; } = "";
    public string TargetPath { get; set; } = "";
    public bool Overwrite { get; set; }
    public int ChunkSizeMB { get; set; }
    public FileExistsAction FileExistsAction { get; set; }
    public bool VerifyChecksum { get; set; } = true;
    public long? MaxBytesPerSecond { get; set; }
}

public sealed class P2PTransfer
{
    public required string TransferId { get; init; }
    public required P2PTransferRequest Request { get; init; }
    public required string SourceFile { get; init; }
    public string Status { get; set; } = "pending";
    public long TotalBytes { get; set; }
    public long TransferredBytes { get; set; }
    public DateTime StartTime { get; } = DateTime.UtcNow;
    public DateTime? EndTime { get; set; }
    public string? ErrorMessage { get; set; }
    public bool ChecksumVerified { get; set; }
    public string? TargetKey { get; set; }
    public CancellationTokenSource Cancellation { get; } = new();
    public TaskCompletionSource? PauseGate { get; set; }

    public object ToStatus() => new
    {
        transferId = TransferId,
        status = Status,
        totalBytes = TotalBytes,
        transferredBytes = TransferredBytes,
        progressPercentage = TotalBytes > 0 ? TransferredBytes * 100.0 / TotalBytes : Status == "completed" ? 100.0 : 0.0,
        startTime = StartTime,
        endTime = EndTime,
        errorMessage = ErrorMessage,
        sourceBucket = Request.SourceBucket,
        sourcePath = Request.SourcePath,
        targetServerUrl = Request.TargetServerUrl,
        targetBucket = Request.TargetBucket,
        targetPath = TargetKey ?? Request.TargetPath,
        checksumVerified = ChecksumVerified,
    };
}

public sealed class P2PTransfers(ILogger<P2PTransfers> logger)
{
    private readonly ConcurrentDictionary<string, P2PTransfer> _transfers = new();

    public P2PTransfer? Get(string id) => _transfers.TryGetValue(id, out var t) ? t : null;

    public IEnumerable<P2PTransfer> All() => _transfers.Values.OrderBy(t => t.StartTime);

    public P2PTransfer Start(P2PTransferRequest request, string sourceFile)
    {
        var transfer = new P2PTransfer { TransferId = Guid.NewGuid().ToString(), Request = request, SourceFile = sourceFile };
        _transfers[transfer.TransferId] = transfer;
        _ = Task.Run(() => RunAsync(transfer));
        return transfer;
    }

    /// <summary>False when the transfer is no longer pending or running.</summary>
    public bool Pause(P2PTransfer t)
    {
        lock (t)
        {
            if (t.Status is not ("pending" or "running")) return false;
            t.Status = "paused";
            t.PauseGate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            return true;
        }
    }

    public bool Resume(P2PTransfer t)
    {
        lock (t)
        {
            if (t.Status != "paused") return false;
            t.Status = "running";
            t.PauseGate?.TrySetResult();
            t.PauseGate = null;
            return true;
        }
    }

    public bool Cancel(P2PTransfer t)
    {
        lock (t)
        {
            if (t.Status is not ("pending" or "running" or "paused")) return false;
            t.Status = "cancelled";
            t.ErrorMessage = "Transfer cancelled";
            t.EndTime = DateTime.UtcNow;
            t.Cancellation.Cancel();
            return true;
        }
    }

    private async Task RunAsync(P2PTransfer t)
    {
        var r = t.Request;
        var ct = t.Cancellation.Token;
        try
        {
            t.TotalBytes = new FileInfo(t.SourceFile).Length;
            lock (t) { if (t.Status == "pending") t.Status = "running"; }
            using var http = new HttpClient { BaseAddress = new Uri(r.TargetServerUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromMinutes(30) };
            var targetKey = r.TargetPath.TrimStart('/');
            if (targetKey.Length == 0 || targetKey.EndsWith('/')) targetKey += Path.GetFileName(t.SourceFile);
            t.TargetKey = await ResolveTargetKeyAsync(http, t, targetKey, ct);
            if (t.TargetKey == null)
            {
                t.TargetKey = targetKey;
                t.TransferredBytes = t.TotalBytes;
                t.ChecksumVerified = true;
                Finish(t, "completed", null);
                return;
            }

            var url = ObjectUrl(r.TargetBucket, t.TargetKey);
            var chunkSize = Math.Max(1, r.ChunkSizeMB > 0 ? r.ChunkSizeMB : 64) * 1024L * 1024L;
            await using var source = new FileStream(t.SourceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (t.TotalBytes == 0)
            {
                using var empty = await http.PutAsync(url, new ByteArrayContent([]), ct);
                empty.EnsureSuccessStatusCode();
            }
            var buffer = new byte[Math.Min(chunkSize, Math.Max(1, t.TotalBytes))];
            var started = DateTime.UtcNow;
            for (long offset = 0; offset < t.TotalBytes;)
            {
                var gate = t.PauseGate;
                if (gate != null) await gate.Task.WaitAsync(ct);
                ct.ThrowIfCancellationRequested();

                var count = (int)Math.Min(chunkSize, t.TotalBytes - offset);
                source.Position = offset;
                await source.ReadExactlyAsync(buffer, 0, count, ct);
                using var content = new ByteArrayContent(buffer, 0, count);
                content.Headers.Add("Content-Range", $"bytes {offset}-{offset + count - 1}/{t.TotalBytes}");
                using var response = await http.PutAsync(url, content, ct);
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"Target server answered {(int)response.StatusCode} for the chunk at byte {offset}.");
                offset += count;
                t.TransferredBytes = offset;

                if (r.MaxBytesPerSecond is > 0)
                {
                    var wait = TimeSpan.FromSeconds(offset / (double)r.MaxBytesPerSecond.Value) - (DateTime.UtcNow - started);
                    if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);
                }
            }

            if (r.VerifyChecksum)
            {
                var local = await FolderStore.Sha256Async(t.SourceFile, ct);
                var remote = await RemoteChecksumAsync(http, r.TargetBucket, t.TargetKey, ct);
                if (!string.Equals(local, remote, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"Checksum mismatch after transfer: local {local}, target {remote}.");
                t.ChecksumVerified = true;
            }
            Finish(t, "completed", null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Finish(t, "cancelled", "Transfer cancelled");
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "P2P transfer {TransferId} failed", t.TransferId);
            Finish(t, "failed", ex.Message);
        }
    }

    /// <summary>The key to write to, or null when the target already holds the same bytes (SkipIfSame).</summary>
    private static async Task<string?> ResolveTargetKeyAsync(HttpClient http, P2PTransfer t, string key, CancellationToken ct)
    {
        var r = t.Request;
        if (r.Overwrite || r.FileExistsAction == FileExistsAction.Overwrite || !await ExistsAsync(http, r.TargetBucket, key, ct))
            return key;
        if (r.FileExistsAction == FileExistsAction.SkipIfSame)
        {
            var same = string.Equals(await FolderStore.Sha256Async(t.SourceFile, ct), await RemoteChecksumAsync(http, r.TargetBucket, key, ct), StringComparison.OrdinalIgnoreCase);
            return same ? null : key;
        }
        var slash = key.LastIndexOf('/');
        var directory = slash >= 0 ? key[..(slash + 1)] : "";
        var name = Path.GetFileNameWithoutExtension(key[(slash + 1)..]);
        var extension = Path.GetExtension(key);
        for (var i = 1; i <= 100; i++)
        {
            var candidate = $"{directory}{name} ({i}){extension}";
            if (!await ExistsAsync(http, r.TargetBucket, candidate, ct)) return candidate;
        }
        return $"{directory}{name} ({DateTime.UtcNow:yyyyMMddHHmmss}){extension}";
    }

    private static async Task<bool> ExistsAsync(HttpClient http, string bucket, string key, CancellationToken ct)
    {
        using var response = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, ObjectUrl(bucket, key)), ct);
        return response.IsSuccessStatusCode;
    }

    private static async Task<string?> RemoteChecksumAsync(HttpClient http, string bucket, string key, CancellationToken ct)
    {
        using var response = await http.GetAsync("api/checksum/" + Escape(bucket) + "/" + Escape(key), ct);
        response.EnsureSuccessStatusCode();
        using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        return doc.RootElement.GetProperty("sha256").GetString();
    }

    private static string ObjectUrl(string bucket, string key) => "api/" + Escape(bucket) + "/" + Escape(key);

    private static string Escape(string path) => string.Join('/', path.Split('/').Select(Uri.EscapeDataString));

    private static void Finish(P2PTransfer t, string status, string? error)
    {
        lock (t)
        {
            if (t.Status == "cancelled" && status != "cancelled") return;
            t.Status = status;
            t.ErrorMessage ??= error;
            t.EndTime ??= DateTime.UtcNow;
        }
    }
}
