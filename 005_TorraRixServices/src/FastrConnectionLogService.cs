/*
 * Records the outcome of one client-to-server connection negotiation as a FastrConnectionLog row,
 * stamped with the current UTC time and marked as not deleted. The record is built in memory,
 * inserted through a repository created by the base service, saved, and returned. The BeforeInsert
 * override applies the same defaults to the entities it receives.
 */
using System;
using System.Threading.Tasks;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Security;
using Microsoft.Extensions.Logging;

namespace TorraRix.Services
{
    public class FastrConnectionLogService : ServiceBase<FastrConnectionLog>, IFastrConnectionLogService
    {
        public FastrConnectionLogService(IConnectionStringProvider connection, IUserProvider user, ILoggerFactory loggerFactory)
            : base(connection, user, loggerFactory)
        { }

        public Task<FastrConnectionLog> LogConnectionAsync(
            Guid cloudAccountId,
            Guid accountId,
            Guid clientUserId,
            ConnectionMode connectionMode,
            NatType serverNatType,
            NatType clientNatType,
            string connectionTechnique,
            int negotiationDurationMs,
            string serverEndpoint,
            string clientEndpoint,
            bool success,
            string failureReason)
        {
            var log = new FastrConnectionLog
            {
                CloudAccountId = cloudAccountId,
                AccountId = accountId,
                ClientUserId = clientUserId,
                ConnectionMode = connectionMode,
                ServerNatType = serverNatType,
                ClientNatType = clientNatType,
                ConnectionTechnique = connectionTechnique,
                NegotiationDurationMs = negotiationDurationMs,
                ServerEndpoint = serverEndpoint,
                ClientEndpoint = clientEndpoint,
                ConnectedAt = DateTime.UtcNow,
                Success = success,
                FailureReason = failureReason,
                Deleted = false
            };

            // The repository is disposed when this block ends, so the insert and save must both
            // happen inside it.
            using (var repo = CreateRepository())
            {
                repo.Insert(new[] { log });
                repo.SaveChanges(false);
                // All the work above runs synchronously, so FromResult only wraps the already
                // saved log in a completed task.
                return Task.FromResult(log);
            }
        }

        protected override void BeforeInsert(object sender, CancelableOperationEventArgs<FastrConnectionLog> e)
        {
            foreach (var log in e.Entities)
            {
                log.Deleted = false;
                // A value equal to default is DateTime.MinValue and means no time was set, so a
                // timestamp supplied by the caller is kept.
                if (log.ConnectedAt == default)
                {
                    log.ConnectedAt = DateTime.UtcNow;
                }
            }
        }
    }
}
