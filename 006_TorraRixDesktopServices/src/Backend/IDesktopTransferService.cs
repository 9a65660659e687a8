/*
 * Declares asynchronous calls to page through transfers filtered by an integer type, to start a
 * transfer from a TransferRequest, and to cancel one given a Guid request.
 */
using TorraRix.Entities;
using System;
using System.Threading.Tasks;

namespace TorraRix.Desktop.Services.Backend
{
    public interface IDesktopTransferService
    {
        Task<DTOResDesktopObject<Transfer>> GetTransfers(string token, int page, int pagesize, string sortfield, bool descending, int type, CancellationToken cancellationToken = default);
        Task Transfer(TransferRequest value, string token, CancellationToken cancellationToken = default);
        Task CancelTransfer(EntityReuest<Guid> value, string token, CancellationToken cancellationToken = default);
    }
}
