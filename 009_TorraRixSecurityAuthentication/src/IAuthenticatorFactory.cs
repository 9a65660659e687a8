/*
 * Contract for getting the IAuthenticator that matches an AuthenticationType value.
 */
namespace TorraRix.Security.Authentication;

public interface IAuthenticatorFactory
{
    IAuthenticator Create(AuthenticationType type);
}
