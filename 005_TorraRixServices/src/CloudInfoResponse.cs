/*
 * Groups per-bucket info with overall totals; the IDriveCloudStorageCollection constructor loops
 * over BucketsInfo, so it must not be null.
 */
using System.Collections.Generic;

namespace TorraRix.Services;
public class CloudInfoResponse
{
    public List<BucketInfoResponse> BucketsInfo { get; set; }
    public decimal TotalUsedSpaceSize { get; set; }
    public long TotalObjectCount { get; set; }
}
