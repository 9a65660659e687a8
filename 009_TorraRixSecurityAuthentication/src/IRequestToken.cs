/*
 * Carries a single request token string that callers can read and replace.
 */
namespace TorraRix.Security.Authentication;

public interface IRequestToken
{
    string RequestToken { get; set; }
}
