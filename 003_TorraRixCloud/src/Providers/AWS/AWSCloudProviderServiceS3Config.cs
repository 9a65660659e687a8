using System;
using Amazon.S3;

namespace TorraRix.Cloud.Providers.AWS
{
    /// <summary>
    /// S3 client does not use dependency injection and override the HTTP Client we ned to use. So we need 
    /// to create a config object first and pass it in 
    /// </summary>
    internal class AWSCloudProviderServiceS3Config : AmazonS3Config
    {
        private readonly string _userAgent;

        /// <summary>
        /// Passing null keeps the SDK default rather than the default argument.
        /// </summary>
        public AWSCloudProviderServiceS3Config(string userAgent = "Belnenia/V1")
        {
            _userAgent = userAgent;
        }

        public override string UserAgent
        {
            get
            {
                // A null or empty value (e.g. userAgent: "") falls back to the SDK default user
                // agent.
                if (!String.IsNullOrEmpty(_userAgent))
                {
                    return _userAgent;
                }
                return base.UserAgent;
            }
        }
    }

}
