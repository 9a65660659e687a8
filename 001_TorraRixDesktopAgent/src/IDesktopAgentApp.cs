/*
 * Describes the agent's application surface: the IRunnableService lifecycle, async disposal, a
 * start call that takes a UserModel, and exit with optional notification. It manages four kinds of
 * mounts: cloud drives, cloud backups, SMB clients and NFS clients. Each kind has add and edit
 * methods returning Task, while removal returns Task<bool>. Running services are exposed as
 * enumerations, and active transfers as a read-only dictionary keyed by string.
 */
using TorraRix.Desktop.Services;
using TorraRix.Desktop.Services.Core;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Servives;
using System.Collections.Generic;

namespace TorraRix.Desktop.Agent
{
    public interface IDesktopAgentApp : IRunnableService, IAsyncDisposable
    {
        UserModel User { get; }
        Task StartAsync(UserModel user);
        Task ExitAsync();

        public bool IsExiting { get; }

        /// <summary>
        /// One overload has no arguments; the other takes an OperationType. Implementations decide
        /// how the two differ.
        /// </summary>
        public Task SendExitNotification(); 

        public Task SendExitNotification(OperationType operation);

        public Task AddCloudDrive(ICloudDriveModel model);
        public Task EditCloudDrive(string id, ICloudDriveModel model);
        Task EditCloudDriveWithoutStop(string id, ICloudDriveModel model);
        Task ChangeCloudDriveCache(string id, ICloudDriveModel model);
        Task OpenCloudDrive(string id);
        public Task AddCloudBackup(ICloudBackupModel model);
        public Task EditCloudBackup(string id, ICloudBackupModel model);
        public Task OpenCloudBackup(string id);

        /// <summary>
        /// Removal reports its outcome as a bool, unlike add and edit, which return only a Task.
        /// </summary>
        public Task<bool> RemoveCloudDrive(string id);
        public Task<bool> RemoveCloudBackup(string id);

        public Task AddSMBClient(ISMBClientModel model);
        public Task EditSMBClient(string id, ISMBClientModel model);
        public Task<bool> RemoveSMBClient(string id);

        public Task AddNFSClient(INFSClientModel model);
        public Task EditNFSClient(string id, INFSClientModel model);
        public Task<bool> RemoveNFSClient(string id);

        Task SyncSharedCloudDrive();

        public IEnumerable<ICloudDriveService> CloudDriveServices { get; }
        public IEnumerable<ICloudBackupService> CloudBackupServices { get; }
        public IEnumerable<INFSClientService> NFSClientServices { get; }
        public IEnumerable<ISMBClientService> SMBClientServices { get; }

        Task UpdateCloudAccountDrive(CloudAccount cloudAccount);
        Task UpdateCloudAccountBackup(CloudAccount cloudAccount);
        /// <summary>
        /// IReadOnlyDictionary gives callers no mutating members, so they cannot change the entries
        /// through this property.
        /// </summary>
        IReadOnlyDictionary<string, TransferHistory> ActiveFileTransfers { get; }

        /// <summary>
        /// Accepts a CancellationToken so callers can stop waiting.
        /// </summary>
        Task WaitForLoadAsync(CancellationToken cancellationToken);

        public ICloudDriveService FindDriveByLocalPath(string path);
    }
}
