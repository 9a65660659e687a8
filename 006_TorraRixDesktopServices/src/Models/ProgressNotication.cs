/*
 * Immutable snapshot of one transfer's progress: mode, status, storage type, path, names, byte
 * counts, speed, duration and error text. Every member but TransferId, StartTimeUtc and
 * ProgressTimeUtc is required, so only those three may be left at null or DateTime.MinValue.
 */
using TorraRix.Cloud.Transfer;
using TorraRix.Desktop.Services.Core;
using System;

namespace TorraRix.Desktop.Services.Models
{
    public struct ProgressNotication
    {
        public required FileTransferMode TransferMode { get; init; }
        public string TransferId { get; init; }
        public DateTime StartTimeUtc { get; init; }
        public DateTime ProgressTimeUtc { get; init; }
        public required TransferProgressStatus Status { get; init; }
        public required StorageType StorageType { get; init; }
        public required string Path { get; init; }
        public required long Bytes { get; init; }
        public required long Size { get; init; }
        public required string Error { get; init; }
        public required string Name { get; init; }
        public required string StorageName { get; init; }
        public required double Speed { get; init; }
        public required TimeSpan Duration { get; init; }
    }
}
