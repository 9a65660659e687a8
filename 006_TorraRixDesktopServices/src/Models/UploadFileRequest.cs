/*
 * Upload request naming a local file path, target storage and upload path. The cloud account is
 * carried as an object rather than as JSON.
 */
using TorraRix.Entities;

namespace TorraRix.Desktop.Services.Models;

public struct UploadFileRequest
{
    public CloudAccount CloudAccount { get; set; }
    public string StorageName { get; set; }
    public string UploadPath { get; set; }
    public string LocalFilePath { get; set; }
    public string Id { get; set; }
    public string Name { get; set; }
}
