/*
 * Coordinates a desktop agent's per-user storage connections: cloud drives, cloud backups, NFS
 * clients and SMB clients, each kept as a running service in an id-keyed map. On start it decrypts
 * the user's saved settings file, builds a service for each saved entry, reconciles shared drives
 * against a web API, and then starts the entries marked active. Add, edit and remove calls change
 * the maps, start or stop services and rewrite the encrypted settings file. Services report
 * progress, alerts and state changes back through callbacks that are forwarded to WebSocket
 * groups. Upload and download progress is also recorded as transfer-history rows that are opened
 * on start and closed on completion or failure.
 */
using System.Diagnostics;
using System.Runtime;

using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

using TorraRix.Cloud.Transfer;
using TorraRix.Cloud.Providers.LocalHttp;
using TorraRix.Desktop.Services;
using TorraRix.Desktop.Services.Core;
using TorraRix.Desktop.Services.Models;
using TorraRix.Desktop.Services.Platform;
using TorraRix.Servives;
using System.Net.WebSockets;
using System.Collections.Concurrent;
using TorraRix.Entities;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using TorraRix.Security.Cryptography;
using TorraRix.Error;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using TorraRix.Desktop.Agent.Services.Backend;
using TorraRix.Desktop.Services.Backend;
using TorraRix.Web;
using Microsoft.Extensions.Hosting;

namespace TorraRix.Desktop.Agent
{
    public class DesktopAgentApp : IDesktopAgentApp, IRunnableService, IAsyncDisposable
    {
        private readonly ILogger _logger;

        private readonly ICloudDriveServiceFactory _cloudDriveServiceFactory;

        private readonly ICloudBackupServiceFactory _cloudBackupServiceFactory;

        private readonly INFSClientServiceFactory _nfsClientServiceFactory;

        private readonly ISMBClientServiceFactory _smbClientServiceFactory;

        private readonly IWebSocketGroup<Notification> _notificationWebSocketGroup;

        private readonly IWebSocketGroup<StateChangeModel> _stateChangeWebSocketGroup;

        private readonly ISymmetricCryptography _symmetricCryptography;

        private readonly IAppSettings _appSettings;

        private readonly ICloudService _cloudService;

        private readonly IDesktopTransferHistoryService _transferHistoryService;

        /// <summary>
        /// With the 100 ms interval below, a completion event probes for its start row up to 11
        /// times, sleeping 10 times, so it waits about one second at most.
        /// </summary>
        private const int ActiveTransferRegistrationWaitAttempts = 10;

        /// <summary>
        /// Status updates for a closed transfer get three tries, with a one-second pause after the
        /// first and the second failure only.
        /// </summary>
        private const int TransferHistoryCloseAttempts = 3;

        public UserModel User { get; private set; }

        /// <summary>
        /// Holds 0 until ExitAsync first runs, then 1. It is an int so that Interlocked.Exchange
        /// can claim the exit exactly once across threads.
        /// </summary>
        private int _exiting;

        public bool IsExiting => Volatile.Read(ref _exiting) == 1;

        /// <summary>
        /// Resolves to &lt;current directory&gt;/data/&lt;UserId&gt;, so user "u1" gets
        /// "./data/u1". It dereferences User, so every path and key below needs a user set by
        /// StartAsync.
        /// </summary>
        private string UserDataDirectory => Path.Combine(Path.Combine(System.Environment.CurrentDirectory, "data"), User.UserId);

        /// <summary>
        /// The encrypted settings file sits inside the user directory under the fixed name "data",
        /// for example "./data/u1/data".
        /// </summary>
        private string DataFilePath => Path.Combine(UserDataDirectory, "data");

        /// <summary>
        /// The key joins fixed text before and after the user id. A settings file written for one
        /// user id can only be decrypted by the key built from that same id.
        /// </summary>
        private string EncryptionKey
        {
            get
            {
                return "belnenia" + User.UserId + "+";
            }
        }

        /// <summary>
        /// Moves through Stopped (construction and after DisposeAsync), Running (StartAsync), Idle
        /// (StopAsync) and Paused (PauseAsync). Only the step out of Stopped reloads settings from
        /// disk.
        /// </summary>
        public RunnableServiceStatus Status { get; private set; }

        private static readonly TimeSpan ActiveTransferRegistrationWaitInterval = TimeSpan.FromMilliseconds(100);

        private static readonly TimeSpan TransferHistoryCloseRetryDelay = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Pairs a history row with the pending task that inserts it remotely. The close path can
        /// then wait for the insert to finish before it sends a status update for the same row.
        /// </summary>
        private sealed class ActiveFileTransfer
        {
            public ActiveFileTransfer(TransferHistory row, Task insert)
            {
                Row = row;
                Insert = insert;
            }

            public TransferHistory Row { get; }

            public Task Insert { get; }
        }

        /// <summary>
        /// Builds a fresh case-insensitive copy on every read. Callers see the open rows but cannot
        /// change the live map, and the copy does not change as transfers start or end.
        /// </summary>
        public IReadOnlyDictionary<string, TransferHistory> ActiveFileTransfers =>
            _activeFileTransfers.ToDictionary(t => t.Key, t => t.Value.Row, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Open transfer-history rows, keyed by "name:path:mode". A Started event adds an entry and
        /// the matching Completed or Failed event removes it.
        /// </summary>
        private readonly ConcurrentDictionary<string, ActiveFileTransfer> _activeFileTransfers =
            new ConcurrentDictionary<string, ActiveFileTransfer>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Live services keyed by model id, ignoring case. Create* overwrites any entry with the
        /// same id, so at most one service exists per id.
        /// </summary>
        private readonly ConcurrentDictionary<string, ICloudDriveService> _driveServices =
            new ConcurrentDictionary<string, ICloudDriveService>(StringComparer.OrdinalIgnoreCase);

        private readonly ConcurrentDictionary<string, ICloudBackupService> _backupServices =
            new ConcurrentDictionary<string, ICloudBackupService>(StringComparer.OrdinalIgnoreCase);

        private readonly ConcurrentDictionary<string, INFSClientService> _nfsClientServices =
            new ConcurrentDictionary<string, INFSClientService>(StringComparer.OrdinalIgnoreCase);

        private readonly ConcurrentDictionary<string, ISMBClientService> _smbClientServices =
            new ConcurrentDictionary<string, ISMBClientService>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Guards only the read-and-set of Status in StartAsync, so that two concurrent starts
        /// cannot both run the load.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Serialises SaveAsync so that two snapshots never write the temp file or replace the data
        /// file at the same time.
        /// </summary>
        private readonly SemaphoreSlim _saveLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Taken by the cloud drive and backup add, edit and remove operations, so that only one of
        /// them changes those maps and the settings file at a time. NFS and SMB operations do not
        /// take it.
        /// </summary>
        private readonly SemaphoreSlim _serviceLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Completed once the initial load and shared-drive sync have finished, or failed.
        /// DisposeAsync replaces it with a new one so that a later user's load can be awaited
        /// again. Continuations run asynchronously, so completing it does not run waiter code
        /// inline.
        /// </summary>
        private TaskCompletionSource _loadingGate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        public DesktopAgentApp(ICloudDriveServiceFactory cloudDriveServiceFactory, ICloudBackupServiceFactory cloudBackupServiceFactory, INFSClientServiceFactory nfsClientServiceFactory, ISMBClientServiceFactory smbClientServiceFactory, IWebSocketGroup<Notification> notificationWebSocketGroup, IWebSocketGroup<StateChangeModel> stateChangeWebSocketGroup, ISymmetricCryptography symmetricCryptography, ILoggerFactory loggerFactory, IAppSettings appSettings, ICloudService cloudService, IDesktopTransferHistoryService transferHistoryService)
        {
            _logger = loggerFactory.CreateLogger("agent");
            _cloudDriveServiceFactory = cloudDriveServiceFactory;
            _cloudBackupServiceFactory = cloudBackupServiceFactory;
            _nfsClientServiceFactory = nfsClientServiceFactory;
            _smbClientServiceFactory = smbClientServiceFactory;
            _notificationWebSocketGroup = notificationWebSocketGroup;
            _stateChangeWebSocketGroup = stateChangeWebSocketGroup;
            _symmetricCryptography = symmetricCryptography;
            _appSettings = appSettings;
            _cloudService = cloudService;
            _transferHistoryService = transferHistoryService;

            Status = RunnableServiceStatus.Stopped;
        }

        /// <summary>
        /// Switching to a different user id first disposes everything belonging to the current
        /// user. The new user's token is then published to the local HTTP provider before the
        /// services start.
        /// </summary>
        public async Task StartAsync(UserModel user)
        {

            if (user.UserId != User.UserId)
            {
                await DisposeAsync();
            }


            User = user;
            LocalHttpProviderService.DefaultUserToken = user.JWTToken;

            await ((IRunnableService)this).StartAsync();
        }

        /// <summary>
        /// Callers wait at most 30 seconds. On timeout the warning is logged and the method returns
        /// normally with whatever has loaded so far. Cancellation still throws.
        /// </summary>
        public async Task WaitForLoadAsync(CancellationToken cancellationToken)
        {
            try
            {
                await _loadingGate.Task.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken);
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("WaitForLoadAsync timed out; returning available data");
            }
        }

        /// <summary>
        /// Needs User set. When Status is already Running it returns at once. From Stopped it loads
        /// settings and syncs shared drives. From Idle or Paused it only starts services again. Any
        /// failure outside the per-service handlers still releases the load gate and is rethrown as
        /// a validation exception.
        /// </summary>
        async Task IRunnableService.StartAsync()
        {
            if (User == default(UserModel))
                throw new InvalidOperationException("User is not set");

            RunnableServiceStatus oldStatus;

            // Status is read and set to Running inside one lock, so a second concurrent caller
            // sees Running and returns without loading twice.
            lock (_lock)
            {
                oldStatus = Status;

                if (oldStatus == RunnableServiceStatus.Running)
                {
                    return;
                }

                Status = RunnableServiceStatus.Running;
            }

            try
            {
                // Idle and Paused keep their maps populated, so only a Stopped agent needs to
                // rebuild services from the settings file and the shared-drive API.
                if (oldStatus == RunnableServiceStatus.Stopped)
                {
                    await LoadAsync();
                    await SyncSharedCloudDrive();
                }

                // Released before services start, so WaitForLoadAsync callers get the loaded
                // configuration without waiting for mounts. SyncSharedCloudDrive reads this gate
                // to tell the initial sync from later ones.
                _loadingGate.TrySetResult();

                // Passing true runs the Unix platform initialisation once per process, guarded by
                // the static flag.
                await RegisterOperatingSystemCommandsAsync(true);

                // Each active service is started on its own. A failure is logged and skipped, so
                // one broken entry does not stop the rest or fail the agent.
                foreach (var backupService in CloudBackupServices.Where(t => t.CloudInfo.Active))
                {
                    try
                    {
                        await backupService.StartAsync();
                    }
                    catch (Exception x)
                    {
                        _logger.LogError(x, "Failed to start backup '{Name}', skipping", backupService.CloudInfo.Name);
                    }
                }

                foreach (var driveService in CloudDriveServices.Where(t => t.CloudInfo.Active))
                {
                    try
                    {
                        await driveService.StartAsync();
                    }
                    catch (Exception x)
                    {
                        _logger.LogError(x, "Failed to start cloud drive '{Name}', skipping", driveService.CloudInfo.Name);
                    }

                    // The three-second pause follows every active drive, whether or not its start
                    // succeeded, so five active drives add at least 15 seconds before NFS and SMB
                    // clients start.
                    await Task.Delay(3000);
                }

                foreach (var nfsService in NFSClientServices.Where(t => t.NFSClientModel.Active))
                {
                    try
                    {
                        await nfsService.StartAsync();
                    }
                    catch (Exception x)
                    {
                        _logger.LogError(x, "Failed to start NFS client '{Name}', skipping", nfsService.NFSClientModel.Name);
                    }
                }

                foreach (var smbService in SMBClientServices.Where(t => t.SMBClientModel.Active))
                {
                    try
                    {
                        await smbService.StartAsync();
                    }
                    catch (Exception x)
                    {
                        _logger.LogError(x, "Failed to start SMB client '{Name}', skipping", smbService.SMBClientModel.Name);
                    }
                }
            }
            catch (Exception x)
            {
                // Released here as well so that WaitForLoadAsync callers are not left waiting
                // until their timeout when the load throws.
                _loadingGate.TrySetResult();
                _logger.LogError(x, "Error starting the agent application");

                throw new TorraRixValidationException("Error starting the agent application", x);
            }
        }

        /// <summary>
        /// Stops every service kind in turn. Services of one kind stop concurrently, and backups go
        /// first. The first failure aborts the rest and leaves Status unchanged. On success the
        /// agent becomes Idle with its maps intact, so a later start does not reload.
        /// </summary>
        public async Task StopAsync()
        {
            if (Status != RunnableServiceStatus.Stopped)
            {
                try
                {
                    await Task.WhenAll(CloudBackupServices.Select(t => t.StopAsync()));
                    await Task.WhenAll(CloudDriveServices.Select(t => t.StopAsync()));
                    await Task.WhenAll(NFSClientServices.Select(t => t.StopAsync()));
                    await Task.WhenAll(SMBClientServices.Select(t => t.StopAsync()));

                    Status = RunnableServiceStatus.Idle;
                }
                catch (Exception x)
                {
                    _logger.LogError(x, "Error stopping the agent application");
                    throw new TorraRixValidationException("Error stopping the agent application", x);
                }
            }
        }

        /// <summary>
        /// Pauses services in the same order as StopAsync. If every group succeeds, Status becomes
        /// Paused and StartAsync can resume without reloading.
        /// </summary>
        public async Task PauseAsync()
        {
            if (Status != RunnableServiceStatus.Stopped)
            {
                try
                {
                    await Task.WhenAll(CloudBackupServices.Select(t => t.PauseAsync()));
                    await Task.WhenAll(CloudDriveServices.Select(t => t.PauseAsync()));
                    await Task.WhenAll(NFSClientServices.Select(t => t.PauseAsync()));
                    await Task.WhenAll(SMBClientServices.Select(t => t.PauseAsync()));

                    Status = RunnableServiceStatus.Paused;
                }
                catch (Exception x)
                {
                    _logger.LogError(x, "Error pausing the agent application");
                    throw new TorraRixValidationException("Error pausing the agent application", x);
                }
            }
        }

        /// <summary>
        /// Disposes each service and logs any failure without stopping, then clears all four maps,
        /// forgets the user and resets Status to Stopped with a new load gate. After this the next
        /// StartAsync must be given a user and reloads from disk.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (Status != RunnableServiceStatus.Stopped)
            {
                try
                {
                    foreach (var backup in CloudBackupServices)
                    {
                        try
                        {
                            await backup.DisposeAsync();
                        }
                        catch (Exception x)
                        {
                            _logger.LogError(x, "Error disposing backup '{Name}'", backup.CloudInfo.Name);
                        }
                    }

                    // Drives are disposed concurrently. DisposeDriveAsync catches each failure, so
                    // Task.WhenAll does not throw for a single drive.
                    await Task.WhenAll(CloudDriveServices.Select(DisposeDriveAsync));

                    foreach (var nfs in NFSClientServices)
                    {
                        try
                        {
                            await nfs.DisposeAsync();
                        }
                        catch (Exception x)
                        {
                            _logger.LogError(x, "Error disposing NFS client '{Name}'", nfs.NFSClientModel.Name);
                        }
                    }

                    foreach (var smb in SMBClientServices)
                    {
                        try
                        {
                            await smb.DisposeAsync();
                        }
                        catch (Exception x)
                        {
                            _logger.LogError(x, "Error disposing SMB client '{Name}'", smb.SMBClientModel.Name);
                        }
                    }

                    _driveServices.Clear();
                    _backupServices.Clear();
                    _nfsClientServices.Clear();
                    _smbClientServices.Clear();

                    User = default(UserModel);
                    Status = RunnableServiceStatus.Stopped;
                    _loadingGate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                }
                catch (Exception x)
                {
                    _logger.LogError(x, "Error disposing the agent application");
                    throw new TorraRixValidationException("Error disposing the agent application", x);
                }
            }
        }


        /// <summary>
        /// Shuts the process down once: dispose is limited to 30 seconds, platform commands are
        /// unregistered, and the process exits with code 0 even if either step failed.
        /// </summary>
        public async Task ExitAsync()
        {
            // Interlocked.Exchange returns the old value, so only the first caller sees 0 and
            // continues. Every later caller logs and returns.
            if (Interlocked.Exchange(ref _exiting, 1) == 1)
            {
                _logger.LogInformation("Exit already in progress.");
                return;
            }

            try
            {
                // If dispose takes longer than 30 seconds, WaitAsync throws a TimeoutException
                // that is logged below. The five-second delay then does not run. Disposal may
                // still be running when the process exits.
                await DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(30));
                await Task.Delay(5000);
            }
            catch (Exception x)
            {
                _logger.LogError(x, "Failed to dispose application.");
            }

            try
            {
                await RegisterOperatingSystemCommandsAsync(false);
            }
            catch (Exception x)
            {
                _logger.LogError(x, "Failed to unregister operating system command.");
            }

            Environment.Exit(0);
        }

        public Task SendExitNotification() => SendExitNotification(OperationType.Exit);

        /// <summary>
        /// Wraps one drive's disposal so that its failure is logged rather than faulting the
        /// Task.WhenAll in DisposeAsync.
        /// </summary>
        private async Task DisposeDriveAsync(ICloudDriveService drive)
        {
            try
            {
                await drive.DisposeAsync();
            }
            catch (Exception x)
            {
                _logger.LogError(x, "Error disposing cloud drive '{Name}'", drive.CloudInfo.Name);
            }
        }

        /// <summary>
        /// Sends an application notification carrying the given operation to the notification
        /// WebSocket group. Send failures are logged and not rethrown.
        /// </summary>
        public async Task SendExitNotification(OperationType operation)
        {
            try
            {
                AppNotification appNotification = new AppNotification
                {
                    Operation = operation,
                };

                Notification notification = new Notification
                {
                    Type = NotificationType.Application,
                    Data = appNotification
                };

                await _notificationWebSocketGroup.SendAsync(notification);
            }
            catch (Exception x)
            {
                _logger.LogError(x.Message, x);
            }
        }

        /// <summary>
        /// Creates the user directory when it is missing. When a settings file exists, the method
        /// decrypts it, deserialises it and registers a service for each entry. Services are only
        /// created here, not started, and nothing is written back. With no file the maps stay
        /// empty.
        /// </summary>
        public async Task LoadAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            if (!Directory.Exists(this.UserDataDirectory))
            {
                Directory.CreateDirectory(this.UserDataDirectory);
            }

            if (File.Exists(this.DataFilePath))
            {
                var data = await File.ReadAllTextAsync(this.DataFilePath, cancellationToken);
                var cipher = data;
                // The file holds base64 ciphertext, the format that SaveAsync writes. It is
                // decoded, then decrypted as UTF-8 with the per-user key.
                var plain = _symmetricCryptography.Decrypt(CryptoTransform.FromBase64String(cipher), this.EncryptionKey, Encoding.UTF8);
                var settings = JsonSerializer.Deserialize<DesktopSettings>(plain);

                // Each entry is created in its own try block. An entry that fails is left out of
                // the maps, so the next SaveAsync writes the file without it.
                settings.CloudDrives.ForEach(t =>
                {
                    try
                    {
                        this.CreateCloudDrive(t);
                    }
                    catch (Exception x)
                    {
                        _logger.LogError(x, "Failed to load cloud drive '{Name}' — it will be skipped", t.Name);
                    }
                });
                settings.CloudBackups.ForEach(t =>
                {
                    try
                    {
                        this.CreateCloudBackup(t);
                    }
                    catch (Exception x)
                    {
                        _logger.LogError(x, "Failed to load cloud backup '{Name}' — it will be skipped", t.Name);
                    }
                });
                settings.NFSClients.ForEach(t =>
                {
                    try
                    {
                        this.CreateNFSClient(t);
                    }
                    catch (Exception x)
                    {
                        _logger.LogError(x, "Failed to load NFS client '{Name}' — it will be skipped", t.Name);
                    }
                });

                settings.SMBClients.ForEach(t =>
                {
                    try
                    {
                        this.CreateSMBClient(t);
                    }
                    catch (Exception x)
                    {
                        _logger.LogError(x, "Failed to load SMB client '{Name}' — it will be skipped", t.Name);
                    }
                });
            }
        }

        /// <summary>
        /// Snapshots the current services of all four kinds, serialises them to JSON, encrypts the
        /// JSON with the per-user key and writes it as base64. Any exception propagates to the
        /// caller after the lock is released.
        /// </summary>
        public async Task SaveAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            await _saveLock.WaitAsync(cancellationToken);
            try
            {
                if (!Directory.Exists(this.UserDataDirectory))
                {
                    Directory.CreateDirectory(this.UserDataDirectory);
                }

                // OfType drops any CloudInfo or client model that is not the concrete model type,
                // because only those arrays can be stored.
                var settings = new DesktopSettings
                {
                    CloudDrives = CloudDriveServices.Select(t => t.CloudInfo).OfType<CloudDriveModel>().ToArray(),
                    CloudBackups = CloudBackupServices.Select(t => t.CloudInfo).OfType<CloudBackupModel>().ToArray(),
                    NFSClients = NFSClientServices.Select(t => t.NFSClientModel).OfType<NFSClientModel>().ToArray(),
                    SMBClients = SMBClientServices.Select(t => t.SMBClientModel).OfType<SMBClientModel>().ToArray()
                };

                var plain = JsonSerializer.Serialize(settings);
                var cipher = _symmetricCryptography.Encrypt(plain, this.EncryptionKey, Encoding.UTF8).ToBase64String();

                // Write to a temp file then atomically rename so a crash mid-write
                // never leaves a corrupted data file.
                var tempPath = this.DataFilePath + ".tmp";
                await File.WriteAllTextAsync(tempPath, cipher, cancellationToken);
                File.Move(tempPath, this.DataFilePath, overwrite: true);
            }
            finally
            {
                _saveLock.Release();
            }
        }

        /// <summary>
        /// The parameterless constructor starts every array empty, so a settings object built
        /// without some list still has an empty array for it, never null.
        /// </summary>
        private struct DesktopSettings
        {
            public DesktopSettings()
            {
                this.CloudDrives = Array.Empty<CloudDriveModel>();
                this.CloudBackups = Array.Empty<CloudBackupModel>();
                this.NFSClients = Array.Empty<NFSClientModel>();
                this.SMBClients = Array.Empty<SMBClientModel>();
            }

            public CloudDriveModel[] CloudDrives { get; set; }
            public CloudBackupModel[] CloudBackups { get; set; }
            public NFSClientModel[] NFSClients { get; set; }
            public SMBClientModel[] SMBClients { get; set; }
        }

        /// <summary>
        /// Rejects an id or a case-insensitive name that is already in use. It then creates and
        /// registers the service, registers it with the operating system, saves, and mounts the
        /// drive when it is active. Each failure step removes the drive from the map and disposes
        /// it before rethrowing.
        /// </summary>
        public async Task AddCloudDrive(ICloudDriveModel model)
        {
            await _serviceLock.WaitAsync();
            try
            {
                // For example, adding "Photos" while "photos" exists is refused even with a new
                // id, because names are compared ignoring case.
                if (!_driveServices.ContainsKey(model.Id) && !_driveServices.Any(t => t.Value.CloudInfo.Name.Equals(model.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // CreateCloudDrive already puts the service into the map, which is why each
                    // failure path below must remove it again.
                    var newDrive = this.CreateCloudDrive(model);

                    try
                    {
                        // An OS registration failure happens before anything is saved, so removing
                        // and disposing the drive is enough and the settings file is left
                        // untouched.
                        await newDrive.OsService.RegisterAsync();
                    }
                    catch
                    {
                        _driveServices.TryRemove(model.Id, out _);
                        try { await newDrive.DisposeAsync(); } catch { }
                        throw;
                    }

                    // The drive is saved before the mount attempt. If the mount fails, the
                    // rollback saves again so that the file no longer lists the drive.
                    await this.SaveAsync();

                    // Only mount if Active — if the mount fails roll back the drive and the config.
                    if (model.Active)
                    {
                        try
                        {
                            await newDrive.StartAsync();
                        }
                        catch (Exception x)
                        {
                            // Rollback runs in reverse: remove from the map, unregister from the
                            // OS, dispose, then rewrite the settings. Cleanup errors are swallowed
                            // so that the original mount exception is the one rethrown.
                            _logger.LogError(x, "Failed to start cloud drive '{Name}' after add, rolling back", model.Name);
                            _driveServices.TryRemove(model.Id, out _);
                            try { await newDrive.OsService.UnregisterAsync(); } catch { }
                            try { await newDrive.DisposeAsync(); } catch { }
                            await this.SaveAsync();
                            throw;
                        }
                    }
                }
                else
                {
                    throw new TorraRixValidationException("Cloud drive already exists", "DUPLICATE");
                }
            }
            finally
            {
                _serviceLock.Release();
            }
        }

        /// <summary>
        /// Replaces the running service: the old one is removed and disposed, the editable fields
        /// are copied onto its existing CloudInfo object, and a new service is built from that
        /// object, saved and started. Local paths, storage and encryption flags are not copied from
        /// the model.
        /// </summary>
        public async Task EditCloudDrive(string id, ICloudDriveModel model)
        {
            await _serviceLock.WaitAsync();
            try
            {
                if (_driveServices.TryGetValue(id, out var drive))
                {
                    var currentSyncType = drive.CloudInfo.SyncType;
                    var driveCloudInfo = drive.CloudInfo;

                    // Removed before disposal so that FindDriveByLocalPath and the service
                    // enumerations no longer return a service that is shutting down.
                    _driveServices.TryRemove(id, out _);

                    await drive.DisposeAsync();

                    driveCloudInfo.Name = model.Name;
                    driveCloudInfo.SyncType = model.SyncType;
                    driveCloudInfo.ObjectsPerFolder = model.ObjectsPerFolder;
                    driveCloudInfo.MaximumCacheSize = model.MaximumCacheSize;
                    driveCloudInfo.AllowDelete = model.AllowDelete;
                    driveCloudInfo.SyncIntervalSeconds = model.SyncIntervalSeconds;
                    driveCloudInfo.TransferOptions = model.TransferOptions;
                    driveCloudInfo.Active = model.Active;
                    driveCloudInfo.RotationalCache = model.RotationalCache;
                    driveCloudInfo.PermissionType = model.PermissionType;
                    driveCloudInfo.KeepFileAfterUpload = model.KeepFileAfterUpload;
                    driveCloudInfo.Account = model.Account;

                    // CreateCloudDrive registers the new service under the CloudInfo id, so the
                    // drive keeps its old id.
                    var service = this.CreateCloudDrive(driveCloudInfo);

                    await this.SaveAsync();

                    // This checks the Active flag on the old service's CloudInfo. That is the
                    // object just edited above, so it holds model.Active.
                    if (drive.CloudInfo.Active)
                    {
                        await service.StartAsync();
                    }

                    // Only a switch from another sync type to Mirror marks the objects under the
                    // root as Pending. A drive already in Mirror mode, or one leaving it, is left
                    // as is.
                    if (currentSyncType != model.SyncType && model.SyncType == CloudDriveSyncType.Mirror)
                    {
                        service.SetDirectoryObjectsState("/", FileState.Pending);
                    }
                }
                else
                {
                    throw new TorraRixValidationException("Cloud drive does not exist", "DUPLICATE");
                }
            }
            finally
            {
                _serviceLock.Release();
            }
        }

        /// <summary>
        /// Changes only the account of a live drive and saves. It takes no service lock and never
        /// stops or restarts the drive, so UpdateCloudAccountDrive can call it while the drive is
        /// running.
        /// </summary>
        public async Task EditCloudDriveWithoutStop(string id, ICloudDriveModel model)
        {
            if (_driveServices.TryGetValue(id, out var drive))
            {
                drive.CloudInfo.Account = model.Account;
                await this.SaveAsync();
            }
            else
            {
                throw new TorraRixValidationException("Cloud drive does not exist", "DUPLICATE");
            }
        }

        /// <summary>
        /// Moves a drive's cache folder. The drive is stopped, the new folder is created, the paths
        /// are set, the settings are saved, and the drive restarts only when model.Active is set.
        /// This takes no service lock.
        /// </summary>
        public async Task ChangeCloudDriveCache(string id, ICloudDriveModel model)
        {
            if (_driveServices.TryGetValue(id, out var drive))
            {
                await drive.StopAsync();

                if (!Directory.Exists(model.LocalPath))
                {
                    Directory.CreateDirectory(model.LocalPath);
                }

                // An encrypted cache uses two subfolders of the chosen path. For "D:\cache" these
                // are "D:\cache\tmp" as LocalPath and "D:\cache\permanent" as PermanentLocalPath.
                // An unencrypted cache uses the chosen path for both.
                if (drive.CloudInfo.LocalCacheEncrypted)
                {
                    var tempDirectory = Path.Combine(model.LocalPath, "tmp");
                    var permanentDirectory = Path.Combine(model.LocalPath, "permanent");

                    if (!Directory.Exists(tempDirectory))
                    {
                        Directory.CreateDirectory(tempDirectory);
                    }

                    if (!Directory.Exists(permanentDirectory))
                    {
                        Directory.CreateDirectory(permanentDirectory);
                    }

                    drive.CloudInfo.LocalPath = tempDirectory;
                    drive.CloudInfo.PermanentLocalPath = permanentDirectory;
                }
                else
                {
                    drive.CloudInfo.LocalPath = model.LocalPath;
                    drive.CloudInfo.PermanentLocalPath = model.LocalPath;
                }

                await this.SaveAsync();

                if (model.Active)
                {
                    await drive.StartAsync();
                }
            }
            else
            {
                throw new TorraRixValidationException("Cloud drive does not exist", "DUPLICATE");
            }
        }

        /// <summary>
        /// Asks the drive's OS integration to open it. An inactive drive is silently ignored, while
        /// an unknown id throws.
        /// </summary>
        public async Task OpenCloudDrive(string id)
        {
            if (_driveServices.TryGetValue(id, out var drive))
            {
                if (drive.CloudInfo.Active)
                {
                    await drive.OsService.OpenAsync();
                }
            }
            else
            {
                throw new TorraRixValidationException("Cloud drive does not exist", "DUPLICATE");
            }
        }

        /// <summary>
        /// Uses the same id and case-insensitive name checks as AddCloudDrive, but has no OS
        /// registration step. The backup is registered and saved, then started only when active. A
        /// failed start removes it, disposes it, saves again and rethrows.
        /// </summary>
        public async Task AddCloudBackup(ICloudBackupModel model)
        {
            await _serviceLock.WaitAsync();
            try
            {
                if (!_backupServices.ContainsKey(model.Id) &&
                    !_backupServices.Any(t => t.Value.CloudInfo.Name.Equals(model.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    var backup = this.CreateCloudBackup(model);
                    await this.SaveAsync();

                    // Only start if Active — roll back on failure
                    if (model.Active)
                    {
                        try
                        {
                            await backup.StartAsync();
                        }
                        catch (Exception x)
                        {
                            _logger.LogError(x, "Failed to start backup '{Name}' after add, rolling back", model.Name);
                            _backupServices.TryRemove(model.Id, out _);
                            try { await backup.DisposeAsync(); } catch { }
                            await this.SaveAsync();
                            throw;
                        }
                    }
                }
                else
                {
                    throw new TorraRixValidationException("Cloud backup already exists", "DUPLICATE");
                }
            }
            finally
            {
                _serviceLock.Release();
            }
        }

        /// <summary>
        /// Like EditCloudDrive, this disposes the old service and builds a new one from the same
        /// CloudInfo object. Only TransferOptions and Active are taken from the model. It saves,
        /// then starts the backup when active.
        /// </summary>
        public async Task EditCloudBackup(string id, ICloudBackupModel model)
        {
            await _serviceLock.WaitAsync();
            try
            {
                if (_backupServices.TryGetValue(id, out var backup))
                {
                    var backupCloudInfo = backup.CloudInfo;

                    _backupServices.TryRemove(id, out _);

                    await backup.DisposeAsync();

                    backupCloudInfo.TransferOptions = model.TransferOptions;
                    backupCloudInfo.Active = model.Active;

                    var service = this.CreateCloudBackup(backupCloudInfo);

                    await this.SaveAsync();

                    if (model.Active)
                    {
                        await service.StartAsync();
                    }
                }
                else
                {
                    throw new TorraRixValidationException("Cloud backup does not exist", "DUPLICATE");
                }
            }
            finally
            {
                _serviceLock.Release();
            }
        }

        /// <summary>
        /// Shows an active backup's local folder in the platform file browser. Nothing happens when
        /// the backup is inactive or the folder does not exist. Any failure while launching is
        /// rethrown as a validation exception that carries the message.
        /// </summary>
        public async Task OpenCloudBackup(string id)
        {
            if (_backupServices.TryGetValue(id, out var backup))
            {
                try
                {
                    if (backup.CloudInfo.Active)
                    {
                        if (Environment.OSVersion.Platform == PlatformID.Unix)
                        {
                            // Use macOS 'open' command to launch Finder
                            if (Directory.Exists(backup.CloudInfo.LocalPath))
                            {
                                var startInfo = new ProcessStartInfo
                                {
                                    FileName = "/usr/bin/open",
                                    UseShellExecute = false
                                };
                                // ArgumentList passes the path as a single argument, so spaces in
                                // it need no quoting. The Windows branch below quotes the path by
                                // hand inside Arguments instead.
                                startInfo.ArgumentList.Add(backup.CloudInfo.LocalPath);

                                Process.Start(startInfo);
                            }
                        }
                        else
                        {
                            if (Directory.Exists(backup.CloudInfo.LocalPath))
                            {
                                var startInfo = new ProcessStartInfo
                                {
                                    FileName = "explorer.exe",
                                    Arguments = "\"" + backup.CloudInfo.LocalPath + "\"",
                                    UseShellExecute = true
                                };

                                Process.Start(startInfo);
                            }
                        }

                        await Task.CompletedTask;
                    }
                }
                catch (Exception x)
                {
                    throw new TorraRixValidationException("Failed to open cloud backup: " + x.Message);
                }
            }
            else
            {
                throw new TorraRixValidationException("Cloud backup does not exist", "DUPLICATE");
            }
        }

        /// <summary>
        /// Unregisters the drive from the OS, removes it from the map, disposes it, deletes its
        /// local storage and saves. It returns false, changing nothing, for an unknown id. An
        /// exception from any step propagates and leaves the later steps undone.
        /// </summary>
        public async Task<bool> RemoveCloudDrive(string id)
        {
            await _serviceLock.WaitAsync();
            try
            {
                if (_driveServices.TryGetValue(id, out var service))
                {
                    await service.OsService.UnregisterAsync();
                    _driveServices.TryRemove(id, out _);
                    await service.DisposeAsync();
                    // Deletes the per-id storage folder and the sibling "<id>.db" file under the
                    // user directory, so re-adding the same id starts with empty local state.
                    this.RemoveLocalCache(id);
                    await this.SaveAsync();
                    return true;
                }

                return false;
            }
            finally
            {
                _serviceLock.Release();
            }
        }

        /// <summary>
        /// Follows the same steps as RemoveCloudDrive except the OS unregistration, which backups
        /// do not have.
        /// </summary>
        public async Task<bool> RemoveCloudBackup(string id)
        {
            await _serviceLock.WaitAsync();
            try
            {
                if (_backupServices.TryGetValue(id, out var model))
                {
                    _backupServices.TryRemove(id, out _);
                    await model.DisposeAsync();
                    this.RemoveLocalCache(id);
                    await this.SaveAsync();
                    return true;
                }

                return false;
            }
            finally
            {
                _serviceLock.Release();
            }
        }

        /// <summary>
        /// Unlike drives and backups, an NFS client is started before it is saved, so the settings
        /// file only gains clients that started. A failed start removes the client from the map and
        /// saves nothing. This takes no service lock.
        /// </summary>
        public async Task AddNFSClient(INFSClientModel model)
        {
            try
            {
                if (!_nfsClientServices.ContainsKey(model.Id) && !_nfsClientServices.Any(t => t.Value.NFSClientModel.Name.Equals(model.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    var client = this.CreateNFSClient(model);
                    try
                    {
                        await client.StartAsync();
                    }
                    catch (Exception x)
                    {
                        // The lookup only confirms that the entry is present. The TryRemove that
                        // follows removes it whatever value it holds.
                        if (_nfsClientServices.TryGetValue(model.Id, out var client2))
                            _nfsClientServices.TryRemove(model.Id, out INFSClientService v);

                        throw new TorraRixValidationException(x.Message, "INTERNAL_ERROR");
                    }

                    await this.SaveAsync();
                }
                else
                {
                    throw new TorraRixValidationException("NFS Client already exists", "DUPLICATE");
                }
            }
            catch (Exception ex)
            {
                // The outer catch rewraps every exception, the DUPLICATE one thrown above
                // included, as INTERNAL_ERROR with the same message.
                throw new TorraRixValidationException(ex.Message, "INTERNAL_ERROR");
            }
        }

        /// <summary>
        /// Keeps the running service object. It is stopped, four fields of its model are changed in
        /// place, and it is restarted when active. Settings are saved only after a successful
        /// restart, so a failed start leaves the file unchanged while the in-memory model keeps the
        /// new values.
        /// </summary>
        public async Task EditNFSClient(string id, INFSClientModel model)
        {
            try
            {
                if (_nfsClientServices.TryGetValue(id, out var nfsClient))
                {
                    try
                    {
                        await nfsClient.StopAsync();
                    }
                    catch (Exception x)
                    {
                        throw new TorraRixValidationException(x.Message, "INTERNAL_ERROR");
                    }

                    nfsClient.NFSClientModel.Name = model.Name;
                    nfsClient.NFSClientModel.LocalPath = model.LocalPath;
                    nfsClient.NFSClientModel.Active = model.Active;
                    nfsClient.NFSClientModel.Version = model.Version;

                    if (model.Active)
                    {
                        try
                        {
                            await nfsClient.StartAsync();
                        }
                        catch (Exception x)
                        {
                            throw new TorraRixValidationException(x.Message, "INTERNAL_ERROR");
                        }
                    }

                    await this.SaveAsync();
                }
                else
                {
                    throw new TorraRixValidationException("NFS Client does not exist", "DUPLICATE");
                }
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException(ex.Message, "INTERNAL_ERROR");
            }
        }

        /// <summary>
        /// Removes the client from the map before disposing it. If disposal throws, the client is
        /// already gone from memory but the settings file still lists it until the next save.
        /// </summary>
        public async Task<bool> RemoveNFSClient(string id)
        {
            try
            {
                if (_nfsClientServices.TryGetValue(id, out var nfsClient))
                {
                    _nfsClientServices.TryRemove(id, out _);
                    try
                    {
                        await nfsClient.DisposeAsync();
                    }
                    catch (Exception x)
                    {
                        throw new TorraRixValidationException(x.Message, "INTERNAL_ERROR");
                    }

                    await this.SaveAsync();

                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException(ex.Message, "INTERNAL_ERROR");
            }
        }

        /// <summary>
        /// Mirrors AddNFSClient: the client starts first, the settings are saved only on success,
        /// and every failure ends up as INTERNAL_ERROR.
        /// </summary>
        public async Task AddSMBClient(ISMBClientModel model)
        {
            try
            {
                if (!_smbClientServices.ContainsKey(model.Id) && !_smbClientServices.Any(t => t.Value.SMBClientModel.Name.Equals(model.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    var client = this.CreateSMBClient(model);
                    try
                    {
                        await client.StartAsync();
                    }
                    catch (Exception x)
                    {
                        if (_smbClientServices.TryGetValue(model.Id, out var client2))
                            _smbClientServices.TryRemove(model.Id, out ISMBClientService v);

                        throw new TorraRixValidationException(x.Message, "INTERNAL_ERROR");
                    }
                    await this.SaveAsync();
                }
                else
                {
                    throw new TorraRixValidationException("SMB Client already exists", "DUPLICATE");
                }
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException(ex.Message, "INTERNAL_ERROR");
            }
        }

        /// <summary>
        /// Mirrors EditNFSClient: it edits the live SMB model in place, restarts the client when
        /// active, then saves.
        /// </summary>
        public async Task EditSMBClient(string id, ISMBClientModel model)
        {
            try
            {
                if (_smbClientServices.TryGetValue(id, out var smbClient))
                {
                    try
                    {
                        await smbClient.StopAsync();
                    }
                    catch (Exception x)
                    {
                        throw new TorraRixValidationException(x.Message, "INTERNAL_ERROR");
                    }

                    smbClient.SMBClientModel.Name = model.Name;
                    smbClient.SMBClientModel.LocalPath = model.LocalPath;
                    smbClient.SMBClientModel.Active = model.Active;
                    smbClient.SMBClientModel.Version = model.Version;

                    if (model.Active)
                    {
                        try
                        {
                            await smbClient.StartAsync();
                        }
                        catch (Exception x)
                        {
                            throw new TorraRixValidationException(x.Message, "INTERNAL_ERROR");
                        }
                    }

                    await this.SaveAsync();
                }
                else
                {
                    throw new TorraRixValidationException("SMB Client does not exist", "DUPLICATE");
                }
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException(ex.Message, "INTERNAL_ERROR");
            }
        }

        /// <summary>
        /// Mirrors RemoveNFSClient: the map entry is removed first, then the client is disposed,
        /// then the settings are saved.
        /// </summary>
        public async Task<bool> RemoveSMBClient(string id)
        {
            try
            {
                if (_smbClientServices.TryGetValue(id, out var smbClient))
                {
                    _smbClientServices.TryRemove(id, out _);
                    try
                    {
                        await smbClient.DisposeAsync();
                    }
                    catch (Exception x)
                    {
                        throw new TorraRixValidationException(x.Message, "INTERNAL_ERROR");
                    }

                    await this.SaveAsync();
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException(ex.Message, "INTERNAL_ERROR");
            }
        }

        /// <summary>
        /// Returns the first CloudDriveService whose LocalPath contains
        /// <paramref name="path"/>, or null when no drive covers that path.
        /// </summary>
        public ICloudDriveService FindDriveByLocalPath(string path)
        {
            // Returns null for a null or empty path as well as when no drive matches.
            if (string.IsNullOrEmpty(path))
                return null;

            // Normalise to end with a single directory separator
            var normalised = path.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;

            // Both sides end with exactly one separator, so "C:\cache\D1\a.txt" becomes
            // "C:\cache\D1\a.txt\" and matches a drive at "C:\cache\D1\" but not one at
            // "C:\cache\D10". Drives with no LocalPath are skipped. When several drives match,
            // which one comes first depends on the map's enumeration order.
            return _driveServices.Values
                .FirstOrDefault(t =>
                    !string.IsNullOrEmpty(t.CloudInfo.LocalPath) &&
                    normalised.StartsWith(
                        t.CloudInfo.LocalPath.TrimEnd('/', '\\') + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// These live views enumerate the map values as they change. Callers that add or remove
        /// services while iterating should take a ToList first, as SyncSharedCloudDrive does.
        /// </summary>
        public IEnumerable<ICloudDriveService> CloudDriveServices => _driveServices.Values;

        public IEnumerable<ICloudBackupService> CloudBackupServices => _backupServices.Values;

        public IEnumerable<INFSClientService> NFSClientServices => _nfsClientServices.Values;

        public IEnumerable<ISMBClientService> SMBClientServices => _smbClientServices.Values;

        /// <summary>
        /// Static, so it is shared by every instance in the process. It is set after the first
        /// registration, on any platform, and unregistering leaves it set.
        /// </summary>
        private static bool _osCommandsRegistered;

        /// <summary>
        /// Called back by drive and backup services for every progress event. The event is
        /// forwarded to WebSocket listeners, and then transfer history is updated. Any exception in
        /// either step is logged, so a failing listener or history call never reaches the
        /// transferring service.
        /// </summary>
        protected virtual async Task DispatchProgressNotificationAsync(FileTransferProgress progress)
        {
            try
            {
                // Speed is sent in bits per second; when a completed transfer reports none,
                // derive it from the transferred bytes and the elapsed time.
                var speed = progress.Speed;
                // For example, a completed transfer of 10,000,000 bytes whose Duration is 4 s
                // gives 2,500,000 bytes per second. The notification then carries 20,000,000 bits
                // per second. With no usable duration, elapsed time since StartTimeUtc is used,
                // floored at one second.
                if (speed == 0 && progress.Bytes > 0 && progress.Status == Cloud.Transfer.TransferProgressStatus.Completed)
                {
                    if (progress.Duration.TotalSeconds > 0)
                    {
                        speed = progress.Bytes / progress.Duration.TotalSeconds;
                    }
                    else if (progress.StartTimeUtc > DateTime.MinValue)
                    {
                        var fallbackSeconds = Math.Max(1, (DateTime.UtcNow - progress.StartTimeUtc).TotalSeconds);
                        speed = progress.Bytes / fallbackSeconds;
                    }
                }

                // When the event has no real start time, StartTimeUtc falls back to the progress
                // time, so listeners never receive DateTime.MinValue.
                var progressNotification = new ProgressNotication
                {
                    TransferMode = progress.TransferMode,
                    Status = progress.Status,
                    StorageType = progress.StorageType,
                    Path = progress.Path,
                    Bytes = progress.Bytes,
                    Size = progress.Size,
                    Error = progress.Exception?.Message,
                    Name = progress.CloudInfo.Name,
                    StorageName = progress.CloudInfo.StorageName,
                    Speed = speed * 8,
                    Duration = progress.Duration,
                    ProgressTimeUtc = progress.ProgressTimeUtc,
                    StartTimeUtc = progress.StartTimeUtc > DateTime.MinValue ? progress.StartTimeUtc : progress.ProgressTimeUtc,
                    TransferId = progress.TransferId
                };

                Notification notification = new Notification
                {
                    Type = NotificationType.Progress,
                    Data = progressNotification
                };

                await _notificationWebSocketGroup.SendAsync(notification);
                // History is tracked after the socket send, so a slow history service delays only
                // this callback and not the notification.
                await TrackFileTransferHistoryAsync(progress);
            }
            catch (Exception x)
            {
                _logger.LogError(x.Message, x);
            }
        }

        /// <summary>
        /// Opens a history row on a Started event and closes it on Completed or Failed. Only upload
        /// and download streams are tracked, and only while the user has a token. Errors are logged
        /// as warnings and never rethrown.
        /// </summary>
        private async Task TrackFileTransferHistoryAsync(FileTransferProgress progress)
        {
            try
            {
                if (progress.TransferMode == FileTransferMode.MapDirectory ||
                    progress.TransferMode == FileTransferMode.MapFiles ||
                    progress.TransferMode == FileTransferMode.DeleteShort)
                {
                    return;
                }

                var token = User.JWTToken;
                if (string.IsNullOrEmpty(token) || progress.CloudInfo == null)
                    return;

                // Only track actual data transfers.
                if (progress.TransferMode != FileTransferMode.UploadStream &&
                    progress.TransferMode != FileTransferMode.DownloadStream)
                    return;

                // Start and end events are paired by drive or backup name, path and mode, for
                // example "Docs:/a/b.txt:UploadStream". A second start with the same key replaces
                // the first entry.
                var transferKey = $"{progress.CloudInfo.Name}:{progress.Path}:{progress.TransferMode}";

                if (progress.Status == Cloud.Transfer.TransferProgressStatus.Started)
                {
                    // Backup events become backup-origin rows, and every other storage type is
                    // treated as a cloud drive. An upload is recorded as a push and a download as
                    // a pull.
                    var origin = progress.StorageType == StorageType.CloudBackup
                        ? TransferHistoryOrigin.CloudBackup
                        : TransferHistoryOrigin.CloudDrive;
                    var direction = progress.TransferMode == FileTransferMode.UploadStream
                        ? TransferHistoryDirection.Push
                        : TransferHistoryDirection.Pull;
                    var ca = progress.CloudInfo.Account;
                    var row = new TransferHistory
                    {
                        Origin          = origin,
                        Direction       = direction,
                        TransferStatus  = TransferStatus.Pending,
                        StartDate       = DateTime.UtcNow,
                        TotalSize       = progress.Size,
                        TotalObjects    = 1,
                        Name            = progress.CloudInfo.Name ?? Path.GetFileName(progress.Path) ?? progress.Path,
                    };
                    // A push fills the destination cloud fields from the account, and a pull fills
                    // the source fields. In both cases the same progress path is used as the
                    // source path and the destination path.
                    if (direction == TransferHistoryDirection.Push)
                    {
                        row.SourcePath = progress.Path;
                        row.DestinationCloudAccountId   = ca?.Id;
                        row.DestinationCloudProvider    = ca?.CloudType;
                        row.DestinationBucket           = progress.CloudInfo.StorageName ?? "";
                        row.DestinationPath             = progress.Path;
                    }
                    else
                    {
                        row.SourceCloudAccountId        = ca?.Id;
                        row.SourceCloudProvider         = ca?.CloudType;
                        row.SourceBucket                = progress.CloudInfo.StorageName ?? "";
                        row.SourcePath                  = progress.Path;
                        row.DestinationPath             = progress.Path;
                    }
                    if (progress.StorageType == StorageType.CloudBackup)
                        row.CloudBackupId = progress.CloudInfo.Id;
                    else
                    {
                        // A shared drive id that does not parse as a GUID leaves
                        // SharedCloudDriveId unset and the row is still recorded.
                        if (Guid.TryParse(progress.CloudInfo.SharedDriveId, out var sharedId))
                            row.SharedCloudDriveId = sharedId;
                    }

                    // The row is registered before the insert is awaited. A fast completion event
                    // can then find it and wait on the same insert task instead of missing it.
                    var insertTask = _transferHistoryService.Insert(row, token);
                    var opened = new ActiveFileTransfer(row, insertTask);
                    _activeFileTransfers[transferKey] = opened;

                    try
                    {
                        await insertTask;
                    }
                    catch (Exception x)
                    {
                        // The key-and-value overload removes the entry only if it still holds this
                        // transfer, so a newer start registered under the same key is not removed.
                        _activeFileTransfers.TryRemove(new KeyValuePair<string, ActiveFileTransfer>(transferKey, opened));
                        _logger.LogWarning("Failed to record drive/backup transfer history: {Message}", x.Message);
                    }
                }
                else if (progress.Status == Cloud.Transfer.TransferProgressStatus.Completed ||
                         progress.Status == Cloud.Transfer.TransferProgressStatus.Failed)
                {
                    // The terminal event can arrive before the start event has registered its row;
                    // give it a very short window to do so before deciding no row exists.
                    var existingTransfer = await TakeActiveFileTransferAsync(transferKey);
                    // When no row exists, because the insert failed or the start was never seen,
                    // the terminal event leaves history unchanged.
                    if (existingTransfer != null)
                    {
                        var existing = existingTransfer.Row;
                        existing.TransferStatus = progress.Status == Cloud.Transfer.TransferProgressStatus.Completed
                            ? TransferStatus.Completed
                            : TransferStatus.Failed;
                        existing.EndDate              = DateTime.UtcNow;
                        existing.TransferredSize      = progress.Bytes;
                        existing.TransferredObjects   = progress.Status == Cloud.Transfer.TransferProgressStatus.Completed ? 1 : 0;
                        existing.FailedObjects        = progress.Status == Cloud.Transfer.TransferProgressStatus.Failed ? 1 : 0;
                        // Without a reported speed, the average uses wall-clock time with a floor
                        // of one second. For example, 3,000,000 bytes finished in 0.4 s gives
                        // Max(1, 0.4) = 1 and an average of 3,000,000.
                        if (progress.Speed > 0)
                        {
                            existing.AverageSpeed = progress.Speed;
                        }
                        else if (existing.TransferredSize > 0 && existing.EndDate.HasValue)
                        {
                            var elapsedSeconds = Math.Max(1, (existing.EndDate.Value - existing.StartDate).TotalSeconds);
                            existing.AverageSpeed = existing.TransferredSize / elapsedSeconds;
                        }
                        existing.ErrorMessage         = progress.Exception?.Message;
                        try
                        {
                            // Waiting for the original insert ensures the remote row exists before
                            // its status is updated. If the insert failed there is nothing to
                            // update, so the method returns.
                            await existingTransfer.Insert;
                        }
                        catch (Exception)
                        {
                            return;
                        }
                        await CloseTransferHistoryAsync(existing, token);
                    }
                }
            }
            catch (Exception x)
            {
                _logger.LogWarning("Error in TrackFileTransferHistoryAsync: {Message}", x.Message);
            }
        }

        /// <summary>
        /// Removes and returns the open transfer for the key. If it is not there yet, the method
        /// retries every 100 ms for up to 10 sleeps, then logs at debug level and returns null.
        /// </summary>
        private async Task<ActiveFileTransfer> TakeActiveFileTransferAsync(string transferKey)
        {
            for (var attempt = 0; ; attempt++)
            {
                if (_activeFileTransfers.TryRemove(transferKey, out var transfer))
                    return transfer;

                // The check comes after the lookup, so the last lookup happens without a further
                // sleep.
                if (attempt >= ActiveTransferRegistrationWaitAttempts)
                    break;

                await Task.Delay(ActiveTransferRegistrationWaitInterval);
            }

            _logger.LogDebug("No open transfer history row to close for {TransferKey}.", transferKey);
            return null;
        }

        /// <summary>
        /// Sends the final status of a closed row, retrying a failed call. After the last failure
        /// it logs a warning and returns, so the caller never sees an exception.
        /// </summary>
        private async Task CloseTransferHistoryAsync(TransferHistory history, string token)
        {
            for (var attempt = 1; attempt <= TransferHistoryCloseAttempts; attempt++)
            {
                try
                {
                    await _transferHistoryService.UpdateStatus(history, token);
                    return;
                }
                catch (Exception x)
                {
                    // On attempts 1 and 2 a failure is logged at debug level followed by a
                    // one-second pause. On attempt 3 a failure is logged as a warning and the
                    // method gives up.
                    if (attempt == TransferHistoryCloseAttempts)
                    {
                        _logger.LogWarning("Failed to update drive/backup transfer history after {Attempts} attempts: {Message}", attempt, x.Message);
                        return;
                    }

                    _logger.LogDebug("Retrying transfer history status update ({Attempt}/{Attempts}): {Message}", attempt, TransferHistoryCloseAttempts, x.Message);
                    await Task.Delay(TransferHistoryCloseRetryDelay);
                }
            }
        }

        /// <summary>
        /// Called back by drive services with user-facing alerts, which are sent as Alert
        /// notifications. Send errors are logged only.
        /// </summary>
        protected virtual async Task DispatchUserNotificationAsync(UserNotification notification)
        {
            try
            {
                Notification n = new Notification
                {
                    Type = NotificationType.Alert,
                    Data = notification
                };

                await _notificationWebSocketGroup.SendAsync(n);

            }
            catch (Exception x)
            {
                _logger.LogError(x.Message, x);
            }
        }

        protected virtual async Task DispatchAppNotificationAsync(AppNotification notification)
        {
            try
            {
                Notification n = new Notification
                {
                    Type = NotificationType.Application,
                    Data = notification
                };

                await _notificationWebSocketGroup.SendAsync(n);

            }
            catch (Exception x)
            {
                _logger.LogError(x.Message, x);
            }
        }

        /// <summary>
        /// Forwards file state changes from drive services to their own WebSocket group. On failure
        /// it logs the path, state, sequence and storage so that a missed update can be traced.
        /// </summary>
        protected virtual async Task DispatchStateChangeAsync(StateChangeModel stateChange)
        {
            try
            {
                await _stateChangeWebSocketGroup.SendAsync(stateChange);
            }
            catch (Exception x)
            {
                _logger.LogError(x, "DispatchStateChangeAsync failed for path={Path} state={State} sequence={Sequence} storage={Storage}",
                    stateChange.Path, stateChange.State, stateChange.Sequence, stateChange.StorageName);
            }
        }

        /// <summary>
        /// Builds a drive service whose storage is the per-id folder under the user directory. The
        /// service receives this agent's progress, alert, state-change and account-update
        /// callbacks. It is registered in the map before being returned, overwriting any service
        /// with the same id.
        /// </summary>
        protected virtual ICloudDriveService CreateCloudDrive(ICloudDriveModel model)
        {
            var storagePath = Path.Combine(this.UserDataDirectory, model.Id ?? "");
            var service = _cloudDriveServiceFactory.Create(
                storagePath,
                model,
                this.DispatchProgressNotificationAsync,
                this.DispatchUserNotificationAsync,
                this.DispatchStateChangeAsync,
                this.UpdateCloudAccountDrive);

            _driveServices[model.Id] = service;

            return service;
        }

        /// <summary>
        /// Backups receive only the progress and account-update callbacks, not the alert or
        /// state-change ones.
        /// </summary>
        protected virtual ICloudBackupService CreateCloudBackup(ICloudBackupModel model)
        {
            var storagePath = Path.Combine(this.UserDataDirectory, model.Id ?? "");
            var service = _cloudBackupServiceFactory.Create(
                storagePath,
                model,
                this.DispatchProgressNotificationAsync,
                this.UpdateCloudAccountBackup);

            _backupServices[model.Id] = service;

            return service;
        }

        /// <summary>
        /// The NFS factory receives only the model. The client is registered under the model id
        /// before being returned.
        /// </summary>
        protected virtual INFSClientService CreateNFSClient(INFSClientModel model)
        {
            var storagePath = Path.Combine(this.UserDataDirectory, model.Id ?? "");
            var service = _nfsClientServiceFactory.Create(model);

            _nfsClientServices[model.Id] = service;

            return service;
        }

        protected virtual ISMBClientService CreateSMBClient(ISMBClientModel model)
        {
            var storagePath = Path.Combine(this.UserDataDirectory, model.Id ?? "");
            var service = _smbClientServiceFactory.Create(model);

            _smbClientServices[model.Id] = service;

            return service;
        }

        /// <summary>
        /// Reconciles local shared drives with the server list: new shares are added, drives whose
        /// share is gone are removed, and changed names or permissions are updated. Every error is
        /// logged and swallowed, and a failed or null response skips the sync without touching any
        /// drive.
        /// </summary>
        public async Task SyncSharedCloudDrive()
        {
            try
            {
                // The path is appended straight after ServiceUrl, so that setting must end with a
                // slash.
                string url = $"{_appSettings.ServiceUrl}api/sharedclouddrive/get_shared_cloud_drive";

                var httpClient = new HttpClient();

                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", User.JWTToken);
                    request.Content = null;

                    var response = await httpClient.SendAsync(request);

                    if (!response.IsSuccessStatusCode)
                    {
                        _logger.LogWarning("SyncSharedCloudDrive: API returned {StatusCode}, skipping sync", (int)response.StatusCode);
                        return;
                    }

                    var sharedDrives = await response.Content.ReadFromJsonAsync<List<UserSharedCloudDrivePermission>>(
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    if (sharedDrives == null)
                    {
                        _logger.LogWarning("SyncSharedCloudDrive: API returned null response, skipping sync");
                        return;
                    }

                    // A share counts as new when no local drive has its id as SharedDriveId. Stale
                    // drives are those marked shared whose id is missing from the response. Both
                    // lists are taken before anything changes, so the adds and removes below do
                    // not alter them.
                    var newShares = sharedDrives
                        .Where(t => !CloudDriveServices.Any(x => x.CloudInfo.SharedDriveId == t.SharedCloudDriveId.ToString()))
                        .ToList();

                    var staleDrives = CloudDriveServices
                        .Where(t => t.CloudInfo.SharedDrive && !sharedDrives.Any(x => x.SharedCloudDriveId.ToString() == t.CloudInfo.SharedDriveId))
                        .ToList();

                    foreach (var t in newShares)
                    {
                    // The active-drive count is taken again for each new share, so shares added as
                    // active raise the count for the ones that follow.
                    var addedDrives = CloudDriveServices.Where(t => t.CloudInfo.Active).ToList().Count();

                    var cloudDriveModel = new CloudDriveModel
                    {
                        Id = t.SharedCloudDriveId.ToString(),
                        SharedDriveId = t.SharedCloudDriveId.ToString(),
                        Name = t.SharedCloudDrive.Name
                    };

                    // A new share is active while at most five drives are already active. With 0
                    // to 5 active drives it becomes the next active one, and with 6 or more it is
                    // added inactive.
                    if(addedDrives <= 5)
                    {
                        cloudDriveModel.Active = true;
                    }
                    else
                    {
                        cloudDriveModel.Active = false;
                    }
                    
                        // The cache folders are keyed by the share id. On Unix and Windows only
                        // the permanent folder is created here, and an encrypted cache is pointed
                        // at the tmp folder. On other platforms both paths stay unset.
                        if (Environment.OSVersion.Platform == PlatformID.Unix)
                        {
                            var homeDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                            var tempSharedLocalPath = Path.Combine(homeDir, $"Library/Containers/com.dalsavan.groundcontrol.driveextension.ext/Data/Library/Application Support/Cache/tmp/{cloudDriveModel.Id}");
                            var permanentSharedLocalPath = Path.Combine(homeDir, $"Library/Containers/com.dalsavan.groundcontrol.driveextension.ext/Data/Library/Application Support/Cache/{cloudDriveModel.Id}");

                            if (!Directory.Exists(permanentSharedLocalPath))
                            {
                                Directory.CreateDirectory(permanentSharedLocalPath);
                            }

                            cloudDriveModel.PermanentLocalPath = permanentSharedLocalPath;
                            cloudDriveModel.LocalPath = t.SharedCloudDrive.LocalCacheEncrypted ? tempSharedLocalPath : permanentSharedLocalPath;
                        }
                        else if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                        {
                            var permanentSharedLocalPath = Path.Combine(Path.Combine(Environment.CurrentDirectory, "cache"), cloudDriveModel.Id);
                            var tempSharedLocalPath = Path.Combine(Path.Combine(Path.Combine(Environment.CurrentDirectory, "cache"), "tmp"), cloudDriveModel.Id);

                            if (!Directory.Exists(permanentSharedLocalPath))
                            {
                                Directory.CreateDirectory(permanentSharedLocalPath);
                            }

                            cloudDriveModel.PermanentLocalPath = permanentSharedLocalPath;
                            cloudDriveModel.LocalPath = t.SharedCloudDrive.LocalCacheEncrypted ? tempSharedLocalPath : permanentSharedLocalPath;
                        }

                        // Every other field is copied from the server share or given fixed
                        // defaults. Each share is added as a local stream drive that uses a
                        // rotational cache and keeps files after upload.
                        cloudDriveModel.Prefix = t.SharedCloudDrive.Prefix;
                        cloudDriveModel.PrefixId = t.SharedCloudDrive.PrefixId;
                        cloudDriveModel.StorageName = t.SharedCloudDrive.StorageName;
                        cloudDriveModel.StorageId = t.SharedCloudDrive.StorageId;
                        cloudDriveModel.DriveName = "I";
                        cloudDriveModel.SyncIntervalSeconds = 21600;
                        cloudDriveModel.ObjectsPerFolder = t.SharedCloudDrive.ObjectsPerFolder;
                        cloudDriveModel.MaximumCacheSize = 53687091200;
                        cloudDriveModel.AllowDelete = t.SharedCloudDrive.AllowDelete;
                        cloudDriveModel.SharedDrive = true;
                        cloudDriveModel.DriveType = CloudDriveType.Local;
                        cloudDriveModel.SyncType = CloudDriveSyncType.Stream;
                        cloudDriveModel.Account = t.SharedCloudDrive.CloudAccount;
                       cloudDriveModel.PermissionType = t.PermissionType;
                       cloudDriveModel.CloudObjectsEncrypted = t.SharedCloudDrive.CloudObjectsEncrypted;
                       cloudDriveModel.LocalCacheEncrypted = t.SharedCloudDrive.LocalCacheEncrypted;
                       cloudDriveModel.UserModel = User;
                       cloudDriveModel.RotationalCache = true;
                       cloudDriveModel.KeepFileAfterUpload = true;

                       // Default transfer options apply only when ConcurrentFiles is still 0, that
                       // is, when nothing has set them yet.
                       if (cloudDriveModel.TransferOptions.ConcurrentFiles == 0)
                       {
                           cloudDriveModel.TransferOptions = new TransferOptions
                           {
                               ChunkSize = 5_242_880,
                               RetryCount = 5,
                               ConcurrentChunks = 3,
                               ConcurrentFiles = 3
                           };
                       }

                       // Add the shared drive the same way as a user-created drive.
                       await AddCloudDrive(cloudDriveModel);
                    }

                    // Stale drives go through RemoveCloudDrive, so they are unregistered, disposed
                    // and have their local cache deleted, just as a user removal does.
                    foreach (var drive in staleDrives)
                    {
                        await RemoveCloudDrive(drive.CloudInfo.Id);
                    }

                    bool permissionChanged = false;
                    // The gate is still open only while StartAsync runs its first load. At that
                    // point the drives have not started, so edits are applied to their info
                    // without a restart.
                    var isInitialSync = !_loadingGate.Task.IsCompleted;
                    foreach (var drive in CloudDriveServices.Where(t => t.CloudInfo.SharedDrive))
                    {
                        var shared = sharedDrives.FirstOrDefault(t => t.SharedCloudDriveId.ToString() == drive.CloudInfo.SharedDriveId);

                        if (shared is null) continue;

                        // Only a change in permission or name counts. Both values are copied onto
                        // the live CloudInfo before the initial-sync check, so both paths begin
                        // from the updated values.
                        bool permissionPropertyChanged = drive.CloudInfo.PermissionType != shared.PermissionType;
                        bool namePropertyChanged = drive.CloudInfo.Name != shared.SharedCloudDrive.Name;

                        if (!permissionPropertyChanged && !namePropertyChanged)
                        {
                            continue;
                        }

                        drive.CloudInfo.PermissionType = shared.PermissionType;
                        drive.CloudInfo.Name = shared.SharedCloudDrive.Name;
                        if (isInitialSync)
                        {
                            permissionChanged = true;
                            continue;
                        }

                        // At runtime the edit goes through EditCloudDrive, which takes the service
                        // lock, recreates and restarts the drive, and saves.
                        await EditCloudDrive(drive.CloudInfo.Id, drive.CloudInfo);
                    }

                    // Only persist here during the initial startup sync (_loadingGate not yet
                    // resolved); at runtime EditCloudDrive saves the change itself.
                    if (isInitialSync && permissionChanged)
                    {
                        await this.SaveAsync();
                    }
                }
                finally
                {
                    httpClient.Dispose();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SyncSharedCloudDrive failed");
            }
        }

        /// <summary>
        /// Errors are swallowed so that a locked or missing cache never stops a removal that has
        /// already taken the service out of the map.
        /// </summary>
        private void RemoveLocalCache(string id)
        {
            var storagePath = Path.Combine(UserDataDirectory, id);
            var cachePath = Path.Combine(UserDataDirectory, id + ".db");

            try
            {
                if (Directory.Exists(storagePath))
                    Directory.Delete(storagePath, recursive: true);
                File.Delete(cachePath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// With true, the Unix platform service is initialised once per process, and other
        /// platforms only set the flag. With false, the Unix service is finalised and any error is
        /// logged.
        /// </summary>
        private async Task RegisterOperatingSystemCommandsAsync(bool register)
        {
            if (register)
            {
                if (!_osCommandsRegistered)
                {
                    if (Environment.OSVersion.Platform == PlatformID.Unix)
                    {
                        await CloudDriveUnixService.Initialize();
                    }

                    _osCommandsRegistered = true;
                }
            }
            else
            {
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    try
                    {
                        await CloudDriveUnixService.Finalize();
                    }
                    catch (Exception x)
                    {
                        _logger.LogError(x, "Error finalizing Cloud Drive Unix Service");
                    }
                }
            }
        }

        /// <summary>
        /// Saves a refreshed account through the cloud service, then gives it to the first drive
        /// using that account id and saves the settings without restarting the drive.
        /// </summary>
        public async Task UpdateCloudAccountDrive(CloudAccount cloudAccount)
        {
            await _cloudService.UpdateCloudAccount(cloudAccount);

            // The lookup reads Account.Id on every drive, so every drive needs an account. Only
            // the first match is updated, even when several drives share the account.
            var driveService = CloudDriveServices.Where(t => t.CloudInfo.Account.Id == cloudAccount.Id).FirstOrDefault();

            if (driveService != null)
            {
                driveService.CloudInfo.Account = cloudAccount;
                await this.EditCloudDriveWithoutStop(driveService.CloudInfo.Id, driveService.CloudInfo);
            }
        }

        /// <summary>
        /// Unlike the drive version, this goes through EditCloudBackup, so the matching backup
        /// service is disposed and recreated, and started again when active.
        /// </summary>
        public async Task UpdateCloudAccountBackup(CloudAccount cloudAccount)
        {
            await _cloudService.UpdateCloudAccount(cloudAccount);

            var backupService = CloudBackupServices.Where(t => t.CloudInfo.Account.Id == cloudAccount.Id).FirstOrDefault();

            if (backupService != null)
            {
                backupService.CloudInfo.Account = cloudAccount;
                await this.EditCloudBackup(backupService.CloudInfo.Id, backupService.CloudInfo);
            }
        }

    }

}
