using TorraRix.Entities;

namespace TorraRix.Desktop.Services.Models;

/// <summary>
/// The reply to creating a storage key: the only time the secret key is shown.
/// </summary>
public class ShowStorageApiKey
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string AccessKey { get; set; }
    public string SecretKey { get; set; }
    public string Description { get; set; }
    public string Region { get; set; }
    public string StorageDn { get; set; }
    public StorageTier StorageTier { get; set; }
    public DateTime CreateDate { get; set; }
}
