/*
 * Requests a page of objects under Path in a bucket. The DefaultValue attributes are metadata
 * only, so an unset struct has null Path and token and a Count of 0.
 */
using System.ComponentModel;

namespace TorraRix.Desktop.Services.Models
{
    public struct ListObjectsRequestModel
    {
        public string Id { get; set; }
        public string BucketName { get; set; }

        [DefaultValue("/")]
        public string Path { get; set; }

        [DefaultValue("")]
        public string ContinuationToken { get; set; }

        [DefaultValue(1000)]
        public int Count { get; set; }
    }

}
