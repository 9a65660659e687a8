/*
 * Builds a list of ICloudStorage entries from a CloudInfoResponse and exposes it for counting,
 * enumeration and later additions. The constructor turns each bucket info into an
 * IDriveCloudStorage with a new random Id, the fixed region "Oregon", the local time of
 * construction as its creation date, and the used space converted from decimal to double. Building
 * twice from the same response therefore gives different Ids and dates.
 */
using TorraRix.Cloud.Storage;
using System;
using System.Collections;
using System.Collections.Generic;

namespace TorraRix.Services;
public class IDriveCloudStorageCollection : ICloudStorageCollection
{
    private readonly List<ICloudStorage> _storageList = new List<ICloudStorage>();
    public int Count => _storageList.Count;

    /// <summary>
    /// Throws if cloudInfo or its BucketsInfo is null; an empty list gives Count 0.
    /// </summary>
    public IDriveCloudStorageCollection(CloudInfoResponse cloudInfo)
    {
        foreach (var bucketInfo in cloudInfo.BucketsInfo)
        {
            _storageList.Add(new IDriveCloudStorage()
            {
                Id = Guid.NewGuid().ToString(),
                Name = bucketInfo.BucketName,
                Region = "Oregon",
                Size = (double)bucketInfo.UsedSpaceSize,
                CreationDate = DateTime.Now,
            });
        }
    }
    public IEnumerator<ICloudStorage> GetEnumerator()
    {
        return _storageList.GetEnumerator();
    }

    /// <summary>
    /// Returns the same list enumerator as the generic version, so both kinds of foreach see the
    /// same entries.
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator()
    {
        return _storageList.GetEnumerator();
    }

    public void Add(ICloudStorage storage)
    {
        _storageList.Add(storage);
    }
}
