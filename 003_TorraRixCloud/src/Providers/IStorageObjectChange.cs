/*
 * One change row: an object key, its size and the ObjectChangeType.
 */
using System;

namespace TorraRix.Cloud.Providers
{
    public interface IStorageObjectChange : Data.IDTO
    {
        string Key { get; }

        long Size { get; }

        ObjectChangeType Type { get; }
    }
}
