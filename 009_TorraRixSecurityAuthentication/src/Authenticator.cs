using TorraRix.Common;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Error;
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace TorraRix.Security.Authentication;

public record AuthRequest(string Username, string Password, string IpAddress = null, 
    string UserAgent = null) { }
public class ApiTokenAuthenticator : Authenticator
{
    public ApiTokenAuthenticator(IAuthenticatorOptions options) : base(options)
    {
    }

    public IGoogleAuthenticationOptions GoogleAuthenticationOptions { get; }

    /// <summary>
    /// Accepts any username and password and returns an empty external session and token with no
    /// challenge, so no credential is checked here.
    /// </summary>
    protected override Task<AuthResponse> AuthenticateUser(string username, string password)
    => Task.FromResult(new AuthResponse("", "", ChallengeType.None));
    /// <summary>
    /// Does nothing, so a password reset through this authenticator changes nothing.
    /// </summary>
    protected override Task ResetPasswordUser(string username, string password) =>
        Task.CompletedTask;
}
public abstract class Authenticator : IAuthenticator
{
    /// <summary>
    /// A null options throws. ValidateProperties runs before the connection provider is built, so
    /// invalid options fail at construction.
    /// </summary>
    public Authenticator(IAuthenticatorOptions options)
    {
        this.Options = options ?? throw new ArgumentNullException(nameof(options));
        options.ValidateProperties();
        ConnectionStringProvider = new ConnectionStringProvider(options.ConnectionString);
    }
    public IAuthenticatorOptions Options { get; }
    public AuthenticationType AuthenticationType => Options.AuthenticationType;

    public IConnectionStringProvider ConnectionStringProvider { get; }

    public int SessionTimeout => Options.SessionTimeout;
    public int ResetPasswordExpirationTimeout => Options.ResetPasswordExpirationTimeout;
    public int SignupTokenExpirationDays => Options.SignupTokenExpirationDays;
    /// <summary>
    /// Each call returns a new context, and the caller disposes it.
    /// </summary>
    private protected AuthenticatorDbContext CreateContext() => new(ConnectionStringProvider);
    public async Task<IUserBase> InitiateAuthAsync(AuthRequest request)
    {
        // The provider checks the credentials before the local lookup. A user who passes there but
        // is missing or deleted here still gets "Incorrect username or password."
        var authResult = await AuthenticateUser(request.Username, request.Password);
        using var context = CreateContext();
        // Find user
        var user = await context
            .Users
            .Include(t => t.Account)
            .FirstOrDefaultAsync(t =>
            !t.Deleted &&
            !t.Account.Deleted &&
            t.Username.ToUpper() == request.Username.ToUpper());
        if (user != null)
        {
            // check is active
            if (user.Status != UserStatus.Verified || !user.Account.Active)
                throw new TorraRixValidationException("Inactive user.", "INACTIVE_USER");
            // Only live sessions count: not terminated, not logged out and not expired. With the
            // default MaxUserSessionCount of 1, a second login fails until the first session ends
            // or expires.
            var activeSessionCount = context.UserSessions.Where(t => t.UserId == user.Id &&
            t.Terminate == false &&
            t.LogoutDateTime == null &&
            t.ExpirationTime > DateTime.UtcNow).Count();
            if (activeSessionCount >= Options.MaxUserSessionCount)
                throw new TorraRixValidationException("Active sessions maxed out.", "SESSION_MAXOUT");
            // Create session
            ISessionInfo sess = new InternalSessionInfo
            {
                LoginDateTime = DateTime.UtcNow,
                ExpirationDateTime = DateTime.UtcNow.AddMinutes(SessionTimeout),
                IpAddress = request.IpAddress ?? "",
                UserAgent = request.UserAgent ?? "",
                ChallengeType = authResult.ChallengeType,
                ExternalSession = authResult.ExternalSession,
                ExternalAccessToken = authResult.ExternalAccessToken
            };
            // CreateSession saves through its own context, so the session is stored apart from
            // this one.
            var userSession = await CreateSession(user, sess);

            return CreateUserInstance(userSession);
        }
        else throw new TorraRixValidationException("Incorrect username or password.", "AUTH");
    }
    /// <summary>
    /// Unlike InitiateAuthAsync, this never calls AuthenticateUser, so request.Password is ignored
    /// and only the user's state and the session limit are checked.
    /// </summary>
    public async Task<IUserBase> InitiateApiTokenAsync(AuthRequest request)
    {
        using var context = CreateContext();
        // Find user
        var user = await context
            .Users
            .Include(t => t.Account)
            .FirstOrDefaultAsync(t =>
            !t.Deleted &&
            !t.Account.Deleted &&
            t.Username.ToUpper() == request.Username.ToUpper());
        if (user != null)
        {
            // check is active
            if (user.Status != UserStatus.Verified || !user.Account.Active)
                throw new TorraRixValidationException("Inactive user.", "INACTIVE_USER");
            var activeSessionCount = context.UserSessions.Where(t => t.UserId == user.Id &&
            t.Terminate == false &&
            t.LogoutDateTime == null &&
            t.ExpirationTime > DateTime.UtcNow).Count();
            if (activeSessionCount >= Options.MaxUserSessionCount)
                throw new TorraRixValidationException("Active sessions maxed out.", "SESSION_MAXOUT");
            // Create session
            ISessionInfo sess = new InternalSessionInfo
            {
                LoginDateTime = DateTime.UtcNow,
                ExpirationDateTime = DateTime.UtcNow.AddMinutes(SessionTimeout),
                IpAddress = request.IpAddress ?? "",
                UserAgent = request.UserAgent ?? "",
                ChallengeType = ChallengeType.None,
                ExternalSession = "",
                ExternalAccessToken = ""
            };
            var userSession = await CreateSession(user, sess);

            return CreateUserInstance(userSession);
        }
        else throw new TorraRixValidationException("Incorrect username", "AUTH");
    }
    public async Task<IUserBase> LoadSessionAsync(ISessionBase session)
    {
        if (session != null) {
            using var context = CreateContext();
            var now = DateTime.UtcNow;
            // The username must match case-insensitively as well, so a session id presented with
            // another user's name is not found.
            var sess = await context.UserSessions
                .Include(t => t.User)
                .FirstOrDefaultAsync(t =>  t.Id == session.SessionId
                && t.ExpirationTime > now
                && t.LogoutDateTime == null
                && t.User.Deleted == false &&
                t.User.Account.Deleted == false &&
                t.User.Username.ToUpper() == session.Username.ToUpper());
            if (sess != null)
            {
                // Check is session is forcefully terminated and is user is dirty
                if (sess.Terminate || sess.User.Status != UserStatus.Verified || sess.User.Deleted)
                {
                    // A terminated session, or one whose user is no longer verified, is deleted
                    // and then falls through to the "Invalid session." error.
                    context.UserSessions.Remove(sess);
                    await context.SaveChangesAsync();
                }
                else
                {
                    // Refresh session if 10 minutes left
                    if ((sess.ExpirationTime - DateTime.UtcNow).TotalMinutes < 10)
                    {
                        sess.ExpirationTime = now.AddMinutes(SessionTimeout);
                        await context.SaveChangesAsync();
                    }
                    return CreateUserInstance(sess);
                }
            }
        }
        throw new TorraRixValidationException("Invalid session.", "SESSION");
    }
    /// <summary>
    /// Logout is a timestamp, not a delete. An expired session can still be logged out. An unknown
    /// or already logged-out session throws.
    /// </summary>
    public async Task KillSessionAsync(ISessionBase session)
    {
        if (session != null)
        {
            using var context = CreateContext();
            var sess = context.UserSessions.FirstOrDefault(t => t.Id == session.SessionId
            && t.LogoutDateTime == null
            && t.User.Username.ToUpper() == session.Username.ToUpper());
            if (sess != null)
            {
                sess.LogoutDateTime = DateTime.UtcNow;
                await context.SaveChangesAsync();
                return;
            }
        }
        throw new TorraRixValidationException("Invalid session.", "SESSION");
    }
    public async Task ResetPasswordAsync(string token, string password)
    {
        using var context = CreateContext();
        var now = DateTime.UtcNow;
        // Only the user's token and its expiry are checked here, not the user's status or whether
        // the user is deleted.
        var u = context
            .Users
            .FirstOrDefault(t => t.Token == token && now < t.TokenExpirationTime);
        if (u != null)
        {
            await ResetPasswordUser(u.Username, password);

            // The token is cleared only after the provider reset succeeds, which makes it
            // single-use. If ResetPasswordUser throws, the token stays valid.
            u.Token = null;
            u.TokenExpirationTime = null;
            await context.SaveChangesAsync();
        }
        else throw new TorraRixValidationException("Invalid or expired token.", "TOKEN");
    }
    public async Task ResetPasswordByIdAsync(Guid userId, string password, string currentPassword)
    {
        using var context = CreateContext();
        var u = context
            .Users
            .FirstOrDefault(t => t.Id == userId);
        if (u != null)
        {
            try
            {
                // Any exception from the provider is reported as a wrong current password.
                await AuthenticateUser(u.Username, currentPassword);
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException("Current password is wrong.", ex, "TOKEN");
            }
            await ResetPasswordUser(u.Username, password);
        }
        else throw new TorraRixValidationException("Invalid or expired token.", "TOKEN");
    }
    /// <summary>
    /// Returns null instead of throwing for an unknown, unverified or deleted user, or for an
    /// inactive account. With the default ResetPasswordExpirationTimeout, the token lasts 60
    /// minutes.
    /// </summary>
    public async Task<string> ForgotPasswordAsync(string username)
    {
        using var context = CreateContext();
        var now = DateTime.UtcNow;
        var u = context
            .Users
            .FirstOrDefault(t => t.Status == UserStatus.Verified 
            && t.Deleted == false 
            && t.Account.Active == true 
            && t.Account.Deleted == false 
            && t.Username.ToUpper() == username.ToUpper());
        if (u != null)
        {
            u.GenerateToken(now.AddMinutes(ResetPasswordExpirationTimeout));
            await context.SaveChangesAsync();
            return u.Token;
        }
        return null;
    }
    private async Task<UserSession> CreateSession(User user, ISessionInfo info)
    {
        using var context = CreateContext();
        var session = new UserSession
        {
            Id = Guid.NewGuid(),
            UserId = user.Id,
            Terminate = false,
            ExpirationTime = info.ExpirationDateTime,
            LoginDateTime = info.LoginDateTime,
            IpAddress = info.IpAddress,
            UserAgent = info.UserAgent,
            ChallengeType = info.ChallengeType,
            ExternalSession = info.ExternalSession,
            ExternalAccessToken = info.ExternalAccessToken
        };
        context.UserSessions.Add(session);
        await context.SaveChangesAsync();
        // The user, loaded by another context, is attached only after the save, so it stays out of
        // what Add tracks and saves. CreateUserInstance needs it set.
        session.User = user;
        return session;
    }
    private class InternalSessionInfo : ISessionInfo
    {
        public Guid Id { get; set; }
        public DateTime LoginDateTime { get; set; } = DateTime.UtcNow;
        public DateTime ExpirationDateTime { get; set; }
        public string IpAddress { get; set; } = "";
        public string UserAgent { get; set; } = "";
        public string Username { get; set; }
        public ChallengeType ChallengeType { get; set; }
        public string ExternalSession { get; set; }
        public string ExternalAccessToken { get; set; }
        public override string ToString() => $"Session: {Id} - Created: {LoginDateTime}";
    }
    IUserBase CreateUserInstance(UserSession session)
    {
        // session.User must be loaded. AuthenticationType in the result comes from the options,
        // not from the user.
        var u = session.User;
        InternalSessionInfo info = new()
        {
            Username = u.Username,
            Id = session.Id,
            LoginDateTime = session.LoginDateTime,
            ExpirationDateTime = session.ExpirationTime,
            IpAddress = session.IpAddress,
            UserAgent = session.UserAgent,
            ChallengeType = session.ChallengeType,
            ExternalSession = session.ExternalSession,
            ExternalAccessToken = session.ExternalAccessToken
        };

        return new InternalUser(u.Id, u.AccountId,
            u.UserType, 
            u.Username,
            u.Email,
            u.Firstname,
            u.Lastname,
            AuthenticationType.ToString(),
            info, 
            u.MFA,
            u.AuthProvider);
    }
    /// <summary>
    /// Without a user store of its own the provider holds the user once it accepts the password;
    /// the username is the user's id there.
    /// </summary>
    public virtual async Task<(string AccessToken, string UserSub)> EnsureUserExists(string username, string password,
        (string ReplyTo, string Firstname, string Lastname, bool Spoofed) profile)
    {
        // Throws whatever AuthenticateUser throws. The profile is not used here.
        var res = await AuthenticateUser(username, password);
        return (res.ExternalAccessToken, username);
    }
    protected abstract Task<AuthResponse> AuthenticateUser(string username, string password);
    protected abstract Task ResetPasswordUser(string username, string password);
}
public class AuthenticatorOptions : OptionBase, IAuthenticatorOptions
{
    public AuthenticatorOptions()
    {
    }
    public AuthenticatorOptions(Microsoft.Extensions.Configuration.IConfiguration config, string configSectionName, bool validate = false)
        : base(config, configSectionName, validate, true)
    {
    }
    [Required]
    public AuthenticationType AuthenticationType { get; set; } = AuthenticationType.Custom;
    /// <summary>
    /// In minutes. The upper bound of 57816000 minutes is 40150 days, about 110 years.
    /// </summary>
    [Range(1, 57816000)]
    public int SessionTimeout { get; set; } = 20;
    /// <summary>
    /// The default of 1 allows a single live session per user.
    /// </summary>
    [Range(1, 100)]
    public int MaxUserSessionCount { get; set; } = 1;
    /// <summary>
    /// In minutes. 43200 minutes is 30 days.
    /// </summary>
    [Range(1, 43200)]

    public int ResetPasswordExpirationTimeout { get; set; } = 60;
    [Range(1, 30)]
    public virtual int SignupTokenExpirationDays { get; set; } = 7;
    [Required]
    public string ConnectionString { get; set; }
}
