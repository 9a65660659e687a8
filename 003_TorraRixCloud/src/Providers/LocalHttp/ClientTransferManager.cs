/*
 * Tracks live client transfers in a lock-guarded dictionary keyed by transfer id, where each entry
 * holds a cancellation source and a manual-reset event that gates progress. StartTransfer or
 * RegisterTransfer creates an entry as "running". PauseTransfer and ResumeTransfer move it between
 * "running" and "paused", and CancelTransfer accepts either state. The worker loop calls
 * WaitIfPaused between steps, so a reset event blocks it until the transfer resumes or its token
 * is cancelled. Only CompleteTransfer removes an entry and disposes its event and token source;
 * cancelled entries stay in the dictionary.
 */
namespace TorraRix.Cloud.Providers.LocalHttp;

/// <summary>
/// 管理客户端传输操作的执行状态，支持暂停和取消
/// </summary>
internal class ClientTransferManager
{
    /// <summary>
    /// A repeated id replaces the earlier entry.
    /// </summary>
    private readonly Dictionary<string, ClientTransferState> _transfers = new();
    private readonly object _lock = new();

    /// <summary>
    /// 开始一个新的传输操作
    /// </summary>
    public string StartTransfer(string transferId, long totalSize)
    {
        var state = new ClientTransferState
        {
            TransferId = transferId,
            Status = "running",
            CancellationTokenSource = new CancellationTokenSource(),
            PauseEvent = new ManualResetEventSlim(true),
            StartTime = DateTime.UtcNow,
            TotalBytes = totalSize
        };

        lock (_lock)
        {
            _transfers[transferId] = state;
        }

        return transferId;
    }

    /// <summary>
    /// 注册一个传输操作（使用现有的CancellationTokenSource）
    /// </summary>
    public string RegisterTransfer(CancellationTokenSource cts)
    {
        // The id is generated here, so the caller must keep the returned value to control the
        // transfer; TotalBytes stays 0.
        var transferId = Guid.NewGuid().ToString();
        var state = new ClientTransferState
        {
            TransferId = transferId,
            Status = "running",
            CancellationTokenSource = cts,
            PauseEvent = new ManualResetEventSlim(true),
            StartTime = DateTime.UtcNow
        };

        lock (_lock)
        {
            _transfers[transferId] = state;
        }

        return transferId;
    }

    /// <summary>
    /// 暂停传输操作
    /// </summary>
    public bool PauseTransfer(string transferId)
    {
        lock (_lock)
        {
            if (_transfers.TryGetValue(transferId, out var state))
            {
                if (state.Status == "running")
                {
                    // Resetting the event makes later WaitIfPaused calls block. A worker already
                    // past its check keeps running until its next call.
                    state.PauseEvent.Reset();
                    state.Status = "paused";
                    state.PausedTime = DateTime.UtcNow;
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// 恢复传输操作
    /// </summary>
    public bool ResumeTransfer(string transferId)
    {
        lock (_lock)
        {
            if (_transfers.TryGetValue(transferId, out var state))
            {
                if (state.Status == "paused")
                {
                    state.PauseEvent.Set();
                    state.Status = "running";
                    // 累计暂停时间
                    if (state.PausedTime.HasValue)
                    {
                        // For example, a transfer paused 10s ago with 5s already accumulated ends
                        // up with a PausedDuration of 15s.
                        state.PausedDuration = (state.PausedDuration ?? TimeSpan.Zero) + (DateTime.UtcNow - state.PausedTime.Value);
                        state.PausedTime = null;
                    }
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// 取消传输操作
    /// </summary>
    public bool CancelTransfer(string transferId)
    {
        lock (_lock)
        {
            if (_transfers.TryGetValue(transferId, out var state) &&
                (state.Status == "running" || state.Status == "paused"))
            {
                state.CancellationTokenSource.Cancel();
                // Signaling the event wakes a worker blocked in WaitIfPaused, so it can see the
                // cancelled token instead of staying stuck on a paused transfer.
                state.PauseEvent.Set();
                state.Status = "cancelled";
                state.EndTime = DateTime.UtcNow;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// 等待暂停状态解除（在传输循环中调用）
    /// </summary>
    public void WaitIfPaused(string transferId, CancellationToken cancellationToken)
    {
        ClientTransferState? state;
        lock (_lock)
        {
            // The state is read under the lock but waited on outside it, so the blocking Wait does
            // not stop Pause, Resume or Cancel from taking the lock.
            _transfers.TryGetValue(transferId, out state);
        }
        if (state != null)
        {
            // Wait throws OperationCanceledException if the given token is cancelled while it
            // blocks.
            state.PauseEvent.Wait(cancellationToken);
        }
    }

    /// <summary>
    /// 获取传输状态
    /// </summary>
    public ClientTransferState? GetTransferState(string transferId)
    {
        lock (_lock)
        {
            // Returns the live object, so callers see later status changes and share its event and
            // token source.
            return _transfers.TryGetValue(transferId, out var state) ? state : null;
        }
    }

    /// <summary>
    /// 完成传输
    /// </summary>
    public void CompleteTransfer(string transferId)
    {
        lock (_lock)
        {
            if (_transfers.TryGetValue(transferId, out var state))
            {
                state.Status = "completed";
                state.EndTime = DateTime.UtcNow;
                state.PauseEvent.Dispose();
                // This also disposes a source passed in through RegisterTransfer. After removal,
                // Pause, Resume and Cancel return false and WaitIfPaused returns at once.
                state.CancellationTokenSource.Dispose();
                _transfers.Remove(transferId);
            }
        }
    }

    /// <summary>
    /// 获取所有传输状态
    /// </summary>
    public List<ClientTransferState> GetAllTransfers()
    {
        lock (_lock)
        {
            // The list is a snapshot taken under the lock, but its elements are the shared live
            // state objects.
            return _transfers.Values.ToList();
        }
    }
}
