/*
 * Asks for a download URL for one object key in a named storage. ExpireHours and ForceToDownload
 * only declare 24 and false as metadata, so an unset struct holds 0 and false.
 */
using TorraRix.Entities;
using System.ComponentModel;

namespace TorraRix.Desktop.Services.Models
{
    /// <summary>
    /// Represent a Generate Download URL Request
    /// </summary>
    public struct GenerateDownloadURLRequest
    {
        public CloudAccount CloudAccount { get; set; }
        public string Id { get; set; }
        public string StorageName { get; set; }
        public string Key { get; set; }

        [DefaultValue(24)]
        public int ExpireHours { get; set; }

        [DefaultValue(false)]
        public bool ForceToDownload { get; set; }
    }
}
