/*
 * Carries a transfer's progress snapshot plus the status and command enums that the transfer types
 * share. C2CTransferStatus counts files and bytes and derives its completion percentage on read.
 * TransferStatusType lists the states a transfer can report, and TransferCommand lists the actions
 * a request can ask for.
 */
using System;

namespace TorraRix.Services.C2C
{
    public struct C2CTransferStatus
    {
        public Guid TransferID { get; set; }
        public long TotalFileNumber { get; set; }
        public long TotalSendFileNumber { get; set; }
        public long TotalFileSize { get; set; }
        public long TotalFileTransferedSize { get; set; }
        public long AverageSpeed { get; set; }
        public TransferStatusType Type { get; set; }

        public long Failed { get; set; }

        public long SkippedSize { get; set; }

        public long Skipped { get; set; }
        public long Deleted { get; set; }

        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }

        public double Percent {

            get { 

                // With no files counted, this returns 0 rather than dividing by zero.
                if (this.TotalFileNumber != 0)
                {
                    // Failed and skipped files count as handled, and the value rounds up: 3 sent,
                    // 1 failed and 0 skipped of 7 gives 4/7*100 = 57.14, returned as 58.
                    return Math.Ceiling((this.TotalSendFileNumber + this.Failed + this.Skipped) / (double)this.TotalFileNumber * 100);
                }
                else
                    return 0;
            }
        }
    }

    public enum TransferStatusType
    {
        /// <summary>
        /// UnKnown has value 0, so the Type of a default status reads UnKnown.
        /// </summary>
        UnKnown,
        Requested,
        Pending,
        Tranferring,
        Transfered,
        Cancel,
        Timeout,
        Error,
        Skiped,
        Deleting,
        Deleted,
        Pause,
        Resume
    }
    public enum TransferCommand
    {
        Transfer,
        Cancel,
        Pause,
        Resume,
        Delete,
        Retry
    }
}
