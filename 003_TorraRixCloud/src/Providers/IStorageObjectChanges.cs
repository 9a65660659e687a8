/*
 * Groups object changes for one bucket with a read-only list of log file names.
 */
using System.Collections.Generic;

namespace TorraRix.Cloud.Providers
{
    public interface IStorageObjectChanges : Data.IDTO
    {
        string BucketName { get; }
        IReadOnlyCollection<IStorageObjectChange> Changes { get; }

        IReadOnlyCollection<string> LogFiles { get; }
    }
}
