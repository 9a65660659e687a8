/*
 * Asks for an upload URL for one object key with a content type; the 24-hour DefaultValue is
 * metadata only, so an unset struct holds 0.
 */
using TorraRix.Entities;
using System.ComponentModel;

namespace TorraRix.Desktop.Services.Models
{
    public struct GenerateUploadURLRequest
    {
        public CloudAccount CloudAccount { get; set; }
        public string Id { get; set; }
        public string StorageName { get; set; }
        public string Key { get; set; }

        [DefaultValue(24)]
        public int ExpireHours { get; set; }

        public string ContentType { get; set; }
    }
}
