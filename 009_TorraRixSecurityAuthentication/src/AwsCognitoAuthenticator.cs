/*
 * Signs users in, resets passwords, and creates, confirms and deletes accounts in an AWS Cognito
 * user pool. It also sets up authenticator-app MFA and copies MFA flags and challenge tokens into
 * the local database. Each Cognito call builds a new client from the options and disposes it
 * afterwards. Chosen Cognito faults caused by user input or account state are rethrown as
 * validation exceptions tagged AUTH, COGNITO or TOTP, and the catch-all blocks wrap other failures
 * in an error-level TorraRixException. MFA setup goes through the stored session:
 * AssociateSoftwareTokenAsync returns a secret, EnableMFAAsync verifies a code with the session's
 * access token, and RespondToAuthChallengeAsync answers a sign-in TOTP challenge and stores the
 * new tokens.
 */
using Amazon;
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Security;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AuthenticationException = TorraRix.Error.TorraRixException;
using ValidationException = TorraRix.Error.TorraRixValidationException;

namespace TorraRix.Security.Authentication
{
    /// <summary>
    /// Authenticate with AWS Congito service.
    /// </summary>
    public class AwsCognitoAuthenticator : Authenticator, ITotpProvider
    {
        /// <summary>
        /// Supplies the pool id, app client id, region and keys for every request and client built
        /// below.
        /// </summary>
        public IAwsCognitoOptions AwsCognitoOptions { get; }

        public AwsCognitoAuthenticator(IAuthenticatorOptions options, IAwsCognitoOptions awsCognitoOptions) 
            : base(options)
        {
            // The options are checked when the authenticator is built, so a missing or invalid
            // setting fails here and not at the first Cognito call.
            AwsCognitoOptions = awsCognitoOptions ?? throw new ArgumentNullException(nameof(awsCognitoOptions), "AwsCognito options not defined.");
            AwsCognitoOptions.ValidateProperties();
        }

        protected override async Task<AuthResponse> AuthenticateUser(string username, string password)
        {
            try
            {
                using (AmazonCognitoIdentityProviderClient client = CreateAmazonCognitoIdentityProviderClient())
                {
                    AdminInitiateAuthRequest authAdminRequest = new AdminInitiateAuthRequest();
                    authAdminRequest.UserPoolId = AwsCognitoOptions.UserPoolId;
                    authAdminRequest.ClientId = AwsCognitoOptions.ClientId;
                    // The admin flow without SRP sends the plain username and password from the
                    // server, which is why the request carries the pool id and uses the admin
                    // call.
                    authAdminRequest.AuthFlow = AuthFlowType.ADMIN_NO_SRP_AUTH;
                    authAdminRequest.AuthParameters = new Dictionary<string, string>();
                    authAdminRequest.AuthParameters.Add("USERNAME", username);
                    authAdminRequest.AuthParameters.Add("PASSWORD", password);

                    var authResult = await client.AdminInitiateAuthAsync(authAdminRequest);
                    string session = authResult.Session;
                    // When Cognito answers with a challenge there is no authentication result, so
                    // the access token is null and only the session is set.
                    string accessToken = authResult.AuthenticationResult?.AccessToken;

                    // Only the two MFA challenges are mapped; any other challenge name, and no
                    // challenge at all, gives ChallengeType.None.
                    ChallengeType challengeType = authResult.ChallengeName switch
                    {
                        var name when name == ChallengeNameType.SOFTWARE_TOKEN_MFA => ChallengeType.SoftwareTokenMFA,
                        var name when name == ChallengeNameType.SMS_MFA => ChallengeType.SMS_MFA,
                        _ => ChallengeType.None
                    };

                    return new AuthResponse(session, accessToken, challengeType);
                }
            }
            catch (Exception e) when (e is NotAuthorizedException || e is UserNotFoundException 
                || e is UserNotConfirmedException || e is TooManyRequestsException 
                || e is PasswordResetRequiredException || e is MFAMethodNotFoundException
                || e is InvalidUserPoolConfigurationException || e is InvalidParameterException)
            {
                // These faults come from bad credentials, account state or throttling, so they
                // count as validation errors and not as system errors.
                throw new ValidationException(e.Message, e, "AUTH");
            }
            catch (Exception e)
            {
                // Any other failure, such as a network or configuration error, is wrapped at error
                // level with the original kept as inner exception.
                throw new AuthenticationException(e.Message, e, TorraRixExceptionLevel.Error);
            }
        }

        protected override async Task ResetPasswordUser(string username, string password)
        {
            try
            {
                using (AmazonCognitoIdentityProviderClient client = CreateAmazonCognitoIdentityProviderClient())
                {
                    AdminSetUserPasswordRequest adminSetUserPasswordRequest = new AdminSetUserPasswordRequest();
                    adminSetUserPasswordRequest.UserPoolId = AwsCognitoOptions.UserPoolId;
                    adminSetUserPasswordRequest.Username = username;
                    adminSetUserPasswordRequest.Password = password;
                    // Permanent means the user is not asked to change this password at the next
                    // sign-in.
                    adminSetUserPasswordRequest.Permanent = true;

                    await client.AdminSetUserPasswordAsync(adminSetUserPasswordRequest);
                }
            }
            catch (Exception e) when (e is UserNotFoundException || e is InvalidPasswordException || e is InvalidParameterException)
            {
                throw new ValidationException(e.Message, e, "COGNITO");
            }
            catch (Exception e)
            {
                throw new AuthenticationException(e.Message, e, TorraRixExceptionLevel.Error);
            }
        }

        public async Task CreateUser(string username, string password)
        {
            try
            {
                using (AmazonCognitoIdentityProviderClient client = CreateAmazonCognitoIdentityProviderClient())
                {
                    // Self sign-up needs only the app client id; the new user stays unconfirmed
                    // until ConfirmUser is called.
                    SignUpRequest signUpRequest = new SignUpRequest();
                    signUpRequest.ClientId = AwsCognitoOptions.ClientId;
                    signUpRequest.Password = password;
                    signUpRequest.Username = username;

                    // An existing username gives UsernameExistsException, which becomes the
                    // validation exception that EnsureUserExists looks for.
                    await client.SignUpAsync(signUpRequest);
                }
            }
            catch (Exception e) when (e is UsernameExistsException || e is InvalidPasswordException || e is InvalidParameterException)
            {
                throw new ValidationException(e.Message, e, "COGNITO");
            }
            catch (Exception e)
            {
                throw new AuthenticationException(e.Message, e, TorraRixExceptionLevel.Error);
            }
        }

        public async Task ConfirmUser(string username)
        {
            try
            {
                using (AmazonCognitoIdentityProviderClient client = CreateAmazonCognitoIdentityProviderClient())
                {
                    AdminConfirmSignUpRequest adminConfirmSignUpRequest = new AdminConfirmSignUpRequest();
                    adminConfirmSignUpRequest.UserPoolId = AwsCognitoOptions.UserPoolId;
                    adminConfirmSignUpRequest.Username = username;

                    // Confirms the account as admin, with no code sent to the user.
                    await client.AdminConfirmSignUpAsync(adminConfirmSignUpRequest);
                }
            }
            catch (Exception e) when (e is TooManyFailedAttemptsException || e is UserNotFoundException || e is InvalidParameterException)
            {
                throw new ValidationException(e.Message, e, "COGNITO");
            }
            catch (Exception e)
            {
                throw new AuthenticationException(e.Message, e, TorraRixExceptionLevel.Error);
            }
        }

        public async Task DeleteUser(string username)
        {
            try
            {
                using (AmazonCognitoIdentityProviderClient client = CreateAmazonCognitoIdentityProviderClient())
                {
                    AdminDeleteUserRequest adminDeleteUserRequest = new AdminDeleteUserRequest();
                    adminDeleteUserRequest.UserPoolId = AwsCognitoOptions.UserPoolId;
                    adminDeleteUserRequest.Username = username;

                    await client.AdminDeleteUserAsync(adminDeleteUserRequest);
                }
            }
            catch (UserNotFoundException e)
            {
                // Only a missing user counts as a validation error here; every other fault is
                // wrapped as a general error.
                throw new ValidationException(e.Message, e, "COGNITO");
            }
            catch (Exception e)
            {
                throw new AuthenticationException(e.Message, e, TorraRixExceptionLevel.Error);
            }
        }

        public async Task<string> AssociateSoftwareTokenAsync(ISessionBase session)
        {
            IUserBase user = await LoadSessionAsync(session);

            try
            {
                using (AmazonCognitoIdentityProviderClient client = CreateAmazonCognitoIdentityProviderClient())
                {
                    AssociateSoftwareTokenRequest associateSoftwareTokenRequest = new AssociateSoftwareTokenRequest();
                    // During a sign-in challenge the stored external session is sent. The access
                    // token is used only when there is no session, which is the case after a
                    // completed sign-in.
                    associateSoftwareTokenRequest.Session = user.SessionInfo.ExternalSession;
                    if (user.SessionInfo.ExternalSession == null)
                        associateSoftwareTokenRequest.AccessToken = user.SessionInfo.ExternalAccessToken;

                    var response = await client.AssociateSoftwareTokenAsync(associateSoftwareTokenRequest);

                    // The secret code is what the user enters into the authenticator app before
                    // calling EnableMFAAsync with a generated code.
                    return response.SecretCode;
                }
            }
            catch (AmazonCognitoIdentityProviderException e)
            {
                // Any Cognito fault, such as an expired session or a bad token, is reported as a
                // TOTP validation error.
                throw new ValidationException(e.Message, e, "TOTP");
            }
            catch (Exception e)
            {
                throw new AuthenticationException(e.Message, e, TorraRixExceptionLevel.Error);
            }
        }
        
        /// <summary>
        /// Checks the user's code, turns on authenticator-app MFA as the preferred method, then
        /// records the flag locally.
        /// </summary>
        public async Task EnableMFAAsync(ISessionBase session, string userCode)
        {

            IUserBase user = await LoadSessionAsync(session);
            
            try
            {
                using (AmazonCognitoIdentityProviderClient client = CreateAmazonCognitoIdentityProviderClient())
                {
                    // Uses the access token, so this needs a session that already completed
                    // sign-in. The service takes the preference only for a verified token.
                    VerifySoftwareTokenRequest verifyRequest = new VerifySoftwareTokenRequest();
                    verifyRequest.AccessToken = user.SessionInfo.ExternalAccessToken;
                    verifyRequest.UserCode = userCode;
                    await client.VerifySoftwareTokenAsync(verifyRequest);

                    AdminSetUserMFAPreferenceRequest setUserMfaPreferenceRequest = new AdminSetUserMFAPreferenceRequest();
                    setUserMfaPreferenceRequest.Username = session.Username;
                    setUserMfaPreferenceRequest.UserPoolId = AwsCognitoOptions.UserPoolId;
                    setUserMfaPreferenceRequest.SoftwareTokenMfaSettings = new SoftwareTokenMfaSettingsType
                    {
                        Enabled = true,
                        PreferredMfa = true
                    };
                    await client.AdminSetUserMFAPreferenceAsync(setUserMfaPreferenceRequest);

                    // The local flag is written only after both Cognito calls succeed, so a
                    // rejected code leaves both the pool and the database unchanged.
                    await SaveUserMFA(user.Username, true);
                }
            }
            catch (Amazon.CognitoIdentityProvider.AmazonCognitoIdentityProviderException e)
            {
                throw new ValidationException(e.Message, e, "TOTP");
            }
            catch (Exception e)
            {
                throw new AuthenticationException(e.Message, e, TorraRixExceptionLevel.Error);
            }
        }

        /// <summary>
        /// Turns off and unprefers authenticator-app MFA by username alone, then clears the local
        /// flag once Cognito accepts the change.
        /// </summary>
        public async Task DisableMFAAsync(string username)
        {
            try
            {
                using (AmazonCognitoIdentityProviderClient client = CreateAmazonCognitoIdentityProviderClient())
                {
                    AdminSetUserMFAPreferenceRequest setUserMfaPreferenceRequest = new AdminSetUserMFAPreferenceRequest();
                    setUserMfaPreferenceRequest.Username = username;
                    setUserMfaPreferenceRequest.UserPoolId = AwsCognitoOptions.UserPoolId;
                    setUserMfaPreferenceRequest.SoftwareTokenMfaSettings = new SoftwareTokenMfaSettingsType 
                    { 
                        Enabled = false, 
                        PreferredMfa = false 
                    };
                    await client.AdminSetUserMFAPreferenceAsync(setUserMfaPreferenceRequest);

                    await SaveUserMFA(username, false);
                }
            }
            catch (Amazon.CognitoIdentityProvider.AmazonCognitoIdentityProviderException e)
            {
                throw new ValidationException(e.Message, e, "TOTP");
            }
            catch (Exception e)
            {
                throw new AuthenticationException(e.Message, e, TorraRixExceptionLevel.Error);
            }
        }

        /// <summary>
        /// Answers a SOFTWARE_TOKEN_MFA challenge with the stored external session and the user's
        /// code, then returns the user loaded again from the session.
        /// </summary>
        public async Task<IUserBase> RespondToAuthChallengeAsync(ISessionBase session, string userCode)
        {
            IUserBase user = await LoadSessionAsync(session);

            try
            {
                using (AmazonCognitoIdentityProviderClient client = CreateAmazonCognitoIdentityProviderClient())
                {
                    AdminRespondToAuthChallengeRequest request = new AdminRespondToAuthChallengeRequest();
                    request.Session = user.SessionInfo.ExternalSession;
                    request.UserPoolId = AwsCognitoOptions.UserPoolId;
                    request.ClientId = AwsCognitoOptions.ClientId;
                    // The challenge name is fixed, so this path only handles software-token MFA
                    // and not SMS codes.
                    request.ChallengeName = ChallengeNameType.SOFTWARE_TOKEN_MFA;
                    request.ChallengeResponses = new Dictionary<string, string>()
                    {
                        { "USERNAME", session.Username }, 
                        { "SOFTWARE_TOKEN_MFA_CODE", userCode }
                    };
                    // The new tokens go onto the stored session, so later calls such as
                    // VerifySoftwareToken have the access token.
                    var response = await client.AdminRespondToAuthChallengeAsync(request);
                    await SaveSessionTokens(user.SessionId, response);
                }
            }
            catch (Amazon.CognitoIdentityProvider.AmazonCognitoIdentityProviderException e)
            {
                throw new ValidationException(e.Message, e, "TOTP");
            }
            catch (Exception e)
            {
                throw new AuthenticationException(e.Message, e, TorraRixExceptionLevel.Error);
            }

            // Returned only when the challenge call did not throw, loaded again with the new tokens.
            return await LoadSessionAsync(session);
        }

        /// <summary>
        /// Stores the session and access token of a challenge answer on the local session record.
        /// </summary>
        private async Task SaveSessionTokens(Guid sessionId, AdminRespondToAuthChallengeResponse response)
        {
            using (var context = CreateContext())
            {
                // First throws when no session row has this id; in RespondToAuthChallengeAsync
                // that lands in the general catch and becomes an error-level exception.
                var sess = context.UserSessions.First(i => i.Id == sessionId);
                sess.ExternalSession = response.Session;
                sess.ExternalAccessToken = response.AuthenticationResult?.AccessToken;
                // Cognito may answer with a further challenge and no tokens. In that case the
                // stored challenge type is kept, so the session still counts as unfinished.
                if (sess.ExternalAccessToken != null)
                    sess.ChallengeType = ChallengeType.None;
                await context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Signs the user up and confirms it unless the pool holds it already, then signs in for
        /// an access token and reads the user's sub.
        /// </summary>
        public override async Task<(string AccessToken, string UserSub)> EnsureUserExists(string username, string password,
            (string ReplyTo, string Firstname, string Lastname, bool Spoofed) profile)
        {
            try
            {
                // For a new username both steps run. For an existing one CreateUser throws at
                // once, so ConfirmUser is skipped.
                await CreateUser(username, password);
                await ConfirmUser(username);
            }
            catch (ValidationException e) when (e.InnerException is UsernameExistsException)
            {
            }
            // Sits outside the try, so sign-in faults propagate as AuthenticateUser wrapped them.
            // If sign-in returns a challenge, the returned access token is null.
            var auth = await AuthenticateUser(username, password);
            try
            {
                using (AmazonCognitoIdentityProviderClient client = CreateAmazonCognitoIdentityProviderClient())
                {
                    var u = await client.AdminGetUserAsync(new AdminGetUserRequest { UserPoolId = AwsCognitoOptions.UserPoolId, Username = username });
                    // Sub is null when the user has no sub attribute.
                    return (auth.ExternalAccessToken, u.UserAttributes.FirstOrDefault(a => a.Name == "sub")?.Value);
                }
            }
            catch (AmazonCognitoIdentityProviderException e)
            {
                throw new ValidationException(e.Message, e, "COGNITO");
            }
        }

        private async Task SaveUserMFA(string username, bool enabled)
        {
            using (var context = CreateContext())
            {
                // Usernames are compared after upper-casing both sides, so "Alice" and "ALICE"
                // match. When no local user is found, nothing is saved and no error is raised.
                var user = context.Users.FirstOrDefault(i => i.Username.ToUpper() == username.ToUpper());
                if (user != null)
                {
                    user.MFA = enabled;
                    context.Update(user);
                    await context.SaveChangesAsync();
                }
            }
        }

        private AmazonCognitoIdentityProviderClient CreateAmazonCognitoIdentityProviderClient()
        {
            // The region name, for example "eu-west-1", must be a system name that
            // RegionEndpoint.GetBySystemName accepts.
            return new AmazonCognitoIdentityProviderClient(AwsCognitoOptions.AccessKey, AwsCognitoOptions.SecretKey, RegionEndpoint.GetBySystemName(AwsCognitoOptions.Region));
        }
    }
}
