/*
 * Describes one cloud-to-cloud request: its user, transfer and batch ids, the retry batch id,
 * source and destination addresses, the command, and flags with batch totals.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace TorraRix.Services.C2C
{
    public struct C2CTransferRequest
    {
        public Guid UserID { get; set; }
        public Guid TransferID { get; set; }
        public Guid BatchTransferID { get; set; }
        public Guid RetryBatchTransferID { get; set; }
        public C2CTransferAddress Source { get; set; }
        public C2CTransferAddress Destination { get; set; }
        /// <summary>
        /// Transfer is the enum's first member, so a default request carries the Transfer command.
        /// </summary>
        public TransferCommand Command { get; set; }
       public bool SkipActive { get; set; }

        public bool IsSync { get; set; }
        public long TotalBatchFileNumber { get; set; }
        public long TotalBatchSize { get; set; }
        public bool LastMessage { get; set; }
        public bool KeepSourceTree { get; set; }


    }
}
