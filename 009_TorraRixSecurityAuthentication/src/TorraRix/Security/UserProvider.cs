/*
 * Models an authenticated user as its own principal and identity, decides access from
 * UserAuthorizeAttribute flags, and exposes the current user for each HTTP request. CheckAccess
 * tests the user's type bits against the flags found on a type, or failing that on one of its
 * interfaces, and then on the method. SetCurrentUser stores the user in HttpContext.Items under a
 * fixed key, and the UserProvider constructor reads it back once. So SetCurrentUser must run
 * earlier in the request than the provider is built. The static Default and SysAdmin providers
 * wrap a built-in user that acts as its own session.
 */
using TorraRix.Common;
using TorraRix.Common.Proxy;
using TorraRix.Entities;
using TorraRix.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using System;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text.Json.Serialization;

namespace TorraRix.Security;

public interface ISessionInfo : ISessionBase, IExternalSessionInfo {
    /// <summary>
    /// The base session id is the same value as Id.
    /// </summary>
    System.Guid ISessionBase.SessionId => Id;
    Guid Id { get; }
    DateTime LoginDateTime { get; }
    DateTime ExpirationDateTime { get; }
    string IpAddress { get; }
    string UserAgent { get; }
}
[AttributeUsage(
    System.AttributeTargets.Class | 
    System.AttributeTargets.Method | 
    System.AttributeTargets.Property |
    System.AttributeTargets.Interface)]
public class UserAuthorizeAttribute(UserType type) : Attribute
{
    public UserType UserType { get; } = type;
}

public interface IUserBase : ISessionBase, ISecurityProfile, IPrincipal, IIdentity, IJsonSerializable
{
    [JsonIgnore]
    IIdentity IPrincipal.Identity => this;
    [JsonIgnore]
    bool IIdentity.IsAuthenticated => true;
    [JsonIgnore]
    string IIdentity.Name => Username;
    /// <summary>
    /// This joins first and last name with a space, while IIdentity.Name returns Username, so the
    /// two Name values differ.
    /// </summary>
    public sealed string Name => Firstname + " " + Lastname;
    public Guid RuntimeId { get; }
    public Guid AccountId { get; }
    [JsonIgnore]
    public ISessionInfo SessionInfo { get; }
    public string Firstname { get; }
    public string Lastname { get; }
    public string Email { get; }
    public bool MFA { get; }
    public AuthProvider AuthProvider { get; }
    public UserType UserType { get; }
    public bool CheckAccess(System.Reflection.TypeInfo type, System.Reflection.MethodInfo method)
        => UserExtensions.CheckAccess(this, type, method);
    /// <summary>
    /// The role string is ignored; only a SysAdmin user is in any role.
    /// </summary>
    bool IPrincipal.IsInRole(string role) => this.UserType == UserType.SysAdmin;
}

internal class InternalUser : IUserBase
{
    public InternalUser(
            Guid id,
            Guid accountId,
            UserType userType,
            string username,
            string email,
            string firstname,
            string lastname,
            string authenticationType,
            ISessionInfo sessionInfo,
            bool mfa,
            AuthProvider authProvider = default)
    {
        UserId = id;
        // RuntimeId is new for every instance, so two objects for the same user have different
        // RuntimeIds.
        RuntimeId = Guid.NewGuid();
        AccountId = accountId;
        SessionInfo = sessionInfo;
        Firstname = firstname;
        Lastname = lastname;
        Username = username;
        Email = email;
        MFA = mfa;
        UserType = userType;
        AuthenticationType = authenticationType;
        AuthProvider = authProvider;
    }
    public Guid UserId { get; protected set; }
    public Guid RuntimeId { get; protected set; }
    public Guid AccountId { get; protected set; }
    /// <summary>
    /// Without session info this yields Guid.Empty.
    /// </summary>
    public Guid SessionId => SessionInfo?.Id ?? default;
    public string Firstname { get; protected set; }
    public string Lastname { get; protected set; }
    public string Email { get; protected set; }
    public UserType UserType { get; protected set; }

    public string Username { get; protected set; }
    public string AuthenticationType { get; protected set; }

    public ISessionInfo SessionInfo { get; protected set; }
    public bool MFA { get; protected set; }
    public AuthProvider AuthProvider { get; protected set; }
    public override string ToString() => $"{Username} - {UserType}";
}
public static class UserExtensions {

    /// <summary>
    /// SysAdmin and methods marked AllowAnonymous pass before any attribute is read.
    /// </summary>
    public static bool CheckAccess(this IUserBase user, System.Reflection.TypeInfo type, System.Reflection.MethodInfo method) {
        if (user.UserType == UserType.SysAdmin) return true;

        var allowAnonymous = method.GetCustomAttributes<Microsoft.AspNetCore.Authorization.AllowAnonymousAttribute>();
        if (allowAnonymous.Any()) return true;

        // The class attribute wins; interfaces are searched only when it is absent or zero.
        var requiredUserTypes = type.GetCustomAttribute<UserAuthorizeAttribute>(true)?.UserType ?? 0;
        if (requiredUserTypes == 0)
            requiredUserTypes = type.ImplementedInterfaces.Select(t => t.GetCustomAttribute<UserAuthorizeAttribute>(true)?.UserType).FirstOrDefault(t => t != null) ?? 0;

        // The user's bits must be a subset of the required bits. With user 0b010 and required
        // 0b011, 0b010 & 0b011 gives 0b010 and passes. With required 0b001 the result is 0, which
        // fails. When no attribute is found, required is 0, so every non-zero user type fails
        // here.
        if ((user.UserType & requiredUserTypes) != user.UserType) return false;

        var methodAuthorize = method.GetCustomAttribute<UserAuthorizeAttribute>();
        // A method attribute can only narrow access further; it cannot widen what the type allows.
        if (methodAuthorize != null && (user.UserType & methodAuthorize.UserType) != user.UserType) return false;

        return true;
    }
    public static void GenerateToken(this User user, DateTime expirationTime)
    {
        // The token is the Base64 of a hash of a fresh random GUID string; its expiry is stored
        // next to it.
        user.Token = new HashCryptography()
            .Hash(Guid
                .NewGuid()
                .ToString())
            .ToBase64String();
        user.TokenExpirationTime = expirationTime;
    }
}
public interface IUserProvider : ISecurityProvider
{
    [JsonIgnore][NotInterceptable]
    IUserBase CurrentUser { get; }

    [JsonIgnore][NotInterceptable]
    ISecurityProfile ISecurityProvider.SecurityProfile => CurrentUser;
}
public sealed class UserProvider : IUserProvider
{
    public const string UserProviderKey = "__CURRENT_USER__";

    private UserProvider(IUserBase user)
    {
        CurrentUser = user;
    }
    /// <summary>
    /// The user is captured once; a null accessor or context leaves CurrentUser null.
    /// </summary>
    public UserProvider(IHttpContextAccessor httpContextAccessor)
    {
        CurrentUser = GetCurrentUser(httpContextAccessor?.HttpContext);
    }
    internal static void SetCurrentUser(IUserBase user, HttpContext httpContext)
    {
        // Without an HTTP context the user is not stored anywhere.
        if (httpContext != null)
        {
            httpContext.Items[UserProviderKey] = user;
        }
    }
    internal static IUserBase GetCurrentUser(HttpContext httpContext)
    {
        // An entry under the key that is not an IUserBase yields null.
        return httpContext?.Items[UserProviderKey] as IUserBase;
    }

    /// <summary>
    /// Wraps a built-in user with type 0 and username "[NONE]".
    /// </summary>
    public static IUserProvider Default { get; } =
        new UserProvider(new InternalUserBase(0));
    public static IUserProvider SysAdmin { get; } = 
        new UserProvider(new InternalUserBase(UserType.SysAdmin));
    [NotInterceptable][JsonIgnore]
    public IUserBase CurrentUser {get;}
    public override string ToString() => CurrentUser?.ToString() ?? "[NONE]";

    /// <summary>
    /// Built-in user that is its own ISessionInfo; every instance shares one fixed Id, so Default
    /// and SysAdmin have the same UserId and SessionId.
    /// </summary>
    class InternalUserBase : InternalUser, ISessionInfo
    {
        private static readonly Guid ID = new([0x31, 0xAE, 0x8A, 0x64, 0x38, 0x8C, 0x69, 0x48, 0xAB, 0x64, 0x81, 0x1E, 0x70, 0x4C, 0xDD, 0xDC]);
        public InternalUserBase(UserType type) : base(ID, default, type, type == UserType.SysAdmin ? "[SYSADMIN]" : "[NONE]",
            null, null, null, null, null, false)
        {
            // The base constructor cannot take this as an argument, so the session is set after it
            // runs.
            SessionInfo = this;
        }
        public Guid Id => ID;
        /// <summary>
        /// LoginDateTime is read fresh each time, and the session never expires.
        /// </summary>
        public DateTime LoginDateTime => DateTime.UtcNow;
        public DateTime ExpirationDateTime => DateTime.MaxValue;
        public string IpAddress => "";
        public string UserAgent => "";
        public ChallengeType ChallengeType => ChallengeType.None;
        public string ExternalSession => null;
        public string ExternalAccessToken => null;
    }
}
