/*
 * Value-type request holding a redirect URL, a cloud name and a shared flag.
 */
namespace TorraRix.Desktop.Services.Models;

public struct BoxGenerateURLRequest
{
    public string RedirectURL { get; set; }
    public string CloudName { get; set; }
    public bool Shared { get; set; }
}
