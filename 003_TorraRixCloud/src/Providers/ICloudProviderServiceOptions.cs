using TorraRix.Common;

namespace TorraRix.Cloud.Providers
{
    /// <summary>
    /// Marker of the options every provider service takes.
    /// </summary>
    public interface ICloudProviderServiceOptions : IOptionBase
    {
    }
}
