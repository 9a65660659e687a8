/*
 * Immutable snapshot of a drive's sync state; the three required members must be set at creation,
 * while both UTC timestamps may stay null.
 */
using System;

namespace TorraRix.Desktop.Services.Models
{
    public record struct DriveInfoModel
    {
        public required string Generation { get; init; }
        public required bool AdoptedExistingRecords { get; init; }
        public required bool InitialSyncCompleted { get; init; }
        public DateTime? InitialSyncCompletedUtc { get; init; }
        public DateTime? LastSyncCompletedUtc { get; init; }
    }
}
