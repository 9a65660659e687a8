/*
 * Input for generating a OneDrive URL: cloud name, redirect URL and shared flag.
 */
namespace TorraRix.Desktop.Services.Models;

public struct OneDriveGenerateURLRequest
{
    public string CloudName { get; set; }
    public string RedirectURL { get; set; }
    public bool Shared { get; set; }
}
