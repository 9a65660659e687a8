/*
 * User contract that joins the read and write bases with IUserProvider. It adds admin signup and
 * delete, password and token-based signup flows, user reports and detail queries. It also exposes
 * the authenticator it uses.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Security;
using TorraRix.Security.Authentication;
using TorraRix.Services.DTO;
using TorraRix.Servives;

namespace TorraRix.Services.Management
{
    public interface IUserService : IServiceBaseRead<User>, IUserProvider, IServiceBaseWrite<User>
    {
        /// <summary>
        /// Read-only access to the IAuthenticator behind this service.
        /// </summary>
        IAuthenticator Authenticator { get; }
        Task AdminUserSignup(User user);
        Task AdminUserDelete(User user);
        Task UserSignup(User user, string password);
        User GetSignupInfo(string token);
        DTOCollection<UserReport> GetUserReport(DTOFilterOption options, Expression<Func<User, bool>> predicate = null);
        /// <summary>
        /// Returns a string. New users default to inactive with AuthProvider.None unless the caller
        /// passes other values.
        /// </summary>
        Task<string> SignUp(string name, string email, string password, bool active = false, AuthProvider authProvider=AuthProvider.None);
        /// <summary>
        /// Takes the token string and resolves it to a User asynchronously.
        /// </summary>
        Task<User> ConfirmSignUp(string token);
        /// <summary>
        /// Keyed by email and returns a new string asynchronously.
        /// </summary>
        Task<string> ExtendToken(string email);
        Task<User> GetUserIncludeAccount(Guid id);
        DTOCollection<UserWithDetailsDTO> GetAllUsersWithDetails(Expression<Func<User, bool>> predicate, DTOFilterOption option);
    }
}
