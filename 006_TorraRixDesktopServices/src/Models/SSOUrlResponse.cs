/*
 * Returns an SSO URL together with the authentication provider it belongs to.
 */
using TorraRix.Entities;

namespace TorraRix.Desktop.Services.Models;

public class SSOUrlResponse
{
    public string Url { get; set; }
    public AuthProvider Provider { get; set; }
}
