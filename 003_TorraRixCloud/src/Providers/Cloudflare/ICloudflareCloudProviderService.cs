/*
 * Extends the AWS contract, and new Options hides the inherited one with
 * CloudflareCloudProviderServiceOptions.
 */
using TorraRix.Cloud.Providers.AWS;

namespace TorraRix.Cloud.Providers.Cloudflare
{
    public interface ICloudflareCloudProviderService : Providers.AWS.IAWSCloudProviderService
    {
        new CloudflareCloudProviderServiceOptions Options { get; }
    }
}
