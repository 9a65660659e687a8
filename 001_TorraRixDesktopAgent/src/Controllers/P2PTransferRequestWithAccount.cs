/*
 * Request body for a peer-to-peer copy between a source and a target cloud account, with buckets,
 * paths, target server URL, overwrite flag and chunk size.
 */
using TorraRix.Entities;

namespace TorraRix.Desktop.Agent.Controllers
{
    public class P2PTransferRequestWithAccount
    {
        public CloudAccount SourceAccount { get; set; } = null!;
        public CloudAccount TargetAccount { get; set; } = null!;
        public string SourceBucket { get; set; } = null!;
        public string SourcePath { get; set; } = null!;
        public string TargetServerUrl { get; set; } = null!;
        public string TargetBucket { get; set; } = null!;
        public string TargetPath { get; set; } = null!;
        public bool Overwrite { get; set; }
        /// <summary>
        /// Reads through to the target account's Id and is null when TargetAccount is null.
        /// </summary>
        public Guid? TargetCloudAccountId => TargetAccount?.Id;
        /// <summary>
        /// Defaults to 64 when the body omits it.
        /// </summary>
        public int ChunkSizeMB { get; set; } = 64;
    }
}
