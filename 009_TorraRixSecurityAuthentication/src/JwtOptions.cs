/*
 * Holds the signing secret, issuer and token lifetime used for JWT handling, set directly or bound
 * from a named configuration section through the base class, with annotations marking required
 * values.
 */
using TorraRix.Common;
using Microsoft.Extensions.Configuration;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Security.Authentication
{
    public class JwtOptions : OptionBase, IJwtOptions
    {
        public JwtOptions() { }

        public JwtOptions(IConfiguration config, string configSectionName, bool validate = false) : base(config, configSectionName, validate, true) { }

        [Required]
#pragma warning disable CA1720 // Identifier contains type name
        public virtual string Secret { get; set; }
#pragma warning restore CA1720 // Identifier contains type name

        [Required]
        public virtual string Issuer { get; set; }

        /// <summary>
        /// Must be at least 1; JwtSecurityManager adds this many minutes to the login time to get a
        /// token's expiry.
        /// </summary>
        [Range(1, Int32.MaxValue)]
        public virtual int ExpirationTimeout { get; set; }
    }
}
