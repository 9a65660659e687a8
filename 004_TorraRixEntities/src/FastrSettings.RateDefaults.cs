/*
 * Per-user, per-account transfer settings: three byte-per-second rate caps, a checksum switch, a
 * file-exists action code and an active flag, with CloudAccountId preset from
 * CloudAccountExtensions.FastrSettings.
 */
using TorraRix.Data;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using TorraRix.Common;

namespace TorraRix.Entities;

public class FastrSettings : BaseEntity, IFastrSettings
{
    public Guid CloudAccountId { get; set; } = CloudAccountExtensions.FastrSettings;
    public Guid UserId { get; set; }
    public Guid AccountId { get; set; }
    /// <summary>
    /// 131072 bytes per second is 128 KiB/s (128 × 1024), and all three caps start at this value.
    /// </summary>
    public long MaxUploadBytesPerSecond { get; set; } = 131072;
    public long MaxDownloadBytesPerSecond { get; set; } = 131072;
    public long MaxServerToServerBytesPerSecond { get; set; } = 131072;
    public bool VerifyChecksum { get; set; } = false;
    public int FileExistsAction { get; set; } = 0;
    public bool Active { get; set; } = true;
}
