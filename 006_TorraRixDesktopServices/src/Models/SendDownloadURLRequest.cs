/*
 * Request to email a download URL for one stored object.
 */
using System.ComponentModel;

namespace TorraRix.Desktop.Services.Models;

public struct SendDownloadURLRequest
{
    public string Email { get; set; }
    public Guid CloudAccountId { get; set; }
    public string Id { get; set; }
    public string StorageName { get; set; }
    public string Key { get; set; }
    /// <summary>
    /// DefaultValue is metadata only: an unassigned ExpireHours stays 0 unless a serializer applies
    /// 24.
    /// </summary>
    [DefaultValue(24)]
    public int ExpireHours { get; set; }
    public string Note { get; set; }
}
