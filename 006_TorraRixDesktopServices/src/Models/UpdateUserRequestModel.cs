/*
 * Carries an account name and the user's first and last names.
 */
namespace TorraRix.Desktop.Services.Models;

public struct UpdateUserRequestModel
{
    public string AccountName { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
}
