/*
 * Form-bound upload request holding the uploaded file, target storage and path, and the cloud
 * account as JSON text.
 */
using Microsoft.AspNetCore.Http;

namespace TorraRix.Desktop.Services.Models;

public class UploadFileFromFormRequest
{
    public string CloudAccountJson { get; set; }
    public string StorageName { get; set; }
    public string UploadPath { get; set; }
    public IFormFile File { get; set; }
    public string Id { get; set; }
    public string Name { get; set; }
    public UploadFileFromFormRequest()
    {
    }
}
