/*
 * Read-only snapshot of storage entries, copied to a list at construction.
 */
using System.Collections.ObjectModel;

namespace TorraRix.Cloud.Storage;

internal class CloudStorageCollection : ReadOnlyCollection<ICloudStorage>, ICloudStorageCollection
{
    public CloudStorageCollection(IEnumerable<ICloudStorage> list) : base(list.ToList()) { }
}
