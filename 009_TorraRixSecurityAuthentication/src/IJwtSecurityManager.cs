/*
 * Defines JWT handling that also acts as an MVC authorization filter: registering an
 * authentication scheme with dependency injection, issuing tokens for users, and rebuilding users
 * from tokens or claims.
 */
using TorraRix.Entities;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

namespace TorraRix.Security.Authentication;

public interface IJwtSecurityManager : IAuthorizationFilter
{
    IAuthenticator Authenticator { get; }
    void Register(IServiceCollection services, string authenticationScheme);
    string GenerateToken(IUserBase user);
    Task<IUserBase> DecodeToken(string token);
    Task<IUserBase> DecodeToken(IEnumerable<Claim> claims);
    string GenerateApiToken(IUserBase user, bool IsEncrypted);
}
