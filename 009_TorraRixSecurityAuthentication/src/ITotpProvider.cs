/*
 * Defines TOTP multi-factor steps: associating a software token with a session, enabling MFA with
 * a user code, disabling it, and answering sign-in challenges.
 */
using TorraRix.Entities;
using System.Threading.Tasks;

namespace TorraRix.Security.Authentication;

public interface ITotpProvider
{
    Task<string> AssociateSoftwareTokenAsync(ISessionBase session);
    Task EnableMFAAsync(ISessionBase session, string userCode);
    Task DisableMFAAsync(string username);
    Task<IUserBase> RespondToAuthChallengeAsync(ISessionBase session, string userCode);
}
