/*
 * Contract for change tracking through storage access logs. It covers switching logging on or off
 * for a storage and querying that state, reading object changes from the logs, marking consumed
 * log files as processed, and deleting old change records after a retention period in days.
 */
using TorraRix.Entities;
using TorraRix.Services;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorraRix.Cloud.Providers
{
    public interface ICloudProviderLoggingService : ICloudServiceBase
    {
        Task EnbaleStorageLogging(ICloudAccount account, string storageName, bool enable);
        Task<bool> IsStorageLoggingEnabled(ICloudAccount account, string storageName);
        /// <summary>
        /// By default at most 100000 changes are read, and Insert and Delete are combined as flags
        /// so both kinds are requested.
        /// </summary>
        Task<IStorageObjectChanges> GetStorageChanges(ICloudAccount account, string storageName, int maxObjectChanges = 100000, ObjectChangeType changeType = ObjectChangeType.Insert | ObjectChangeType.Delete);

        Task SetStorageChangesAsProcessed(ICloudAccount account, string storageName, IEnumerable<string> logFiles, string metaData = "");

        Task DeleteOldStorageChanges(ICloudAccount account, string storageName, int retentionPerdiodDays);

        string GetLoggingStorageName(string storageName);
    }
}
