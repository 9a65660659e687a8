/*
 * Settable transfer settings: target cloud account, owner ids, upload, download and
 * server-to-server byte rate caps, a checksum switch, a file-exists code and an active flag.
 */
using TorraRix.Data;

namespace TorraRix.Entities;

public interface IFastrSettings : IBaseEntity
{
    Guid CloudAccountId { get; set; }
    Guid UserId { get; set; }
    Guid AccountId { get; set; }
    long MaxUploadBytesPerSecond { get; set; }
    long MaxDownloadBytesPerSecond { get; set; }
    long MaxServerToServerBytesPerSecond { get; set; }
    bool VerifyChecksum { get; set; }
    int FileExistsAction { get; set; }
    bool Active { get; set; }
}
