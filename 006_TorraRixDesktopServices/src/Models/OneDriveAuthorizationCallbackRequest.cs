/*
 * Plain settable strings holding a OneDrive authorization callback's code, state, error details
 * and redirect URL.
 */
namespace TorraRix.Desktop.Services.Models;

public struct OneDriveAuthorizationCallbackRequest
{
    public string Code { get; set; }
    public string State { get; set; }
    public string Error { get; set; }
    public string ErrorDescription { get; set; }
    public string RedirectURL { get; set; }
}
