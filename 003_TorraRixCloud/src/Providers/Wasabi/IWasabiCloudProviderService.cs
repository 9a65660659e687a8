/*
 * Extends the AWS contract; Options here hides the inherited AWS Options with Wasabi's type.
 */
using TorraRix.Cloud.Storage;
using TorraRix.Entities;

namespace TorraRix.Cloud.Providers.Wasabi
{
    public interface IWasabiCloudProviderService : Providers.AWS.IAWSCloudProviderService
    {
        WasabiCloudProviderServiceOptions Options { get; }
    }
}
