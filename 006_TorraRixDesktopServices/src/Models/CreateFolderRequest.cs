/*
 * Bundles what creating a cloud folder needs: account, Id, storage name, parent path and new
 * folder name.
 */
using TorraRix.Entities;

namespace TorraRix.Desktop.Services.Models
{
    public struct CreateFolderRequest
    {
        public CloudAccount CloudAccount { get; set; }
        public string Id { get; set; }

        public string StorageName { get; set; }

        public string Path { get; set; }

        public string FolderName { get; set; }

    }
}
