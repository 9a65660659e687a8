/*
 * Declares asynchronous calls that list, insert, manage sharing for and delete FastrServer
 * records, each taking a token string. Delete reports its outcome as a bool, and InsertFastrServer
 * returns a nullable server.
 */
using TorraRix.Entities;
using System;
using System.Threading.Tasks;

namespace TorraRix.Desktop.Services.Backend
{
    public interface IFastrService
    {
        Task<FastrServer[]> GetFastrServers(string token, CancellationToken cancellationToken = default);

        Task<FastrServer?> InsertFastrServer(FastrServer fastrServer, string token, CancellationToken cancellationToken = default);
        Task ManageShareFastrServer(FastrServer fastrServer, string token, CancellationToken cancellationToken = default);

        Task<bool> Delete(Guid id, string token, CancellationToken cancellationToken = default);
    }
}
