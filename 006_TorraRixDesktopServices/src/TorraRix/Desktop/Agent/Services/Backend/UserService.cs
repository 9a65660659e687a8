/*
 * Wraps the desktop backend's HTTP user endpoints on top of HttpClientServiceBase, turning each
 * call into a POST, GET, PUT or DELETE against a fixed path. The sign-up and Google calls take no
 * caller token: each first asks the injected authentication service for a request token, writes it
 * into the request model, then posts through PostAsync. The other calls take the caller's token
 * and hand it to SendAsync with the verb, path and body. User lookups deserialize into a private
 * struct and copy its fields into a UserModel, while the list queries build their query string by
 * hand.
 */
using System.Net.Http;
using System.Text.Json;
using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Servives;


namespace TorraRix.Desktop.Agent.Services.Backend
{
    public class UserService : HttpClientServiceBase, IUserService
    {
        /// <summary>
        /// Supplies the request token that the sign-up, confirmation, resend and Google calls
        /// attach before posting; it is set once in the constructor and never replaced.
        /// </summary>
        private IAuthenticationService _authenticationService { get; }

        public UserService(HttpClient httpClient, 
                           IAuthenticationService authenticationService)
            : base(httpClient)
        {
            _authenticationService = authenticationService;
        }

        /// <summary>
        /// Calls RequestToken and stores the result on the caller's request model before posting,
        /// so the model passed in is modified. Posting first would send it without the token. The
        /// same three steps repeat in the four methods below.
        /// </summary>
        public async Task SignUp(SignUpRequestModel request, CancellationToken cancellationToken = default)
        {
            string requestToken = await _authenticationService.RequestToken(cancellationToken);

            request.RequestToken = requestToken;

            await base.PostAsync("/api/desktop/signup", request, cancellationToken);
        }

        public async Task<bool> ConfirmSignUp(ConfirmSignUpRequestModel request, CancellationToken cancellationToken = default)
        {
            string requestToken = await _authenticationService.RequestToken(cancellationToken);

            request.RequestToken = requestToken;

            return await base.PostAsync<bool>("/api/desktop/confirm_signup", request, cancellationToken);
        }

        public async Task ResendConfirmationEmail(ResendConfirmationEmailRequestModel request, CancellationToken cancellationToken = default)
        {
            string requestToken = await _authenticationService.RequestToken(cancellationToken);

            request.RequestToken = requestToken;

            await base.PostAsync("/api/desktop/resend_confirmation_email", request, cancellationToken);
        }

        /// <summary>
        /// Returns the string the sign-in endpoint responds with. The request token is attached the
        /// same way as in SignUp.
        /// </summary>
        public async Task<string> GoogleLogin(GoogleAuthRequestModel request, CancellationToken cancellationToken = default)
        {
            string requestToken = await _authenticationService.RequestToken(cancellationToken);

            request.RequestToken = requestToken;

            return await base.PostAsync<string>("/api/desktop/google_signin", request, cancellationToken);
        }

        public async Task GoogleSignUp(GoogleAuthRequestModel request, CancellationToken cancellationToken = default)
        {
            string requestToken = await _authenticationService.RequestToken(cancellationToken);

            request.RequestToken = requestToken;

            await base.PostAsync("/api/desktop/google_signup", request, cancellationToken);
        }

        public async Task<UserModel> GetUser(string token, CancellationToken cancellationToken = default)
        {
            var result = await base.SendAsync<InternalUserModel>(HttpMethod.Get, "/api/user/userinfo", null, token, cancellationToken);
            // JWTToken is not read from the response but filled from the token the caller passed,
            // so the returned model carries the token that fetched it.
            return new UserModel()
            {
                AccountName     = result.AccountName,
                FirstName       = result.FirstName,
                LastName        = result.LastName,
                Username        = result.Username,
                UserType        = result.UserType,
                UserId          = result.UserId,
                JWTToken        = token,
                AccountId       = result.AccountId,
                Owner           = result.Owner,
                SubscriptionType = result.SubscriptionType,
                MFA              = result.MFA,
                AuthProvider    = result.AuthProvider,
                Migration       = result.Migration
            };
        }

        public async Task<UserModel> UpdateUser(string token, UpdateUserRequestModel updateUserRequest, CancellationToken cancellationToken = default)
        {
            var result = await base.SendAsync<InternalUserModel>(HttpMethod.Put, "/api/user/update_user", updateUserRequest, token, cancellationToken);

            // Copies only six fields, so unlike GetUser the returned model leaves JWTToken,
            // AccountId, Owner, SubscriptionType, MFA, AuthProvider and Migration at their
            // defaults.
            return new UserModel()
            {
                AccountName = result.AccountName,
                FirstName   = result.FirstName,
                LastName    = result.LastName,
                Username    = result.Username,
                UserType    = result.UserType,
                UserId      = result.UserId
            };
        }

        public async Task UpdateSubscription(string token, UpdateSubscriptionRequest updateSubscriptionTypeRequest, CancellationToken cancellationToken = default)
        {
            await base.SendAsync(HttpMethod.Put, "/api/user/update_subscription", updateSubscriptionTypeRequest, token, cancellationToken);
        }

        public async Task ResetPassword(string token, ResetPasswordRequestModel resetPasswordRequest, CancellationToken cancellationToken = default)
        {
            await base.SendAsync(HttpMethod.Post, "/api/user/reset_password", resetPasswordRequest, token, cancellationToken);
        }

        public async Task<DTOResDesktopObject<User>> GetAccountUsers(string token, int page, int pagesize, string sortfield, bool descending, string username, UserType userType, UserStatus userStatus, CancellationToken cancellationToken = default)
        {
            // Page, pagesize and both enums are always sent, the enums as their names through
            // interpolation, and the bool is lower-cased so True becomes true. For page 2,
            // pagesize 25, descending true, username "jo smith" and no sortfield the URL is
            // /api/user/get_all_users?page=2&pagesize=25&userType=…&userStatus=…&descending=true&username=jo%20smith.
            var queryParts = new List<string>
            {
                $"page={page}",
                $"pagesize={pagesize}",
                $"userType={userType}",
                $"userStatus={userStatus}",
                "descending=" + descending.ToString().ToLower()
            };

            // Add username if not null/empty
            if (!string.IsNullOrEmpty(username))
            {
                // EscapeDataString stops spaces, ampersands or equals signs in the name from
                // breaking the query; sortfield below gets the same treatment.
                queryParts.Add($"username={Uri.EscapeDataString(username)}");
            }

            // Add sortfield if not null/empty
            if (!string.IsNullOrEmpty(sortfield))
            {
                queryParts.Add($"sortfield={Uri.EscapeDataString(sortfield)}");
            }

            // Parts are joined in list order, so username comes before sortfield when both are
            // set.
            string queryString = string.Join("&", queryParts);
            string url = $"/api/user/get_all_users?{queryString}";

            // Await and return the result
            return await base.SendAsync<DTOResDesktopObject<User>>(HttpMethod.Get, url, null, token, cancellationToken);
        }

        /// <summary>
        /// Builds the same query as GetAccountUsers, differing only in the path and in
        /// deserializing UserWithDetailsDTO rows.
        /// </summary>
        public async Task<DTOResDesktopObject<UserWithDetailsDTO>> GetAccountUsersWithDetails(string token, int page, int pagesize, string sortfield, bool descending, string username, UserType userType, UserStatus userStatus, CancellationToken cancellationToken = default)
        {
            var queryParts = new List<string>
            {
                $"page={page}",
                $"pagesize={pagesize}",
                $"userType={userType}",
                $"userStatus={userStatus}",
                "descending=" + descending.ToString().ToLower()
            };

            // Add username if not null/empty
            if (!string.IsNullOrEmpty(username))
            {
                queryParts.Add($"username={Uri.EscapeDataString(username)}");
            }

            // Add sortfield if not null/empty
            if (!string.IsNullOrEmpty(sortfield))
            {
                queryParts.Add($"sortfield={Uri.EscapeDataString(sortfield)}");
            }

            string queryString = string.Join("&", queryParts);
            string url = $"/api/user/get_all_users_with_details?{queryString}";

            // Await and return the result
            return await base.SendAsync<DTOResDesktopObject<UserWithDetailsDTO>>(HttpMethod.Get, url, null, token, cancellationToken);
        }

        /// <summary>
        /// Sends the User entity as the body and returns the User the endpoint sends back.
        /// </summary>
        public async Task<User> InsertUser(string token, User user, CancellationToken cancellationToken = default)
        {
            return await base.SendAsync<User>(HttpMethod.Post, "/api/user/insert_user", user, token, cancellationToken);
        }

        /// <summary>
        /// This UpdateUser overload is picked by its User argument type. It targets edit_user and
        /// returns the User entity as sent back, rather than mapping into UserModel.
        /// </summary>
        public async Task<User> UpdateUser(string token, User user, CancellationToken cancellationToken = default)
        {
            return await base.SendAsync<User>(HttpMethod.Put, "/api/user/edit_user", user, token, cancellationToken);
        }

        public async Task DeleteUser(string token, Guid id, CancellationToken cancellationToken = default)
        {
            // The Guid is interpolated in its default hyphenated form, which holds only hex digits
            // and hyphens and needs no escaping.
            await base.SendAsync(HttpMethod.Delete, $"/api/user/delete_user?id={id}", null, token, cancellationToken);
        }

        public async Task ResendUserEmail(string token, User user, CancellationToken cancellationToken = default)
        {
            await base.SendAsync(HttpMethod.Post, $"/api/user/resend_user_email", user, token, cancellationToken);
        }


        public async Task SetMFAPreference(string token, MFAPreference mfaPreference, CancellationToken cancellationToken = default)
        {
            await base.SendAsync(HttpMethod.Post, $"/api/user/set_mfa", mfaPreference, token, cancellationToken);
        }

        /// <summary>
        /// Posts with no body and returns the string the endpoint responds with.
        /// </summary>
        public async Task <string>AssociateSoftwareTokenAsync(string token, CancellationToken cancellationToken = default)
        {
            return await base.SendAsync<string>(HttpMethod.Post, $"/api/user/generate_mfa_token", null, token, cancellationToken);
        }

        public async Task <PackageInquiry> PackageInquiry(string token, CancellationToken cancellationToken = default)
        {
            return await base.SendAsync<PackageInquiry>(HttpMethod.Get, $"/api/user/package_inquiry", null, token, cancellationToken);
        }

        /// <summary>
        /// Deserialization target for the userinfo and update_user responses. Being private, it
        /// never leaves this class and exists only to be copied into UserModel.
        /// </summary>
        private struct InternalUserModel
        {
            public string AccountName   { get; set; }
            public string FirstName     { get; init; }
            public string LastName      { get; init; }
            public string Username      { get; init; }
            public UserType UserType     { get; init; }
            public string UserId        { get; init; }
            public string AccountId     { get; init; }
            public bool Owner           { get; init; }
            public bool Migration       { get; set; }
            public AccountSubscriptionType SubscriptionType { get; init; }
            public bool MFA            { get; set; }

            public AuthProvider AuthProvider { get; set; }
        }
    }
}
