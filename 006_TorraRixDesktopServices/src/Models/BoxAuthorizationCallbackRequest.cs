/*
 * Value-type holder for an authorization callback's code, state and redirect.
 */
namespace TorraRix.Desktop.Services.Models;

public struct BoxAuthorizationCallbackRequest
{
    public string Code { get; set; }
    public string State { get; set; }
    public string RedirectURL { get; set; }
}
