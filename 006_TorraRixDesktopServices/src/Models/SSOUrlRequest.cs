/*
 * Input for requesting an SSO URL: the callback URL and username.
 */
namespace TorraRix.Desktop.Services.Models;

public struct SSOUrlRequest
{
    public string CallbackUrl { get; set; }
    public string Username { get; set; }
}
