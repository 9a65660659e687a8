// Stand-in for AWSSDK.CognitoIdentityProvider (not served here): the constant classes the callers
// compare with, built on AWSSDK.Core's ConstantClass as in the real SDK.
using Amazon.Runtime;

namespace Amazon.CognitoIdentityProvider
{
    /// <summary>Authentication flows; the stand-in answers the two admin password flows.</summary>
    public class AuthFlowType : ConstantClass
    {
        public static readonly AuthFlowType ADMIN_NO_SRP_AUTH = new AuthFlowType("ADMIN_NO_SRP_AUTH");
        public static readonly AuthFlowType ADMIN_USER_PASSWORD_AUTH = new AuthFlowType("ADMIN_USER_PASSWORD_AUTH");

        public AuthFlowType(string value) : base(value) { }

        public static implicit operator AuthFlowType(string value) => value == null ? null : new AuthFlowType(value);
    }

    /// <summary>Challenge names returned by AdminInitiateAuth and answered by AdminRespondToAuthChallenge.</summary>
    public class ChallengeNameType : ConstantClass
    {
        public static readonly ChallengeNameType SOFTWARE_TOKEN_MFA = new ChallengeNameType("SOFTWARE_TOKEN_MFA");
        public static readonly ChallengeNameType SMS_MFA = new ChallengeNameType("SMS_MFA");
        public static readonly ChallengeNameType NEW_PASSWORD_REQUIRED = new ChallengeNameType("NEW_PASSWORD_REQUIRED");

        public ChallengeNameType(string value) : base(value) { }

        public static implicit operator ChallengeNameType(string value) => value == null ? null : new ChallengeNameType(value);
    }
}
