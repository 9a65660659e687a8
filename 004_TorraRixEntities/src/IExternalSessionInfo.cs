/*
 * Carries a challenge type together with the external session and access token strings.
 */
namespace TorraRix.Entities;

public interface IExternalSessionInfo
{
    ChallengeType ChallengeType { get; }
    string ExternalSession { get; }
    string ExternalAccessToken { get; }
}
