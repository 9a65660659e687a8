/*
 * Mutable settings for one SMB share connection, including local path, activation and
 * authentication state, and credentials.
 */
namespace TorraRix.Desktop.Services.Models;

public class SMBClientModel : ISMBClientModel
{
    /// <summary>
    /// Each new instance gets a fresh GUID string as Id, which callers may still overwrite.
    /// </summary>
    public SMBClientModel()
    {
        Id = Guid.NewGuid().ToString();
    }
    public string Id { get; set; }
    public string Name { get; set; }
    public string SMBShare { get; set; }
    public string Version { get; set; }
    public string LocalPath { get; set; }
    public bool Active { get; set; }
    public bool IsAuthenticated { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string Domain { get; set; }
}
