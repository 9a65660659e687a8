/*
 * Distinct bit values for transfer kinds, so kinds combine into masks.
 */
namespace TorraRix.Entities;

public enum TransferType
{
    Transfer = 1 << 0,
    Sync = 1 << 1,
    SyncInitTransfer = 1 << 2,
    ManualTransfer = 1 << 3,
    /// <summary>
    /// Sum of the four bits: 1+2+4+8 = 15.
    /// </summary>
    All = Transfer | Sync | SyncInitTransfer | ManualTransfer
}
