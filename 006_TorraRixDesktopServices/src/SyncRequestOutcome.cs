/*
 * Result of a sync request. Started is 0, so default(SyncRequestOutcome) equals Started.
 */
namespace TorraRix.Desktop.Services;

public enum SyncRequestOutcome
{
    Started = 0,
    Deferred = 1,
    Ignored = 2,
}
