using TorraRix.Common;
using Microsoft.Extensions.Configuration;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Security.Authentication
{
    /// <summary>
    /// Google Authentication Options
    /// </summary>
    /// <seealso cref="TorraRix.Common.OptionBase" />
    public class GoogleAuthenticationOptions : OptionBase, IGoogleAuthenticationOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GoogleAuthenticationOptions"/> class.
        /// </summary>
        public GoogleAuthenticationOptions()
        {
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="GoogleAuthenticationOptions" /> class.
        /// </summary>
        /// <param name="config">The configuration.</param>
        /// <param name="configSectionName">Name of the configuration section.</param>
        /// <param name="validate">if set to <c>true</c> [validate].</param>
        public GoogleAuthenticationOptions(IConfiguration config, string configSectionName, bool validate = false) : base(config, configSectionName, validate, true)
        {
        }

        /// <summary>
        /// Gets or sets the client identifier.
        /// </summary>
        /// <value>
        /// The client identifier.
        /// </value>
        [Required]
        public string ClientId { get; set; } = null!;
        /// <summary>
        /// Gets or sets the client secret.
        /// </summary>
        /// <value>
        /// The client secret.
        /// </value>
        [Required]
        public string ClientSecret { get; set; } = null!;
    }
}
