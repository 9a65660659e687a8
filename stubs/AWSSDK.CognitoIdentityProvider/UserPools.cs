// Stand-in for AWSSDK.CognitoIdentityProvider (not served here): a plain stand-in for the AWS
// Cognito sign-in service. User pools live in memory, shared by every client in the process, so
// separate client instances see the same users; TOTP codes are checked with Otp.NET.
//
// Which pool an app client belongs to: COGNITO_STUB_APP_CLIENTS ("clientId=poolId;...") if it lists
// the client; otherwise the client is bound by the first call that names both (AdminInitiateAuth,
// AdminRespondToAuthChallenge). A SignUp from a client not yet bound goes to the pool named last,
// or, before any pool was named, to a new pool that the next newly named pool id takes over.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Amazon.CognitoIdentityProvider.Model;
using OtpNet;

namespace Amazon.CognitoIdentityProvider
{
    internal sealed class CognitoUser
    {
        public string Username;
        public string Password;
        public readonly string Sub = Guid.NewGuid().ToString();
        public bool Confirmed;
        public bool MustChangePassword;
        public string TotpSecret;
        public bool TotpVerified;
        public bool TotpEnabled;
    }

    internal sealed class UserPool
    {
        public string Id;
        public readonly Dictionary<string, CognitoUser> Users = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>An issued access token or a pending challenge session.</summary>
    internal sealed class Grant
    {
        public UserPool Pool;
        public string Username;
        public DateTime ExpiresUtc;
        public ChallengeNameType Challenge;
    }

    internal static class UserPools
    {
        internal static readonly object Sync = new();
        private static readonly Dictionary<string, UserPool> Pools = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, UserPool> ClientPools = new(StringComparer.Ordinal);
        private static readonly List<UserPool> Unnamed = new();
        private static readonly Dictionary<string, Grant> AccessTokens = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, Grant> Sessions = new(StringComparer.Ordinal);
        private static UserPool _lastNamed;

        internal static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);
        internal static readonly TimeSpan SessionLifetime = TimeSpan.FromMinutes(3);

        /// <summary>The pool with this id; a pool id seen for the first time starts an empty pool.</summary>
        internal static UserPool ByPoolId(string poolId)
        {
            Require(poolId, "userPoolId");
            if (!Pools.TryGetValue(poolId, out var pool))
            {
                pool = Unnamed.FirstOrDefault() ?? new UserPool();
                Unnamed.Remove(pool);
                pool.Id = poolId;
                Pools[poolId] = pool;
            }
            _lastNamed = pool;
            return pool;
        }

        internal static UserPool ByClientId(string clientId)
        {
            Require(clientId, "clientId");
            if (ClientPools.TryGetValue(clientId, out var pool))
                return pool;
            var configured = ConfiguredPoolId(clientId);
            if (configured != null)
                pool = ByPoolId(configured);
            else if (_lastNamed != null)
                pool = _lastNamed;
            else
                Unnamed.Add(pool = new UserPool());
            ClientPools[clientId] = pool;
            return pool;
        }

        /// <summary>For calls naming both ids: binds the client to the pool, or checks that it belongs to it.</summary>
        internal static UserPool ByPoolAndClient(string poolId, string clientId)
        {
            Require(clientId, "clientId");
            if (ClientPools.TryGetValue(clientId, out var bound) && bound.Id == null && !Pools.ContainsKey(poolId ?? ""))
            {
                Unnamed.Remove(bound);
                bound.Id = poolId;
                Pools[poolId] = bound;
            }
            var pool = ByPoolId(poolId);
            if (ConfiguredPoolId(clientId) is string configured && configured != poolId)
                throw new ResourceNotFoundException($"User pool client {clientId} does not exist.");
            if (bound != null && bound != pool)
                throw new ResourceNotFoundException($"User pool client {clientId} does not exist.");
            ClientPools[clientId] = pool;
            return pool;
        }

        private static string ConfiguredPoolId(string clientId)
        {
            var setting = Environment.GetEnvironmentVariable("COGNITO_STUB_APP_CLIENTS");
            if (string.IsNullOrWhiteSpace(setting)) return null;
            foreach (var pair in setting.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parts = pair.Split('=', 2, StringSplitOptions.TrimEntries);
                if (parts.Length == 2 && parts[0] == clientId) return parts[1];
            }
            return null;
        }

        internal static CognitoUser User(UserPool pool, string username)
        {
            Require(username, "username");
            return pool.Users.TryGetValue(username, out var user) ? user : throw new UserNotFoundException("User does not exist.");
        }

        internal static void Require(string value, string name)
        {
            if (string.IsNullOrEmpty(value))
                throw new InvalidParameterException($"1 validation error detected: Value at '{name}' failed to satisfy constraint: Member must not be null");
        }

        /// <summary>Cognito's default password policy: 8 characters with upper, lower, digit and symbol.</summary>
        internal static void CheckPasswordPolicy(string password)
        {
            Require(password, "password");
            string reason =
                password.Length < 8 ? "Password not long enough" :
                !password.Any(char.IsUpper) ? "Password must have uppercase characters" :
                !password.Any(char.IsLower) ? "Password must have lowercase characters" :
                !password.Any(char.IsDigit) ? "Password must have numeric characters" :
                password.All(char.IsLetterOrDigit) ? "Password must have symbol characters" : null;
            if (reason != null)
                throw new InvalidPasswordException("Password did not conform with policy: " + reason);
        }

        internal static string NewOpaque() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

        internal static string IssueAccessToken(UserPool pool, CognitoUser user)
        {
            var token = NewOpaque();
            AccessTokens[token] = new Grant { Pool = pool, Username = user.Username, ExpiresUtc = DateTime.UtcNow + AccessTokenLifetime };
            return token;
        }

        internal static string OpenSession(UserPool pool, CognitoUser user, ChallengeNameType challenge)
        {
            var session = NewOpaque();
            Sessions[session] = new Grant { Pool = pool, Username = user.Username, ExpiresUtc = DateTime.UtcNow + SessionLifetime, Challenge = challenge };
            return session;
        }

        internal static (Grant Grant, CognitoUser User) FromAccessToken(string token)
        {
            Require(token, "accessToken");
            if (!AccessTokens.TryGetValue(token, out var grant))
                throw new NotAuthorizedException("Invalid Access Token");
            if (grant.ExpiresUtc < DateTime.UtcNow)
                throw new NotAuthorizedException("Access Token has expired");
            if (!grant.Pool.Users.TryGetValue(grant.Username, out var user))
                throw new NotAuthorizedException("Access Token has been revoked");
            return (grant, user);
        }

        internal static (Grant Grant, CognitoUser User) FromSession(string session)
        {
            Require(session, "session");
            if (!Sessions.TryGetValue(session, out var grant) || grant.ExpiresUtc < DateTime.UtcNow
                || !grant.Pool.Users.TryGetValue(grant.Username, out var user))
                throw new NotAuthorizedException("Invalid session for the user, session is expired.");
            return (grant, user);
        }

        internal static void CloseSession(string session) => Sessions.Remove(session);

        /// <summary>Drops the user's tokens and sessions, as deleting a user revokes them.</summary>
        internal static void Revoke(UserPool pool, string username)
        {
            foreach (var map in new[] { AccessTokens, Sessions })
                foreach (var key in map.Where(p => p.Value.Pool == pool && string.Equals(p.Value.Username, username, StringComparison.OrdinalIgnoreCase)).Select(p => p.Key).ToList())
                    map.Remove(key);
        }

        /// <summary>Checks a 6-digit TOTP code against the user's secret, one 30-second step either side.</summary>
        internal static bool CheckTotp(CognitoUser user, string code)
        {
            if (user.TotpSecret == null || string.IsNullOrWhiteSpace(code))
                return false;
            var totp = new Totp(Base32Encoding.ToBytes(user.TotpSecret));
            return totp.VerifyTotp(code.Trim(), out _, new VerificationWindow(1, 1));
        }
    }
}
