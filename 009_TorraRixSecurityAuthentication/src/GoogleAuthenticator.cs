using TorraRix.Entities;
using TorraRix.Error;
using Google.Apis.Auth;

namespace TorraRix.Security.Authentication
{
    /// <summary>
    /// Google Authenticator
    /// </summary>
    /// <seealso cref="TorraRix.Security.Authentication.Authenticator" />
    public class GoogleAuthenticator : Authenticator
    {
        #region Properties
        /// <summary>
        /// Gets the google authentication options.
        /// </summary>
        /// <value>
        /// The google authentication options.
        /// </value>
        public IGoogleAuthenticationOptions GoogleAuthenticationOptions { get; }
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="GoogleAuthenticator"/> class.
        /// </summary>
        /// <param name="options">The options.</param>
        /// <param name="googleAuthenticationOptions">The google authentication options.</param>
        /// <exception cref="System.ArgumentNullException">googleAuthenticationOptions - Google authentication options not defined.</exception>
        public GoogleAuthenticator(
            IAuthenticatorOptions options,
            IGoogleAuthenticationOptions googleAuthenticationOptions
        ) : base(options)


        {
            GoogleAuthenticationOptions = googleAuthenticationOptions ?? throw new ArgumentNullException(nameof(googleAuthenticationOptions), "Google authentication options not defined.");
            // Options are validated at construction, so a missing ClientId or ClientSecret fails
            // at startup rather than on the first sign-in.
            GoogleAuthenticationOptions.ValidateProperties();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Authenticates the user.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        protected override Task<AuthResponse> AuthenticateUser(string username, string password)
        {
            // Google sign-in goes only through identity tokens; the username/password path returns
            // an empty response with an unknown challenge.
            return Task.FromResult(new AuthResponse("", "", ChallengeType.Unknown));
        }
        /// <summary>
        /// Resets the password user.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        protected override Task ResetPasswordUser(string username, string password)
        {
            return Task.CompletedTask;
        }


        /// <summary>
        /// Authenticates the specified identifier token.
        /// </summary>
        /// <param name="idToken">The identifier token.</param>
        /// <returns></returns>
        /// <exception cref="TorraRixValidationException">Google authentication failed.</exception>
        public async Task<GoogleAuthenticationResponse> Authenticate(string idToken, CancellationToken cancellationToken = default)
        {
            try
            {
                var validationSettings = new GoogleJsonWebSignature.ValidationSettings
                {
                    Audience = [GoogleAuthenticationOptions.ClientId]
                };
                // Validation checks the signature against Google's keys, the expiry and issuer,
                // and requires the token's audience to be this application's ClientId, so a token
                // issued to another client is rejected.
                var ticket = await GoogleJsonWebSignature.ValidateAsync(idToken, validationSettings);

                // Cancellation is checked only after validation finishes because ValidateAsync
                // here takes no token; a cancelled request still pays for the validation.
                cancellationToken.ThrowIfCancellationRequested();

                return new GoogleAuthenticationResponse()
                {
                    Name = ticket.Name,
                    Email = ticket.Email
                };
            }
            catch (Exception ex)
            {
                // Expired, forged or wrongly addressed tokens all surface as the same validation
                // exception with the "AUTH" code.
                throw new TorraRixValidationException("Google authentication failed.", ex, "AUTH");
            }
        }
        #endregion
    }

    /// <summary>
    /// Google Authentication Response.
    /// </summary>
    /// <param name="Name">The name.</param>
    /// <param name="Email">The email.</param>
    public record struct GoogleAuthenticationResponse(string Name, string Email);

}
