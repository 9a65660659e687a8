// Stand-in for AWSSDK.CognitoIdentityProvider (not served here): the request and response shapes
// with the properties the callers set or read.
using System.Collections.Generic;

namespace Amazon.CognitoIdentityProvider.Model
{
    public class AdminInitiateAuthRequest
    {
        public string UserPoolId { get; set; }
        public string ClientId { get; set; }
        public AuthFlowType AuthFlow { get; set; }
        public Dictionary<string, string> AuthParameters { get; set; }
    }

    public class AdminInitiateAuthResponse
    {
        /// <summary>Set when a challenge is pending; null once tokens are issued.</summary>
        public string Session { get; set; }
        public ChallengeNameType ChallengeName { get; set; }
        public AuthenticationResultType AuthenticationResult { get; set; }
    }

    /// <summary>
    /// This stub has only the access token. The real type also carries the ID token, the refresh
    /// token, the token type and ExpiresIn.
    /// </summary>
    public class AuthenticationResultType
    {
        public string AccessToken { get; set; }
    }

    public class AdminRespondToAuthChallengeRequest
    {
        public string Session { get; set; }
        public string UserPoolId { get; set; }
        public string ClientId { get; set; }
        public ChallengeNameType ChallengeName { get; set; }
        public Dictionary<string, string> ChallengeResponses { get; set; }
    }

    public class AdminRespondToAuthChallengeResponse
    {
        public string Session { get; set; }
        public ChallengeNameType ChallengeName { get; set; }
        public AuthenticationResultType AuthenticationResult { get; set; }
    }

    public class AdminSetUserPasswordRequest
    {
        public string UserPoolId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>False makes the user set a new password at the next sign-in.</summary>
        public bool? Permanent { get; set; }
    }

    public class AdminSetUserPasswordResponse { }

    public class SignUpRequest
    {
        public string ClientId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// This stub gives only UserConfirmed. The real response also returns UserSub, the new user's
    /// id in the pool.
    /// </summary>
    public class SignUpResponse
    {
        public bool? UserConfirmed { get; set; }
    }

    public class AdminConfirmSignUpRequest
    {
        public string UserPoolId { get; set; }
        public string Username { get; set; }
    }

    public class AdminConfirmSignUpResponse { }

    public class AdminDeleteUserRequest
    {
        public string UserPoolId { get; set; }
        public string Username { get; set; }
    }

    public class AdminDeleteUserResponse { }

    public class AdminGetUserRequest
    {
        public string UserPoolId { get; set; }
        public string Username { get; set; }
    }

    public class AdminGetUserResponse
    {
        public string Username { get; set; }
        /// <summary>Holds "sub", the user's fixed id in the pool.</summary>
        public List<AttributeType> UserAttributes { get; set; }
    }

    public class AttributeType
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class AssociateSoftwareTokenRequest
    {
        public string AccessToken { get; set; }
        public string Session { get; set; }
    }

    public class AssociateSoftwareTokenResponse
    {
        /// <summary>Base32 secret for the authenticator app.</summary>
        public string SecretCode { get; set; }
    }

    public class VerifySoftwareTokenRequest
    {
        public string AccessToken { get; set; }
        public string UserCode { get; set; }
    }

    public class VerifySoftwareTokenResponse { }

    public class AdminSetUserMFAPreferenceRequest
    {
        public string UserPoolId { get; set; }
        public string Username { get; set; }
        public SoftwareTokenMfaSettingsType SoftwareTokenMfaSettings { get; set; }
    }

    public class AdminSetUserMFAPreferenceResponse { }

    public class SoftwareTokenMfaSettingsType
    {
        public bool? Enabled { get; set; }
        public bool? PreferredMfa { get; set; }
    }
}
