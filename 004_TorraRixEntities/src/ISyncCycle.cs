/*
 * Status and step codes for a sync cycle, and the read-only cycle contract with date, status, and
 * inserted and deleted object counts.
 */
using TorraRix.Data;

namespace TorraRix.Entities;

/// <summary>
/// Processing is 0 and every other status is a single bit, from 0x1 to 0x100.
/// </summary>
public enum SyncCycleStatus : int
{
    Processing = 0x0,
    Transferring = 0x1,
    Completed = 0x2,
    Canceled = 0x4,
    Faulted = 0x8,
    NoChange = 0x10,
    AccessDenied = 0x20,
    LoggingDisabled = 0x40,
    TemporaryAccessDenied = 0x80,
    TemporaryLoggingDisabled = 0x100
}

public enum SyncCycleStepType : int
{
    Created = 0x0,
    LogFilesRead = 0x1,
    QueueWrite = 0x2,
    TransferStart = 0x4,
    LogFilesProcess = 0x8,
}

public interface ISyncCycle : IBaseEntity
{
    DateTime Date { get; }
    SyncCycleStatus Status { get; }
    int InsertedObjects { get; }
    int DeletedObjects { get; }
}
