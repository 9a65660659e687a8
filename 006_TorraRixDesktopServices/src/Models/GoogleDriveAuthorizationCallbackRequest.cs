namespace TorraRix.Desktop.Services.Models;

/// <summary>
/// Values received from the Google Drive authorization redirect, passed on to the backend.
/// </summary>
public struct GoogleDriveAuthorizationCallbackRequest
{
    public string Code { get; set; }
    public string State { get; set; }
    public string RedirectURL { get; set; }
}
