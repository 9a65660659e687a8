// Stand-in for AWSSDK.CognitoIdentityProvider (not served here): a plain stand-in for the AWS
// Cognito sign-in service. The client answers from the in-memory user pools in UserPools.cs
// instead of calling AWS; the keys and region are kept but nothing is sent anywhere.
using System;
using System.Threading;
using System.Threading.Tasks;
using Amazon.CognitoIdentityProvider.Model;
using OtpNet;

namespace Amazon.CognitoIdentityProvider
{
    /// <summary>
    /// Unlike the SDK client, this stub issues no HTTP requests and answers from the in-memory
    /// pools.
    /// </summary>
    public class AmazonCognitoIdentityProviderClient : IDisposable
    {
        private bool _disposed;

        public AmazonCognitoIdentityProviderClient(string awsAccessKeyId, string awsSecretAccessKey, RegionEndpoint region)
        {
            if (string.IsNullOrEmpty(awsAccessKeyId) || string.IsNullOrEmpty(awsSecretAccessKey))
                throw new ArgumentException("AWS access key and secret key must be given.");
            Region = region ?? throw new ArgumentNullException(nameof(region));
        }

        internal RegionEndpoint Region { get; }

        public void Dispose() => _disposed = true;

        /// <summary>
        /// The cancellation token that each public method takes is never passed here, so cancelling
        /// has no effect in this stub, unlike the SDK, where it cancels the request.
        /// </summary>
        private Task<T> Run<T>(Func<T> call)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            lock (UserPools.Sync)
                return Task.FromResult(call());
        }

        /// <summary>
        /// Unlike Cognito, no confirmation code is sent and the response leaves UserSub unset. The
        /// user stays unconfirmed until AdminConfirmSignUp.
        /// </summary>
        public Task<SignUpResponse> SignUpAsync(SignUpRequest request, CancellationToken cancellationToken = default) => Run(() =>
        {
            var pool = UserPools.ByClientId(request.ClientId);
            UserPools.Require(request.Username, "username");
            if (pool.Users.ContainsKey(request.Username))
                throw new UsernameExistsException("User already exists");
            UserPools.CheckPasswordPolicy(request.Password);
            pool.Users[request.Username] = new CognitoUser { Username = request.Username, Password = request.Password };
            return new SignUpResponse { UserConfirmed = false };
        });

        public Task<AdminConfirmSignUpResponse> AdminConfirmSignUpAsync(AdminConfirmSignUpRequest request, CancellationToken cancellationToken = default) => Run(() =>
        {
            var user = UserPools.User(UserPools.ByPoolId(request.UserPoolId), request.Username);
            if (user.Confirmed)
                throw new NotAuthorizedException("User cannot be confirmed. Current status is CONFIRMED");
            user.Confirmed = true;
            return new AdminConfirmSignUpResponse();
        });

        public Task<AdminSetUserPasswordResponse> AdminSetUserPasswordAsync(AdminSetUserPasswordRequest request, CancellationToken cancellationToken = default) => Run(() =>
        {
            var user = UserPools.User(UserPools.ByPoolId(request.UserPoolId), request.Username);
            UserPools.CheckPasswordPolicy(request.Password);
            user.Password = request.Password;
            user.MustChangePassword = request.Permanent != true;
            if (request.Permanent == true)
                user.Confirmed = true;
            return new AdminSetUserPasswordResponse();
        });

        public Task<AdminDeleteUserResponse> AdminDeleteUserAsync(AdminDeleteUserRequest request, CancellationToken cancellationToken = default) => Run(() =>
        {
            var pool = UserPools.ByPoolId(request.UserPoolId);
            var user = UserPools.User(pool, request.Username);
            pool.Users.Remove(user.Username);
            UserPools.Revoke(pool, user.Username);
            return new AdminDeleteUserResponse();
        });

        public Task<AdminGetUserResponse> AdminGetUserAsync(AdminGetUserRequest request, CancellationToken cancellationToken = default) => Run(() =>
        {
            var user = UserPools.User(UserPools.ByPoolId(request.UserPoolId), request.Username);
            // Only the sub attribute is returned. There is no UserStatus, Enabled flag or other
            // attribute, unlike Cognito's AdminGetUser.
            return new AdminGetUserResponse { Username = user.Username, UserAttributes = [new AttributeType { Name = "sub", Value = user.Sub }] };
        });

        /// <summary>Checks the password; answers with tokens, or with a challenge and a session.</summary>
        public Task<AdminInitiateAuthResponse> AdminInitiateAuthAsync(AdminInitiateAuthRequest request, CancellationToken cancellationToken = default) => Run(() =>
        {
            // Only these two flows are accepted. Cognito's AdminInitiateAuth also takes
            // refresh-token and custom flows, which fail here with InvalidParameterException.
            if (request.AuthFlow != AuthFlowType.ADMIN_NO_SRP_AUTH && request.AuthFlow != AuthFlowType.ADMIN_USER_PASSWORD_AUTH)
                throw new InvalidParameterException("Initiate Auth method not supported.");
            var pool = UserPools.ByPoolAndClient(request.UserPoolId, request.ClientId);
            string username = null, password = null;
            request.AuthParameters?.TryGetValue("USERNAME", out username);
            request.AuthParameters?.TryGetValue("PASSWORD", out password);
            if (string.IsNullOrEmpty(username))
                throw new InvalidParameterException("Missing required parameter USERNAME");
            if (string.IsNullOrEmpty(password))
                throw new InvalidParameterException("Missing required parameter PASSWORD");
            var user = UserPools.User(pool, username);
            if (user.Password != password)
                throw new NotAuthorizedException("Incorrect username or password.");
            if (!user.Confirmed)
                throw new UserNotConfirmedException("User is not confirmed.");
            return NextStep(pool, user);
        });

        /// <summary>Answers a pending challenge: a TOTP code, or a new password.</summary>
        public Task<AdminRespondToAuthChallengeResponse> AdminRespondToAuthChallengeAsync(AdminRespondToAuthChallengeRequest request, CancellationToken cancellationToken = default) => Run(() =>
        {
            var pool = UserPools.ByPoolAndClient(request.UserPoolId, request.ClientId);
            var (grant, user) = UserPools.FromSession(request.Session);
            if (grant.Pool != pool)
                throw new NotAuthorizedException("Invalid session for the user.");
            if (request.ChallengeName == null || request.ChallengeName != grant.Challenge)
                throw new InvalidParameterException($"Invalid challenge name; {grant.Challenge} is pending.");
            string username = null, answer = null;
            request.ChallengeResponses?.TryGetValue("USERNAME", out username);
            if (!string.Equals(username, user.Username, StringComparison.OrdinalIgnoreCase))
                throw new NotAuthorizedException("Invalid session for the user.");

            if (grant.Challenge == ChallengeNameType.SOFTWARE_TOKEN_MFA)
            {
                request.ChallengeResponses.TryGetValue("SOFTWARE_TOKEN_MFA_CODE", out answer);
                UserPools.Require(answer, "SOFTWARE_TOKEN_MFA_CODE");
                if (!UserPools.CheckTotp(user, answer))
                    throw new CodeMismatchException("Invalid code received for user");
                UserPools.CloseSession(request.Session);
                var tokens = new AdminInitiateAuthResponse { AuthenticationResult = new AuthenticationResultType { AccessToken = UserPools.IssueAccessToken(pool, user) } };
                return ToChallengeResponse(tokens);
            }

            // NEW_PASSWORD_REQUIRED
            request.ChallengeResponses.TryGetValue("NEW_PASSWORD", out answer);
            UserPools.CheckPasswordPolicy(answer);
            user.Password = answer;
            user.MustChangePassword = false;
            UserPools.CloseSession(request.Session);
            return ToChallengeResponse(NextStep(pool, user));
        });

        /// <summary>Starts authenticator-app setup: a new base32 secret, to be confirmed by VerifySoftwareToken.</summary>
        public Task<AssociateSoftwareTokenResponse> AssociateSoftwareTokenAsync(AssociateSoftwareTokenRequest request, CancellationToken cancellationToken = default) => Run(() =>
        {
            if (string.IsNullOrEmpty(request.Session) == string.IsNullOrEmpty(request.AccessToken))
                throw new InvalidParameterException("Exactly one of AccessToken and Session must be given.");
            var user = request.Session != null ? UserPools.FromSession(request.Session).User : UserPools.FromAccessToken(request.AccessToken).User;
            user.TotpSecret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
            user.TotpVerified = false;
            return new AssociateSoftwareTokenResponse { SecretCode = user.TotpSecret };
        });

        /// <summary>Confirms the associated secret with a current code from the authenticator app.</summary>
        public Task<VerifySoftwareTokenResponse> VerifySoftwareTokenAsync(VerifySoftwareTokenRequest request, CancellationToken cancellationToken = default) => Run(() =>
        {
            var user = UserPools.FromAccessToken(request.AccessToken).User;
            if (user.TotpSecret == null)
                throw new SoftwareTokenMFANotFoundException("Software Token MFA has not been associated with this user.");
            if (!UserPools.CheckTotp(user, request.UserCode))
                throw new EnableSoftwareTokenMFAException("Code mismatch");
            user.TotpVerified = true;
            return new VerifySoftwareTokenResponse();
        });

        /// <summary>Turns authenticator-app MFA on or off; once on with a verified token, sign-in asks for a code.</summary>
        public Task<AdminSetUserMFAPreferenceResponse> AdminSetUserMFAPreferenceAsync(AdminSetUserMFAPreferenceRequest request, CancellationToken cancellationToken = default) => Run(() =>
        {
            var user = UserPools.User(UserPools.ByPoolId(request.UserPoolId), request.Username);
            if (request.SoftwareTokenMfaSettings?.Enabled is true && !user.TotpVerified)
                throw new InvalidParameterException("User has not verified software token mfa");
            if (request.SoftwareTokenMfaSettings?.Enabled is bool enabled)
                user.TotpEnabled = enabled;
            return new AdminSetUserMFAPreferenceResponse();
        });

        private static AdminInitiateAuthResponse NextStep(UserPool pool, CognitoUser user)
        {
            ChallengeNameType challenge =
                user.MustChangePassword ? ChallengeNameType.NEW_PASSWORD_REQUIRED :
                user.TotpEnabled && user.TotpVerified ? ChallengeNameType.SOFTWARE_TOKEN_MFA : null;
            if (challenge != null)
                return new AdminInitiateAuthResponse { ChallengeName = challenge, Session = UserPools.OpenSession(pool, user, challenge) };
            // Only an access token is issued, with no ID token, refresh token, ExpiresIn or
            // TokenType, unlike a real Cognito AuthenticationResult.
            return new AdminInitiateAuthResponse { AuthenticationResult = new AuthenticationResultType { AccessToken = UserPools.IssueAccessToken(pool, user) } };
        }

        private static AdminRespondToAuthChallengeResponse ToChallengeResponse(AdminInitiateAuthResponse r) =>
            new() { ChallengeName = r.ChallengeName, Session = r.Session, AuthenticationResult = r.AuthenticationResult };
    }
}
