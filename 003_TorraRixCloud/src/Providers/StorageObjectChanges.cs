/*
 * Result of one change-log read for a bucket, holding the changes found and the log files they
 * came from, with read-only properties. The constructor rejects null for each argument and copies
 * both collections into new lists, so later edits to the caller's collections do not show through.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorraRix.Cloud.Providers
{
    internal class StorageObjectChanges : IStorageObjectChanges
    {
        public StorageObjectChanges(string bucket, ICollection<string> logFiles, ICollection<IStorageObjectChange> changes)
        {
            BucketName = bucket ?? throw new ArgumentNullException(nameof(bucket));
            Changes = changes?.ToList() ?? throw new ArgumentNullException(nameof(changes));

            LogFiles = logFiles?.ToList() ?? throw new ArgumentNullException(nameof(logFiles));

        }

        public string BucketName { get; }
        public IReadOnlyCollection<IStorageObjectChange> Changes { get; }
        public IReadOnlyCollection<string> LogFiles { get; }

        public override string ToString()
        {
            // Prints only the bucket and the change count, not the keys.
            return $"Bucket: {BucketName}, Changes: {Changes.Count}";
        }
    }
}
