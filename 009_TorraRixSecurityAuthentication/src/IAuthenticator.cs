using TorraRix.Data;
using System;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace TorraRix.Security.Authentication;

/// <summary>
/// Interface for authentication and user management.
/// </summary>
public interface IAuthenticator
{
	/// <summary>
	/// Gets the authentication options.
	/// </summary>
	IAuthenticatorOptions Options { get; }
	/// <summary>
	/// Gets the authentication type.
	/// </summary>
	AuthenticationType AuthenticationType { get; }
	/// <summary>
	/// Gets the connection string provider.
	/// </summary>
	[JsonIgnore]
	IConnectionStringProvider ConnectionStringProvider { get; }
	/// <summary>
	/// Gets the session timeout in hours.
	/// </summary>
	int SessionTimeout { get; }
	/// <summary>
	/// The unit for this timeout is not given here, unlike SessionTimeout, which is in hours.
	/// </summary>
	int ResetPasswordExpirationTimeout { get; }
	/// <summary>
	/// Unlike SessionTimeout, which is in hours, this value is counted in days.
	/// </summary>
	int SignupTokenExpirationDays { get; }

	/// <summary>
	/// Returns the signed-in user; how a failed sign-in is reported depends on the implementation.
	/// </summary>
	Task<IUserBase> InitiateAuthAsync(AuthRequest request);
	Task ResetPasswordAsync(string token, string password);
	/// <summary>
	/// Unlike ResetPasswordAsync, this finds the user by id rather than by token, and also takes
	/// the current password.
	/// </summary>
	Task ResetPasswordByIdAsync(Guid userId, string password, string currentPassword);
	Task<string> ForgotPasswordAsync(string username);
	/// <summary>
	/// Rebuilds the user from an existing session instead of asking for credentials again.
	/// </summary>
	Task<IUserBase> LoadSessionAsync(ISessionBase session);
	/// <summary>
	/// Ends the given session; the result carries no user.
	/// </summary>
	Task KillSessionAsync(ISessionBase session);
	/// <summary>
	/// Sign-in through an API token rather than a password.
	/// </summary>
	Task<IUserBase> InitiateApiTokenAsync(AuthRequest request);
	/// <summary>
	/// Makes sure the provider holds the user with this password; returns a provider access token
	/// and the provider's id for the user.
	/// </summary>
	Task<(string AccessToken, string UserSub)> EnsureUserExists(string username, string password,
		(string ReplyTo, string Firstname, string Lastname, bool Spoofed) profile);
}
