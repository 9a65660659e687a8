/*
 * Holds the new password alongside the user's current password.
 */
namespace TorraRix.Desktop.Services.Models;

public struct ResetPasswordRequestModel
{
    public string Password { get; set; }
    public string CurrentPassword { get; set; }
}
