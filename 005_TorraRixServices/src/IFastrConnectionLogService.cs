/*
 * Stores FastrConnectionLog entities and records a single connection attempt with its accounts,
 * user, mode, the NAT type on each side, technique, negotiation time, endpoints and outcome.
 */
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Security;
using System;
using System.Threading.Tasks;

namespace TorraRix.Services
{
    public interface IFastrConnectionLogService : IEntityServiceBase<FastrConnectionLog>
    {
        /// <summary>
        /// failureReason sits alongside the success flag, so both the result and its reason are
        /// passed in one call.
        /// </summary>
        Task<FastrConnectionLog> LogConnectionAsync(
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
            string failureReason);
    }
}
