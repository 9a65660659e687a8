/*
 * Describes one download: the account and storage holding the object, its key, name and object
 * type, and the local DownloadPath.
 */
using TorraRix.Cloud.Storage;
using TorraRix.Entities;

namespace TorraRix.Desktop.Services.Models
{
    public struct DownloadFileRequest
    {
        public CloudAccount CloudAccount { get; set; }
        public string StorageName { get; set; }
        public string DownloadPath { get; set; }
        public string ObjectKey { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public CloudStorageObjectType ObjectType { get; set; }

    }
}
