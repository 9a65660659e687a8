using TorraRix.Entities;

namespace TorraRix.Desktop.Services.Models
{
    /// <summary>
    /// All three strings are null until set, and none is validated here.
    /// </summary>
    public class GeneratePresignedURLsRequest
    {
        public string DriveName { get; set; }
     
        public string RelativePath { get; set; }

        /// <summary>
        /// The key that uniquely identifies an upload operation.  Used to validate a key matches an upload operation
        /// when implementing download and upload using a peer to peer framework.
        /// </summary>
        public string UploadKey { get; set; }
    }
}
