using TorraRix.Error;

namespace TorraRix.Security.Authentication;

/// <summary>
/// Adds nothing to the base authenticator.
/// </summary>
public class RestAuthenticator(IAuthenticatorOptions options) : Authenticator(options)
{
}
