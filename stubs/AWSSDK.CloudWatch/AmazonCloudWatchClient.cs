// Stand-in for AWSSDK.CloudWatch (not served here): only what AWSCloudProviderService.GetBucketSize
// calls (nothing calls that method today). No metrics are recorded here, so ListMetrics finds no
// metric and GetMetricStatistics no datapoint: the bucket size it adds up is 0.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Amazon.CloudWatch.Model;

namespace Amazon.CloudWatch
{
    public class AmazonCloudWatchClient : IDisposable
    {
        public AmazonCloudWatchClient(string awsAccessKeyId, string awsSecretAccessKey, RegionEndpoint region)
        {
            if (string.IsNullOrEmpty(awsAccessKeyId) || string.IsNullOrEmpty(awsSecretAccessKey))
                throw new ArgumentException("AWS access key and secret key must be given.");
            ArgumentNullException.ThrowIfNull(region);
        }

        /// <summary>
        /// This stub returns an empty metric list whatever the request asks for. The real client
        /// queries the CloudWatch service.
        /// </summary>
        public Task<ListMetricsResponse> ListMetricsAsync(ListMetricsRequest request, CancellationToken cancellationToken = default) =>
            Task.FromResult(new ListMetricsResponse { Metrics = new List<Metric>() });

        /// <summary>
        /// This stub returns no datapoints for any request, where the real client returns the
        /// service's statistics for the period.
        /// </summary>
        public Task<GetMetricStatisticsResponse> GetMetricStatisticsAsync(GetMetricStatisticsRequest request, CancellationToken cancellationToken = default) =>
            Task.FromResult(new GetMetricStatisticsResponse { Datapoints = new List<Datapoint>() });

        public void Dispose() { }
    }
}

namespace Amazon.CloudWatch.Model
{
    public class DimensionFilter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class Dimension
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class ListMetricsRequest
    {
        public List<DimensionFilter> Dimensions { get; set; }
        public string MetricName { get; set; }
        public string Namespace { get; set; }
    }

    public class ListMetricsResponse
    {
        public List<Metric> Metrics { get; set; }
    }

    public class Metric
    {
        public List<Dimension> Dimensions { get; set; }
    }

    public class GetMetricStatisticsRequest
    {
        public List<Dimension> Dimensions { get; set; }
        public string MetricName { get; set; }
        public string Namespace { get; set; }
        public List<string> Statistics { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public int? Period { get; set; }
    }

    public class GetMetricStatisticsResponse
    {
        public List<Datapoint> Datapoints { get; set; }
    }

    public class Datapoint
    {
        public double? Average { get; set; }
    }
}
