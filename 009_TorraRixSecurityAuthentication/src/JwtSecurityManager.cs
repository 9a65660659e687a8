/*
 * Issues HMAC-SHA256 signed JWTs carrying a username and session id, and wires JWT bearer
 * authentication into ASP.NET Core. Register adds the bearer handler and installs this same
 * instance as a global MVC filter. When a bearer token validates, its claims are decoded back into
 * a user through the Authenticator and stored with UserProvider on the HttpContext.
 * OnAuthorization later reads that stored user to decide access, so it depends on the
 * token-validated event having run first in the same request.
 */
using TorraRix.Common;
using TorraRix.Common.Proxy;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Reflection;
using System.Security.Claims;
using System.Text;

namespace TorraRix.Security.Authentication
{
    /// <summary>
    ///     Security manager for JWT authentication.
    /// </summary>
    public sealed class JwtSecurityManager : IJwtSecurityManager, IAuthorizationFilter
    {
        private readonly string _secret;
        private readonly string _issuer;
        private readonly int _expiration;

        /// <summary>
        ///     Gets Authenticator.
        /// </summary>
        public IAuthenticator Authenticator { get; }

        public JwtSecurityManager(IAuthenticator authenticator, IJwtOptions options)
        {
            // A null options object falls back to 1440 minutes and a fixed issuer, but the secret
            // has no fallback, so a null options or a null Secret throws.
            _expiration = options?.ExpirationTimeout ?? 1440;
            _issuer = options?.Issuer ?? "https://issuer.example";
            _secret = options?.Secret ?? throw new ArgumentNullException(nameof(IJwtOptions.Secret));

            Authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
        }

        public void Register(IServiceCollection services, string authenticationScheme)
        {
            // The filter added here is this instance, so every controller action passes through
            // OnAuthorization below.
            _ = services.AddAuthentication(authenticationScheme).AddJwtBearer(ApplyJwtBearerOptions);

            _ = services.AddControllers(options => options.Filters.Add(this));
        }

        private void ApplyJwtBearerOptions(JwtBearerOptions option)
        {
            option.RequireHttpsMetadata = false;
            option.SaveToken = false;
            // The issuer serves as both the valid issuer and the audience, and the key uses the
            // secret's UTF-8 bytes, matching how GenerateToken signs.
            option.TokenValidationParameters = new TokenValidationParameters
            {
                ValidIssuer = _issuer,
                ValidAudience = _issuer,
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_secret)),
            };
            option.Events = new JwtBearerEvents()
            {
                OnMessageReceived = context =>
                {
                    // Under /api/rm a token may come from the access_token query value; splitting
                    // on a space turns "Bearer abc" into "abc", while "abc" stays "abc".
                    if (context.Request.Path.Value.StartsWith("/api/rm") && context.Request.Query.TryGetValue("access_token", out var value))
                    {
                        string[] s = value.FirstOrDefault()?.Split(' ');
                        context.Token = s?.Length > 1 ? s[1] : s?[0];
                    }
                    return Task.CompletedTask;
                },
                OnAuthenticationFailed = context =>
                {
                    // The exact-type comparison means only SecurityTokenExpiredException itself,
                    // not a subclass, adds the token-expired header.
                    if (context.Exception.GetType() == typeof(SecurityTokenExpiredException))
                    {
                        context.Response.Headers.Append("token-expired", "true");
                    }
                    return Task.CompletedTask;
                },
                OnTokenValidated = async context =>
                {
                    try
                    {
                        // Any failure while decoding is caught here, leaving no current user, so
                        // the filter then answers Unauthorized.
                        if (context.SecurityToken is JsonWebToken token)
                        {
                            UserProvider.SetCurrentUser(await DecodeToken(token.UnsafeToString()), context.HttpContext);
                        }
                    }
                    catch { }
                }
            };
        }

        void IAuthorizationFilter.OnAuthorization(AuthorizationFilterContext filterContext)
        {
            // Actions that are not controller actions skip every check and end in Unauthorized.
            if (filterContext.ActionDescriptor is ControllerActionDescriptor action)
            {
                // AllowAnonymous on either the method or its controller bypasses the user check.
                bool anonymous = action.MethodInfo.GetCustomAttributes<AllowAnonymousAttribute>().Any()
                                 || action.ControllerTypeInfo.GetCustomAttributes<AllowAnonymousAttribute>().Any();
                if (anonymous)
                {
                    return;
                }

                var user = UserProvider.GetCurrentUser(filterContext.HttpContext);
                try
                {
                    // Access is granted only when CheckAccess returns true; a missing user, a
                    // false result or a thrown exception all reach the Unauthorized result.
                    if (user?.CheckAccess(action.ControllerTypeInfo, action.MethodInfo) == true)
                    {
                        return;
                    }
                }
                catch { }
            }

            filterContext.Result = new UnauthorizedResult();
        }

        public string GenerateToken(IUserBase user)
        {
            // Expiry counts from the login time, not from now: a login at 10:00 with 1440 minutes
            // expires at 10:00 the next day, however late the token is issued.
            DateTime expires = user.SessionInfo.LoginDateTime.AddMinutes(_expiration);
            var claims = new[]
            {
                new Claim(nameof(ISessionBase.Username), user.Username.ToString()),
                new Claim(nameof(ISessionBase.SessionId), Convert.ToBase64String(user.SessionId.ToByteArray()))
            };

            var token = new JwtSecurityToken(
                _issuer, _issuer, claims, expires: expires,
                signingCredentials: new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_secret)),
                SecurityAlgorithms.HmacSha256Signature));

            var handler = new JwtSecurityTokenHandler();
            return handler.WriteToken(token);
        }

        /// <summary>
        /// Like GenerateToken, plus two claims; bool.ToString writes IsEncrypted as "True" or
        /// "False", and DecodeToken does not read either extra claim.
        /// </summary>
        public string GenerateApiToken(IUserBase user, bool IsEncrypted)
        {
            DateTime expires = user.SessionInfo.LoginDateTime.AddMinutes(_expiration);
            var claims = new[]
            {
                new Claim(nameof(ISessionBase.Username), user.Username.ToString()),
                new Claim(nameof(ISessionBase.SessionId), Convert.ToBase64String(user.SessionId.ToByteArray())),
                new Claim("IsEncrypted", IsEncrypted.ToString()),
                new Claim("IsApiToken", "true"),
            };

            var token = new JwtSecurityToken(
                _issuer, _issuer, claims, expires: expires,
                signingCredentials: new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_secret)),
                SecurityAlgorithms.HmacSha256Signature));

            var handler = new JwtSecurityTokenHandler();
            return handler.WriteToken(token);
        }

        public async Task<IUserBase> DecodeToken(string token)
        {
            // Building a JwtSecurityToken from the string only parses it and reads its claims; the
            // signature is not checked on this path.
            var jsonToken = new JwtSecurityToken(token);
            return await DecodeToken(jsonToken.Claims);
        }

        public async Task<IUserBase> DecodeToken(IEnumerable<Claim> claims)
        {
            try
            {
                string username = claims.FirstOrDefault(t => t.Type == nameof(ISessionBase.Username))?.Value;
                string sessionId = claims.FirstOrDefault(t => t.Type == nameof(ISessionBase.SessionId))?.Value;

                // The 16-byte buffer holds exactly one Guid, so a session id that decodes to more
                // than 16 bytes fails the try-decode.
                Span<byte> buffer = new byte[16];
                if (!string.IsNullOrEmpty(username) && Convert.TryFromBase64String(sessionId, buffer, out _))
                {
                    ISessionBase session = new SessionBase(username, new Guid(buffer), null);
                    if (session != null)
                    {
                        // If the session matches SysAdmin's current user, that user is returned as
                        // is; otherwise the Authenticator loads the user for the session.
                        IUserBase currentUser = UserProvider.SysAdmin.CurrentUser;
                        if ((session.Username != currentUser.Username) || (session.SessionId != currentUser.SessionId))
                        {
                            currentUser = await Authenticator.LoadSessionAsync(session);
                        }
                        return currentUser;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are wrapped with the TOKEN code; a missing username or an undecodable
                // session id falls through to the claims error below.
                throw new Error.TorraRixValidationException("Invalid token!", ex, "TOKEN");
            }
            throw new Error.TorraRixValidationException("Invalid token claims!", "TOKEN");
        }

        /// <summary>
        /// Carries only the username and session id decoded from claims; SessionInfo is left null.
        /// </summary>
        private record SessionBase(string Username, Guid SessionId, ISessionInfo SessionInfo) : ISessionBase { }

        /// <summary>
        /// Reports a fixed null result, zero execution time and no arguments; only Exception,
        /// Target and Method can be set.
        /// </summary>
        private record MethodInvokeResponse : IMethodInvokeResult
        {
            public object Result { get => null; }
            public long ExecutionTime { get => 0; }
            public object[] Arguments { get => []; }
            public Exception Exception { get; set; }
            public object Target { get; set; }
            public MethodInfo Method { get; set; }
        }
    }
}
