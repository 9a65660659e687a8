/*
 * One listing result for a bucket and path, with objects and a ContinuationToken string.
 */
using TorraRix.Log;
using System.Collections.Generic;

namespace TorraRix.Cloud.Storage
{
  public interface ICloudStorageObjectCollection
  {
    IReadOnlyCollection<ICloudStorageObject> Data { get; }
    string ContinuationToken { get; }

    string BucketName { get; }
    string Path { get; }
  }
}
