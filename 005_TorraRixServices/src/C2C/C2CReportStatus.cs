/*
 * Holds one transfer's progress and outcome as a flat internal row. It carries file counts and
 * byte sizes, speed, duration, status, a comment, and the source and destination cloud, bucket and
 * path. It also records the owning user, the status time, and success, failure and skip figures.
 */
using System;
using System.Data.SqlTypes;

namespace TorraRix.Services.C2C
{
    internal class C2CReportStatus
    {
        public Guid BatchTransferID { get; set; }
        public Guid TransferID { get; set; }
        /// <summary>
        /// Counts are int here but long in C2CTransferStatus, so moving a count across needs an
        /// explicit cast, which wraps above int.MaxValue in unchecked code.
        /// </summary>
        public int TotalFileNumber { get; set; }
        public int TotalSendFileNumber { get; set; }
        public long TotalFileSize { get; set; }
        public long TotalFileTransferedSize { get; set; }
        public long AverageSpeed { get; set; }
        public long DurationTime { get; set; }
        public string Comment { get; set; }
        public TransferStatusType Type { get; set; }
        public string SourceCloud { get; set; }
        public string SourceBucket { get; set; }
        public string SourcePath { get; set; }
        public string DestinationCloud { get; set; }
        public string DestinationBucket { get; set; }
        public string DestinationPath { get; set; }
        public Guid UserID { get; set; }
        public DateTime StatusDateTime { get; set; }
        public int Succeeded { get; set; }
        public int Failed { get; set; }
        /// <summary>
        /// Nullable, so a row can hold no percentage, unlike the always-computed Percent on
        /// C2CTransferStatus.
        /// </summary>
        public double? Percent { get; set; }
        public Guid DestinationCloudID { get; set; }
        public Guid SourceCloudID { get; set; }
        public string Key { get; set; }
        public long SkippedSize { get; set; }
        public int Skipped { get; set; }
    }
}
