using System.Threading.Tasks;

namespace TorraRix.Cloud.Providers
{
    /// <summary>
    /// Service needed to check log?
    /// </summary>
    public interface ICloudProviderLoggingService : ICloudProviderService
    {
        /// <summary>
        /// Are log needed
        /// </summary>
        Task<bool> IsLoggingNeeded(string storageName, string path);

        /// <summary>
        /// Tick logging (need called periodically)
        /// </summary>
        Task Tick();
    }
}
