/*
 * Registers JWT bearer authentication by passing the service collection and scheme name to
 * IJwtSecurityManager.Register. The scheme defaults to JwtBearerDefaults.AuthenticationScheme, and
 * the same collection is returned for chaining.
 */
using TorraRix.Security.Cryptography;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Claims;

namespace TorraRix.Security.Authentication;

public static class SecurityExtensions
{
	public static IServiceCollection AddJwtAuthentication(this IServiceCollection services,
		IJwtSecurityManager jwtSecurityManager, string authenticationScheme = JwtBearerDefaults.AuthenticationScheme)
	{
		jwtSecurityManager.Register(services, authenticationScheme);
		return services;
	}
}
