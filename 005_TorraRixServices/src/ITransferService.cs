/*
 * Covers the life of a transfer: start, cancel, retry, pause and resume, plus validation, cost,
 * status updates, reports and statistics. It exposes the C2C transfer service URL and the cloud
 * account service. Actions take an ITransfer, while status updates arrive as a C2CTransferStatus.
 */
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Security;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using TorraRix.Services.C2C;
using TorraRix.Services.DTO;

namespace TorraRix.Services
{
    public interface ITransferService : IEntityServiceBase<Transfer>, IUserProvider
    {
        Uri C2CTransferServiceUrl { get; }
        ICloudAccountService CloudAccountService { get; }

        Task Transfer(ITransfer transfer);

        Task CancelTransfer(ITransfer transfer);

        Task RetryTransfer(ITransfer transfer);
        
        Task PauseTransfer(ITransfer transfer);
        
        Task ResumeTransfer(ITransfer transfer);
        
        Task<string> DownloadFailedFiles(ITransfer transfer);

        Task<decimal> CalculateCost(ITransfer transfer);

        Task Validate(ITransfer transfer);

        /// <summary>
        /// Synchronous, unlike the transfer actions, and it receives the status struct as a copy.
        /// </summary>
        void UpdateTransferStatus(C2CTransferStatus status);

        TransferReportSummary[] GetTransferReportSummary(TransferReportRequest request);

        TransferReportRegionSummary[] GetTransferReportRegionSummary(TransferReportRequest request);

        /// <summary>
        /// Monthly stats return an array for the date range, while GetTransferStats returns one
        /// value for it.
        /// </summary>
        TransferStats[] GetMonthlyTransferStats(DateTime from,DateTime to);

        TransferStats GetTransferStats(DateTime from, DateTime to);

        DTOCollection<TransferReportHistory> GetTransferReportHistory(TransferReportRequest request, DTOFilterOption option);

        Task SendSignalRReport(ITransfer request);
    }

  
}
