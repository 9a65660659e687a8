/*
 * Extends the AWS contract; Options here hides the inherited AWS Options property.
 */
using TorraRix.Cloud.Storage;
using TorraRix.Entities;

namespace TorraRix.Cloud.Providers.GenericS3
{
    public interface IGenericS3CloudProviderService : Providers.AWS.IAWSCloudProviderService
    {
        GenericS3CloudProviderServiceOptions Options { get; }
    }
}
