using TorraRix.Entities;
using System;

namespace TorraRix.Security.Authentication
{
    /// <summary>
    /// Authentication Response.
    /// </summary>
    /// <param name="ExternalSession">User Session.</param>
    /// <param name="ExternalAccessToken">User Access Token.</param>
    /// <param name="ChallengeType">Authentication Response Challenge Type.</param>
    public record AuthResponse(string ExternalSession, string ExternalAccessToken, 
        ChallengeType ChallengeType = ChallengeType.None) : IExternalSessionInfo;
}
