namespace TorraRix.Entities;

/// <summary>
/// Values other than zero are bits; AWSCognito is zero, so it is never a set flag.
/// </summary>
public enum AuthProvider
{
    AWSCognito = 0,
    // No external provider: the default user-pool sign-up.
    None = AWSCognito,
    Google = 1,
    EntraID = 2,
    Okta = 4,
    Saml = 8,
    External = 16
}
