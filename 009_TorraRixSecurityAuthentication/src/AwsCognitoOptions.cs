/*
 * Holds the Cognito settings, region, app client id and user pool id, on top of the base key
 * options; all three are marked Required for validation.
 */
using TorraRix.Entities;
using Microsoft.Extensions.Configuration;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Security.Authentication
{
    public class AwsCognitoOptions : AccessKeySecretKeyOptions, IAwsCognitoOptions
    {
        public AwsCognitoOptions() : base()
        {
        }

        /// <summary>
        /// Reads values from the named configuration section through the base class and, when
        /// asked, validates them.
        /// </summary>
        public AwsCognitoOptions(IConfiguration config, string configSectionName, bool validate = false)
          : base(config, configSectionName, validate)
        {
        }

        /// <summary>
        /// Region.
        /// </summary>
        [Required]
        public string Region { get; set; }

        /// <summary>
        /// Application Client Id.
        /// </summary>
        [Required]
        public string ClientId { get; set; }

        /// <summary>
        /// User Pool Id.
        /// </summary>
        [Required]
        public string UserPoolId { get; set; }
    }
}
