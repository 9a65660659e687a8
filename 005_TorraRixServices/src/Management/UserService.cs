/*
 * Manages users through their lifecycle: admin invitations, self-signup with a new owner account,
 * token confirmation, soft deletion, and two read-only reports. Invitations and self-signups both
 * leave a row in Created status with a time-limited token. UserSignup or ConfirmSignUp later finds
 * that token, marks the user Confirmed and clears it. Admin create and delete are gated by a role
 * matrix comparing the target's UserType with CurrentUser's. Identity-provider steps run through
 * Authenticator, and some run only when it is an AwsCognitoAuthenticator. Each write dispatches
 * its event after the data is saved.
 */
using TorraRix.Cloud;
using TorraRix.Data;
using TorraRix.DataAccess.Main;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Messaging;
using TorraRix.Security;
using TorraRix.Security.Authentication;
using TorraRix.Servives;
using TorraRix.Services.DTO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;

namespace TorraRix.Services.Management
{
    public partial class UserService : ServiceBase<User>, IUserService
    {
        /// <summary>
        /// Lists exactly the three events that the methods below pass to DispatchEvent.
        /// </summary>
        public override EventName[] EventNames => [EVENT_USER_ADMIN_SIGNUP, EVENT_USER_ADMIN_DELETE, EVENT_USER_SIGNUP];

        public static readonly EventName EVENT_USER_ADMIN_SIGNUP = ("user.admin.signup", "Create new user");
        public static readonly EventName EVENT_USER_ADMIN_DELETE = ("user.admin.delete", "Delete user");
        public static readonly EventName EVENT_USER_SIGNUP = ("user.signup", "User signup");

        private readonly IUserBillingService _userBillingService;

        /// <summary>
        /// Supplies the connection string provider to the base, the signup token lifetime in days,
        /// and provider-side user operations.
        /// </summary>
        public IAuthenticator Authenticator { get; }

        public UserService(IAuthenticator authenticator, IUserBillingService userBillingService)
            : this(authenticator, userBillingService, null)
        { }

        public UserService(IAuthenticator authenticator, IUserBillingService userBillingService, IUserProvider user) 
            : this(authenticator, userBillingService, user, null)
        { }

        /// <summary>
        /// Every constructor ends here, and the authenticator must be non-null because its
        /// ConnectionStringProvider is read before the body runs.
        /// </summary>
        public UserService(IAuthenticator authenticator, IUserBillingService userBillingService, IUserProvider user = null, ILoggerFactory? loggerFactory = null) 
            : base(authenticator.ConnectionStringProvider, user, loggerFactory)
        {
            Authenticator = authenticator;
            _userBillingService = userBillingService;
        }

        // The read and write defaults live on the service interfaces; these reach them from inside.
        DTOCollection<User> GetAll(Expression<Func<User, bool>> predicate) => ((IServiceBaseRead<User>)this).GetAll(predicate);
        void Insert(params User[] users) => ((IServiceBaseWrite<User>)this).Insert(users);
        void Update(params User[] users) => ((IServiceBaseWrite<User>)this).Update(users);

        public User GetSignupInfo(string token)
        {
            // Unknown tokens and expired tokens both yield null here, so both produce the same
            // validation error.
            var user = GetAll(t => t.Token == token && t.TokenExpirationTime > DateTime.UtcNow).Data.FirstOrDefault();

            if (user == null)
                throw new TorraRixValidationException("Invalid or expired token.", "TOKEN");

            return user;
        }

        public DTOCollection<UserReport> GetUserReport(DTOFilterOption options, Expression<Func<User, bool>>? predicate = null)
        {
            // A null filter becomes a match-all predicate.
            predicate ??= t => true;
            // For any day in a month, monthStart is that month's first day at midnight UTC, and
            // lastMonthStart is the previous month's first day, with January stepping back to
            // December of the prior year; the usage window includes its start and excludes its
            // end.
            var monthStart = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
            var lastMonthStart = monthStart.AddMonths(-1).Date;
            // The projection, including each user's summed TransferredSize for last month, is
            // applied while the context is still open inside the using block.
            using (var ctx = new MainContext(this, CurrentUser))
                return ctx.Users.Where(predicate).Select(user => new UserReport
                {
                    Id = user.Id,
                    Username = user.Username,
                    Firstname = user.Firstname,
                    Lastname = user.Lastname,
                    AccountName = user.Account.Name,
                    AccountId = user.AccountId,
                    Email = user.Email,
                    Deleted = user.Deleted,
                    Status = user.Status,
                    UserType = user.UserType,
                    CreateDate = user.CreateDate,
                    SignupDate = user.SignupDate,
                    Owner = user.Owner,
                    Migration = user.Migration,
                    LastMonthUsage = user.Transfers.AsQueryable()
                                            .Where(t => t.EndDate >= lastMonthStart && t.EndDate < monthStart)
                                            .Sum(t => t.TransferredSize)
                }).ToDTOCollection(options);
        }

        public async Task AdminUserSignup(User user)
        {
            // A null user and an empty username both fail here, because user?.Username is null for
            // a null user.
            if (string.IsNullOrEmpty(user?.Username))
                throw new ArgumentNullException("Username");

            // An Admin may create Admin, Owner, Collaborator, Editor, Viewer and BillingAdmin
            // users. An Owner may create only Collaborators. An Editor may create Editor, Viewer
            // and BillingAdmin users. Any other pairing is denied, for example an Owner creating a
            // Viewer.
            if ((user.UserType == UserType.Admin && CurrentUser.UserType == UserType.Admin) 
                || (user.UserType == UserType.Owner && CurrentUser.UserType == UserType.Admin)
                || (user.UserType == UserType.Collaborator && (CurrentUser.UserType == UserType.Admin || CurrentUser.UserType == UserType.Owner))
                || ((user.UserType == UserType.Editor || user.UserType == UserType.Viewer || user.UserType == UserType.BillingAdmin) 
                        && (CurrentUser.UserType == UserType.Admin || CurrentUser.UserType == UserType.Editor)))
            {
                using var repo = CreateRepository();
                // Usernames are compared case-insensitively, and only non-deleted rows count, so a
                // soft-deleted username can be invited again. The cast assumes CreateRepository
                // returns a GenericRepository<User>.
                if (await ((GenericRepository<User>)repo).Set().AnyAsync(t => t.Username.ToUpper() == user.Username.ToUpper() && !t.Deleted))
                    throw new TorraRixValidationException("This email is already in use. Please use another.", "DUPLICATE");

                user.CreateDate = DateTime.UtcNow;                
                user.Status = UserStatus.Created;
                // The invitee starts in Created status with a token that UserSignup later consumes
                // within SignupTokenExpirationDays.
                user.GenerateToken(DateTime.UtcNow.AddDays(Authenticator.SignupTokenExpirationDays));

                Insert(user);

                DispatchEvent(EVENT_USER_ADMIN_SIGNUP, user);
            }
            else
                throw new TorraRixSecurityException("Access denied!", "SECURITY");

        }

        public async Task AdminUserDelete(User user)
        {
            // An Admin may delete Owner, Collaborator, Editor, Viewer and BillingAdmin users, but
            // not another Admin. An Owner may delete Collaborator, Editor, Viewer and BillingAdmin
            // users. An Editor may delete Editor, Viewer and BillingAdmin users.
            if ((user.UserType == UserType.Owner && CurrentUser.UserType == UserType.Admin)
                || (user.UserType == UserType.Collaborator && (CurrentUser.UserType == UserType.Admin || CurrentUser.UserType == UserType.Owner))
                || ((user.UserType == UserType.Editor || user.UserType == UserType.Viewer || user.UserType == UserType.BillingAdmin)
                        && (CurrentUser.UserType == UserType.Admin || CurrentUser.UserType == UserType.Owner || CurrentUser.UserType == UserType.Editor)))
            {
                // Delete from AWS Cognito if auth provider supports it
                if (Authenticator is AwsCognitoAuthenticator cognitoAuth)
                {
                    // Only TorraRixValidationException is caught here, so any other provider
                    // failure propagates and the local delete below does not happen.
                    try
                    {
                        await cognitoAuth.DeleteUser(user.Username);
                    }
                    catch (TorraRixValidationException ex)
                    {
                        // Log error but continue with soft delete
                        Logger.LogError(ex, "Failed to delete user from AWS Cognito");
                    }
                }

                // Soft delete locally
                user.Deleted = true;
                // The row is kept and flagged rather than removed, which is why duplicate checks
                // filter on Deleted.
                Update(user);

                DispatchEvent(EVENT_USER_ADMIN_DELETE, user);
            }
            else
                throw new TorraRixSecurityException("Access denied!", "SECURITY");
        }

        public async Task UserSignup(User user, string password)
        {
            // Only the caller's Token is used to find the invited row; its name and email fields
            // are copied over below.
            var dbUser = GetAll(t => t.Token == user.Token && t.TokenExpirationTime > DateTime.UtcNow).Data.FirstOrDefault();

            if (dbUser == null)
                throw new TorraRixValidationException("Invalid token!", "TOKEN");
            
            var authenticator = Authenticator;
            if (authenticator is AwsCognitoAuthenticator cognitoAuth)
            {
                // These provider calls run before the local update, so if either throws, the row
                // is unchanged and the token stays usable until it expires.
                await cognitoAuth.CreateUser(dbUser.Username, password);
                await cognitoAuth.ConfirmUser(dbUser.Username);
            }

            dbUser.SignupDate = DateTime.UtcNow;
            dbUser.Status = UserStatus.Confirmed;
            // Clears any earlier soft-delete flag on the invited row.
            dbUser.Deleted = false;            
            dbUser.Email = user.Email;
            dbUser.Firstname = user.Firstname;
            dbUser.Lastname = user.Lastname;
            // Clearing the token and its expiry makes the invitation single-use, because the
            // lookup above requires a matching unexpired token.
            dbUser.Token = null;
            dbUser.TokenExpirationTime = null;

            Update(dbUser);

            DispatchEvent(EVENT_USER_SIGNUP, dbUser);
        }

        public async Task<string> SignUp(string name, string email, string password, bool active = false, AuthProvider authProvider = default)
        {
            // Split name into first and last name
            var nameParts = name.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            // "Ann Lee Smith" splits into "Ann" and "Lee Smith". "Ann" alone gives "Ann" for both
            // names. A name with no non-space characters leaves nameParts empty, so the raw name
            // is used for both.
            var firstname = nameParts.Length > 0 ? nameParts[0] : name;
            var lastname = nameParts.Length > 1 ? nameParts[1] : firstname;

            // Check if user already exists
            using var ctx = new MainContext(this, CurrentUser);
            // Rows still in Created status do not block a new signup, so an unfinished signup can
            // be started again.
            var existingUser = await ctx.Users.FirstOrDefaultAsync(t => t.Username.ToUpper() == email.ToUpper() && t.Status != UserStatus.Created);

            if (existingUser != null)
                throw new TorraRixValidationException("User with this email already exists.", "ERROR");

            // Create new user model
            var newUser = new User
            {                
                Username = email, // Using email as username
                Email = email,
                Firstname = firstname,
                Lastname = lastname,
                CreateDate = DateTime.UtcNow,
                UserType = UserType.Owner, // Will be set during onboarding
                Status = UserStatus.Created,
                SignupDate = null
            };

            // The provider returns an access token and a subject id, and the subject id is stored
            // as ProviderUserId.
            var (accessToken, userSub) = await Authenticator.EnsureUserExists(newUser.Username, password, (ReplyTo: newUser.Email, Firstname: firstname, Lastname: lastname, Spoofed: false));

            // A null from the provider for either value aborts before any local row is written.
            if (userSub == null || accessToken == null)
                throw new TorraRixValidationException("Provider account creation failed!", "ERROR");

            newUser.ProviderUserId = userSub.ToString();

            // The new owner gets an account of its own, inactive unless asked otherwise, which
            // ConfirmSignUp activates.
            var account = new Account { Name = name, Active = active, CreateDate = DateTime.UtcNow, SkipBillingDate = DateTime.UtcNow };
            ctx.Accounts.Add(account);
            // The account is saved first so the generated Id can be assigned to the user. A later
            // failure in Insert therefore leaves the account row in place.
            await ctx.SaveChangesAsync();
            newUser.AccountId = account.Id;
            // Uses the same token generation as AdminUserSignup, written here as a static call.
            UserExtensions.GenerateToken(newUser, DateTime.UtcNow.AddDays(Authenticator.SignupTokenExpirationDays));

            Insert(newUser);

            DispatchEvent(EVENT_USER_SIGNUP, newUser);

            // The caller receives the token that ConfirmSignUp expects.
            return newUser.Token;
        }

        public async Task<User?> ConfirmSignUp(string token)
        {
            using var ctx = new MainContext(this, CurrentUser);
            // The account is loaded with the user so that the activation below can change it.
            var user = await ctx.Users.Include(t => t.Account).FirstOrDefaultAsync(u => u.Token == token && u.TokenExpirationTime > DateTime.UtcNow);

            // An unknown or expired token returns null instead of throwing, unlike GetSignupInfo.
            if (user != null)
            {
                user.SignupDate = DateTime.UtcNow;
                user.Status = UserStatus.Confirmed;                
                user.Token = null;
                user.TokenExpirationTime = null;

                // Activate the account
                user.Account.Active = true;
                
                // One save writes both the user's confirmation and the account's activation.
                await ctx.SaveChangesAsync();
            }

            return user;
        }

        public async Task<string?> ExtendToken(string email)
        {
            using var ctx = new MainContext(this, CurrentUser);
            // Only users still in Created status qualify, matched by email case-insensitively.
            var user = await ctx.Users.FirstOrDefaultAsync(t => t.Email.ToUpper() == email.ToUpper() && t.Status == UserStatus.Created);

            if (user != null)
            {
                // The expiry is reset to one hour from now, whatever it was before, and the
                // existing token is returned unchanged.
                user.TokenExpirationTime = DateTime.UtcNow.AddHours(1);
                await ctx.SaveChangesAsync();
                return user.Token;
            }
            else
                return null;
        }

        public async Task<User> GetUserIncludeAccount(Guid id)
        {
            using var ctx = new MainContext(this, CurrentUser);
            // Yields null when no user has the given id.
            return await ctx.Users.Include(t => t.Account).FirstOrDefaultAsync(t => t.Id == id);
        }

        public DTOCollection<UserWithDetailsDTO> GetAllUsersWithDetails(Expression<Func<User, bool>> predicate, DTOFilterOption option)
        {
            using var repository = CreateRepository();
            // Paging is applied first, so groups, projects and drives below are loaded only for
            // users on the current page.
            var data = repository.GetAll(predicate).ToDTOCollection(option);
            var userIds = data.Data.Select(u => u.Id).ToList();

            // An empty page, for example one past the end, returns early but still reports the
            // full filtered total.
            if (userIds.Count == 0)
                return DTOCollection<UserWithDetailsDTO>.FromPrePaginated([], data.Total, option);

            using var context = new MainContext(this, CurrentUser);

            // Memberships in deleted groups are skipped, and groups are ordered by name
            // descending. Indexing a lookup with an absent key yields an empty sequence, so users
            // without groups get an empty array.
            var groupsLookup = context.UserUserGroups
                .Join(context.UserGroups,
                    uug => uug.UserGroupId,
                    ug => ug.Id,
                    (uug, ug) => new { uug, ug })
                .Where(x => userIds.Contains(x.uug.UserId) && !x.ug.Deleted)
                .OrderByDescending(x => x.ug.Name)
                .Select(x => new { x.uug.UserId, x.uug, x.ug })
                .ToList()
                .ToLookup(x => x.UserId, x => (x.uug, x.ug));

            // Permissions on deleted projects are skipped, and the rest are ordered by project
            // name ascending.
            var projectsLookup = context.UserProjectPermissions
                .Join(context.Projects,
                    upp => upp.ProjectId,
                    p => p.Id,
                    (upp, p) => new { upp, p })
                .Where(x => userIds.Contains(x.upp.UserId) && !x.p.Deleted)
                .OrderBy(x => x.p.Name)
                .Select(x => new { x.upp.UserId, x.upp, x.p })
                .ToList()
                .ToLookup(x => x.UserId, x => (x.upp, x.p));

            // Permissions on deleted shared drives are skipped, and the rest are ordered by drive
            // name ascending.
            var drivesLookup = context.UserSharedCloudDrivePermissions
                .Join(context.SharedCloudDrives,
                    uscdp => uscdp.SharedCloudDriveId,
                    scd => scd.Id,
                    (uscdp, scd) => new { uscdp, scd })
                .Where(x => userIds.Contains(x.uscdp.UserId) && !x.scd.Deleted)
                .OrderBy(x => x.scd.Name)
                .Select(x => new { x.uscdp.UserId, x.uscdp, x.scd })
                .ToList()
                .ToLookup(x => x.UserId, x => (x.uscdp, x.scd));

            // The page is passed through as already paginated, together with data.Total, so the
            // total reflects all matching users and not just this page.
            return DTOCollection<UserWithDetailsDTO>.FromPrePaginated(data.Data.Select(u => new UserWithDetailsDTO
            {
                Id = u.Id,
                Email = u.Email,
                Username = u.Username,
                Firstname = u.Firstname,
                Lastname = u.Lastname,
                UserType = u.UserType,
                Status = u.Status,
                Groups = [.. groupsLookup[u.Id].Select(g => new UserUserGroupDTO { UserGroup = g.ug, UserUserGroup = g.uug })],
                ProjectsData = [.. projectsLookup[u.Id].Select(p => new UserProjectPermissionDTO { Project = p.p, Permission = p.upp })],
                DrivesData = [.. drivesLookup[u.Id].Select(d => new UserSharedCloudDrivePermissionDTO { SharedClouDrive = d.scd, Permission = d.uscdp })]
            }).ToArray(), data.Total, option);
        }
    }
}
