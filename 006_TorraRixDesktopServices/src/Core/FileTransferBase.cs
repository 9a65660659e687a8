using TorraRix.Cloud.Transfer;
using TorraRix.Desktop.Services.Models;
using TorraRix.Security;
using TorraRix.Servives;
using Dropbox.Api;
using Dropbox.Api.Sharing;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TorraRix.Desktop.Services.Core
{
    /// <summary>
    /// Abstract base for file transfer operations (upload and download).
    /// Orchestrates <see cref="TransferOptions.ConcurrentFiles"/> background workers.
    /// Concrete subclasses override <see cref="StartProcess"/> with provider-specific transfer logic.
    /// </summary>
    /// <param name="service">The provider-specific transfer service.</param>
    /// <param name="cloudInfo">Cloud account and path metadata for the active transfer.</param>
    /// <param name="transferOptions">Transfer configuration including concurrency.</param>
    /// <param name="budget">The retry budget pool shared by the workers.</param>
    /// <param name="progress">Optional progress reporter fired by concrete transfer implementations.</param>
    /// <param name="logger">Optional logger for diagnostics; no-op when null.</param>
    public abstract class FileTransferBase : IFileTransferBase
    {
        private TransferOptions _options;
        private CancellationTokenSource? _cancellationTokenSource;
        private List<Task> _workerTasks = new();

        public FileTransferBase(
            ICloudProviderTransferService service,
            ICloudInfo cloudInfo,
            TransferOptions transferOptions,
            IFileOperationBudget budget,
            IProgress<FileTransferProgress>? progress = null,
            ILogger? logger = null)
        {
            Service = service ?? throw new ArgumentNullException(nameof(service));
            CloudInfo = cloudInfo ?? throw new ArgumentNullException(nameof(cloudInfo));
            Budget = budget ?? throw new ArgumentNullException(nameof(budget));
            Progress = progress;
            Status = RunnableServiceStatus.NotStarted;
            Logger = logger;

            if (cloudInfo.Account == null ||
                string.IsNullOrEmpty(cloudInfo.Name) ||
                string.IsNullOrEmpty(cloudInfo.LocalPath) ||
                string.IsNullOrEmpty(cloudInfo.StorageName))
            {
                throw new ArgumentException("Invalid cloud info", nameof(cloudInfo));
            }

            TransferOptions = transferOptions;
        }

        /// <summary>
        /// Gets the cloud account metadata associated with this transfer, including the storage
        /// type and access credentials.
        /// </summary>
        public ICloudInfo CloudInfo { get; }

        /// <summary>
        /// Gets the current lifecycle status of this transfer service
        /// (<c>NotStarted → Running → Stopped/Paused → Disposed</c>).
        /// </summary>
        public RunnableServiceStatus Status { get; private set; }

        /// <summary>
        /// Gets or sets the transfer options that control concurrency and other transfer settings.
        /// Setting this calls <see cref="TransferOptions.ValidateProperties"/> before assigning.
        /// </summary>
        public TransferOptions TransferOptions
        {
            get => _options;
            set
            {
                value.ValidateProperties();
                _options = value;
            }
        }

        /// <summary>
        /// Gets the optional progress reporter for this transfer. Concrete subclasses call
        /// <c>Progress.Report</c> to emit per-file progress events.
        /// </summary>
        public IProgress<FileTransferProgress>? Progress { get; }

        /// <summary>
        /// Gets the optional logger. All internal log calls use the pattern
        /// <c>Logger?.LogXxx(...)</c> so null loggers are silently ignored.
        /// </summary>
        public ILogger? Logger { get; }

        /// <summary>
        /// Gets the provider-specific transfer service used for actual reads and writes.
        /// </summary>
        protected ICloudProviderTransferService Service { get; }

        /// <summary>
        /// Gets the retry budget pool from which each worker draws retries.
        /// </summary>
        protected IFileOperationBudget Budget { get; }

        /// <summary>
        /// Implemented by concrete subclasses: performs the provider-specific transfer work
        /// (download or upload) for one worker cycle.
        /// </summary>
        /// <param name="processId">Zero-based index identifying which worker this call belongs to.</param>
        /// <param name="cancellationToken">Token to observe for cooperative shutdown. Propagate it to any async I/O calls.</param>
        protected abstract ValueTask StartProcess(int processId, CancellationToken cancellationToken);

        /// <summary>
        /// Starts <see cref="TransferOptions.ConcurrentFiles"/> background workers that each
        /// loop calling <see cref="StartProcess"/> until cancellation is requested.
        /// No-op when already running.
        /// </summary>
        /// <exception cref="ObjectDisposedException">Thrown when called after <see cref="DisposeAsync"/>.</exception>
        public virtual Task StartAsync()
        {
            if (Status == RunnableServiceStatus.Running)
            {
                return Task.CompletedTask;
            }
            if (Status == RunnableServiceStatus.Disposed)
            {
                throw new ObjectDisposedException(nameof(FileTransferBase));
            }

            // A paused service keeps its existing workers, which were never cancelled,
            // so new workers are only created when the service is not paused.
            if (Status != RunnableServiceStatus.Paused)
            {
                // A fresh source is needed after a stop, because a cancelled source cannot be
                // reset. The earlier source is replaced here without being disposed.
                _cancellationTokenSource = new CancellationTokenSource();
                _workerTasks = [];

                // With ConcurrentFiles at zero, no workers start, yet Status still becomes
                // Running.
                for (int i = 0; i < TransferOptions.ConcurrentFiles; i++)
                {
                    // The loop variable is copied so that each closure captures its own worker
                    // index.
                    var workerId = i;
                    var token = _cancellationTokenSource.Token;
                    var task = Task.Run(async () =>
                    {
                        // The back-off doubles after each crash and is capped at 60 seconds: 5s,
                        // 10s, 20s, 40s, 60s, 60s, and so on.
                        int restartDelayMs = 5_000;
                        while (!token.IsCancellationRequested)
                        {
                            try
                            {
                                // StartProcess is called again each time it returns. The loop ends
                                // only when the token is cancelled.
                                await StartProcess(workerId, token);
                                restartDelayMs = 5_000; // reset back-off after a clean cycle
                            }
                            catch (OperationCanceledException) when (token.IsCancellationRequested)
                            {
                                // Only a cancellation of this worker's token ends the worker. Any
                                // other cancellation exception is treated as a crash and restarted.
                                break; // normal shutdown via StopAsync
                            }
                            catch (Exception ex)
                            {
                                Logger?.LogError(ex,
                                    "Transfer worker {WorkerId} crashed, restarting in {Delay}ms",
                                    workerId, restartDelayMs);
                                try
                                {
                                    // The delay observes the token, so a stop during back-off ends
                                    // the worker at once and does not wait out up to 60 seconds.
                                    await Task.Delay(restartDelayMs, token);
                                }
                                catch (OperationCanceledException)
                                {
                                    break;
                                }
                                // The doubling happens only after the delay, so the logged value
                                // is the delay actually used. A cycle that returns normally sets
                                // the delay back to 5 seconds.
                                restartDelayMs = Math.Min(restartDelayMs * 2, 60_000);
                            }
                        }
                    });
                    _workerTasks.Add(task);
                }
            }

            // Status is set only after all workers are queued. A Paused service becomes Running
            // again here with its original workers.
            Status = RunnableServiceStatus.Running;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Requests cooperative cancellation of all worker tasks and transitions the service
        /// to <see cref="RunnableServiceStatus.Stopped"/>. No-op when already disposed.
        /// </summary>
        public virtual Task StopAsync()
        {
            if (Status != RunnableServiceStatus.Disposed)
            {
                try
                {
                    // Cancel only signals. Workers that are in the middle of a cycle finish it
                    // before they exit, and this method does not wait for them.
                    _cancellationTokenSource?.Cancel();
                }
                catch (OperationCanceledException)
                {
                }
                // After a stop, StartAsync builds a new set of workers. The old task list is
                // replaced, not awaited.
                Status = RunnableServiceStatus.Stopped;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Transitions the service to <see cref="RunnableServiceStatus.Paused"/> without cancelling
        /// the worker tasks.
        /// No-op when already disposed.
        /// </summary>
        public virtual Task PauseAsync()
        {
            if (Status != RunnableServiceStatus.Disposed)
            {
                // Workers keep running while Paused, because only Status changes. StartAsync
                // treats this state as a resume.
                Status = RunnableServiceStatus.Paused;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stops the service and waits for all worker tasks to finish within a 10-second timeout.
        /// Transitions to <see cref="RunnableServiceStatus.Disposed"/>.
        /// If the workers do not exit in time, a warning is logged but disposal continues.
        /// </summary>
        public virtual async ValueTask DisposeAsync()
        {
            if (Status != RunnableServiceStatus.Disposed)
            {
                // StopAsync has to run before the wait, or the workers would never see
                // cancellation and the wait would always time out.
                await StopAsync();

                // Wait for workers to observe cancellation and exit before disposing the token source.
                if (_workerTasks.Count > 0)
                {
                    try
                    {
                        // The 10-second timeout caps the time spent here. Workers still running
                        // after it keep a reference to a token whose source is disposed below.
                        await Task.WhenAll(_workerTasks).WaitAsync(TimeSpan.FromSeconds(10));
                    }
                    catch (TimeoutException)
                    {
                        Logger?.LogWarning("Timed out waiting for transfer workers to exit during dispose");
                    }
                    catch (Exception ex)
                    {
                        Logger?.LogWarning(ex, "Error waiting for transfer workers during dispose");
                    }
                    _workerTasks.Clear();
                }

                try
                {
                    // The source is disposed only after the wait, so workers that exited in time
                    // never touch a disposed source.
                    _cancellationTokenSource?.Dispose();
                }
                catch (ObjectDisposedException)
                {
                }
                _cancellationTokenSource = null;
                // Disposed is final. Later calls to Stop, Pause and Dispose do nothing, and
                // StartAsync throws.
                Status = RunnableServiceStatus.Disposed;
            }
        }
    }
}
