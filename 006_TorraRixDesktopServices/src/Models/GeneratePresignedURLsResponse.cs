/*
 * Holds a pair of presigned URLs, one for downloading and one for uploading.
 */
using System;

namespace TorraRix.Desktop.Services.Models
{
    public class GeneratePresignedURLsResponse
    {
        public Uri DownloadUrl { get; set; }

        public Uri UploadUrl { get; set; }
    }
}
