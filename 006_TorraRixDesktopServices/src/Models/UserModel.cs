/*
 * User state record: identity fields are init-only, while account, token, flags, subscription and
 * auth provider stay settable.
 */
using TorraRix.Entities;

namespace TorraRix.Desktop.Services.Models;

public record struct UserModel
{
    public string AccountName { get; set; }
    public string AccountId { get; set; }
    /// <summary>
    /// Record-struct equality compares every property, including the JWT token, so two copies stop
    /// being equal once a token changes.
    /// </summary>
    public string UserId { get; init; }
    public string FirstName { get; init; }
    public string LastName { get; init; }
    public string Username { get; init; }
    public UserType UserType { get; init; }
    public string JWTToken { get; set; }
    public bool Owner { get; set; }
    public bool Migration { get; set; }
    public AccountSubscriptionType SubscriptionType { get; set; }
    public bool MFA { get; set; }
    public AuthProvider AuthProvider { get; set; }
}
