/*
 * Handles sync jobs stored as SyncInfo: it fetches ready jobs for a given count, saves cycles and
 * their steps, and returns jobs filtered by a predicate and paging options.
 */
using TorraRix.Common;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Security;
using System;
using TorraRix.Services.DTO;
using TorraRix.Services.Management;
using System.Linq.Expressions;

namespace TorraRix.Services
{
    public interface ISyncService : IEntityServiceBase<SyncInfo>, IUserProvider
    {
        SyncInfo[] GetReadySyncJobs(int count);
        void SaveCycle(SyncCycle cycle);
        void SaveCycleStep(SyncCycleStep step);
       
        DTOCollection<SyncInfoJob> GetSyncInfoJobs(Expression<Func<SyncInfo, bool>> predicate, DTOFilterOption option);

        DTOCollection<SyncInfo> AdminGetAll(Expression<Func<SyncInfo, bool>> predicate, DTOFilterOption option);
    }
}
