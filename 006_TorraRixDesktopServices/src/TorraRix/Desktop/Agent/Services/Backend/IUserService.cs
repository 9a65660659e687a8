/*
 * User account calls: sign-up and confirmation, Google login and sign-up, profile and password,
 * account user management, and subscription and MFA settings. The sign-up and Google calls take
 * only a request model; every other call takes a token first.
 */
using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;

namespace TorraRix.Desktop.Agent.Services.Backend;

public interface IUserService
{
    Task SignUp(SignUpRequestModel signUpRequest, CancellationToken cancellationToken = default);
    Task<bool> ConfirmSignUp(ConfirmSignUpRequestModel confirmSignUpRequest, CancellationToken cancellationToken = default);
    Task ResendConfirmationEmail(ResendConfirmationEmailRequestModel resendConfirmationEmailRequest, CancellationToken cancellationToken = default);
    /// <summary>
    /// GoogleLogin returns a string, while GoogleSignUp returns nothing.
    /// </summary>
    Task<string> GoogleLogin(GoogleAuthRequestModel googleAuthRequest, CancellationToken cancellationToken = default);
    Task GoogleSignUp(GoogleAuthRequestModel googleAuthRequest, CancellationToken cancellationToken = default);
    Task<UserModel> GetUser(string token, CancellationToken cancellationToken = default);
    /// <summary>
    /// UpdateUser is overloaded on the type of its second parameter. A bare null there is ambiguous
    /// and does not compile, so cast it to the intended type.
    /// </summary>
    Task<UserModel> UpdateUser(string token, UpdateUserRequestModel updateUserRequest, CancellationToken cancellationToken = default);
    Task ResetPassword(string token, ResetPasswordRequestModel resetPasswordRequest, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both account-user queries share the same paging, sorting and filter parameters and wrap
    /// their results in DTOResDesktopObject. The details variant adds groups, projects and drives
    /// for each user.
    /// </summary>
    Task<DTOResDesktopObject<User>> GetAccountUsers(string token, int page, int pagesize, string? sortfield, bool descending, string? username, UserType userType, UserStatus userStatus, CancellationToken cancellationToken = default);
    Task<DTOResDesktopObject<UserWithDetailsDTO>> GetAccountUsersWithDetails(string token, int page, int pagesize, string? sortfield, bool descending, string? username, UserType userType, UserStatus userStatus, CancellationToken cancellationToken = default);
    /// <summary>
    /// InsertUser and the User overload of UpdateUser return a User entity, while the request-model
    /// overload returns a UserModel.
    /// </summary>
    Task<User> InsertUser(string token, User user, CancellationToken cancellationToken = default);
    Task<User> UpdateUser(string token, User user, CancellationToken cancellationToken = default);
    Task DeleteUser(string token, Guid id, CancellationToken cancellationToken = default);
    Task ResendUserEmail(string token, User user, CancellationToken cancellationToken = default);
    Task UpdateSubscription(string token, UpdateSubscriptionRequest updateSubscriptionTypeRequest, CancellationToken cancellationToken = default);
    Task SetMFAPreference(string token, MFAPreference mfaPreference, CancellationToken cancellationToken = default);
    Task<string> AssociateSoftwareTokenAsync(string token, CancellationToken cancellationToken = default);
    Task<PackageInquiry> PackageInquiry(string token, CancellationToken cancellationToken = default);
}
