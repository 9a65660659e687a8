/*
 * Carries an identifier, authorization code and callback URL for SSO authentication.
 */
namespace TorraRix.Desktop.Services.Models;

public struct SSOAuthenticateRequest
{
    public string Identifier { get; set; }
    public string AuthorizationCode { get; set; }
    public string CallbackUrl { get; set; }
}
