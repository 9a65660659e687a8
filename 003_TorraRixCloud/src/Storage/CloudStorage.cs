namespace TorraRix.Cloud.Storage;

/// <summary>
/// A storage (bucket, drive or root folder) as the providers fill it in.
/// </summary>
public class CloudStorage : ICloudStorage
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Region { get; set; }
    public double Size { get; set; }
    public DateTime? CreationDate { get; set; }
}
