namespace TorraRix.Desktop.Services.Models;

public class NFSClientModel : INFSClientModel
{
    public NFSClientModel()
    {
        // Each new instance gets a fresh Guid string id; a caller or deserializer may overwrite it.
        Id = Guid.NewGuid().ToString();
    }
    public string Id { get; set; }
    public string Name { get; set; }
    public string NFSShare { get; set; }
    public string Version { get; set; }
    public string LocalPath { get; set; }
    public bool Active { get; set; }
}
