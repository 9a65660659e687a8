/*
 * Declares the asynchronous read, insert, update and delete calls for FastrSettings records, each
 * taking a token string and an optional cancellation token. Single-record reads and writes return
 * a nullable FastrSettings, while list reads return a DTOResDesktopObject wrapper.
 */
using TorraRix.Entities;
using System;
using System.Threading.Tasks;

namespace TorraRix.Desktop.Services.Backend
{
    public interface IDesktopFastrSettingsService
    {
        Task<FastrSettings?> GetByCloudAccountId(Guid cloudAccountId,string token, CancellationToken cancellationToken = default);

        Task<DTOResDesktopObject<FastrSettings>> GetAll(string token, CancellationToken cancellationToken = default);
        /// <summary>
        /// GetAllForUser narrows the listing by a user id, while InsertForUser, UpdateForUser and
        /// DeleteForUser take the same arguments as their plain counterparts.
        /// </summary>
        Task<DTOResDesktopObject<FastrSettings>> GetAllForUser(Guid userId, string token, CancellationToken cancellationToken = default);
        Task<FastrSettings?> Insert(FastrSettings value, string token, CancellationToken cancellationToken = default);
        Task<FastrSettings?> InsertForUser(FastrSettings value, string token,CancellationToken cancellationToken = default);
        Task<FastrSettings?> Update(FastrSettings value, string token, CancellationToken cancellationToken = default);
        Task<FastrSettings?> UpdateForUser(FastrSettings value, string token, CancellationToken cancellationToken = default);
        Task Delete(Guid id, string token, CancellationToken cancellationToken = default);
        Task DeleteForUser(Guid id, string token, CancellationToken cancellationToken = default);
    }
}
