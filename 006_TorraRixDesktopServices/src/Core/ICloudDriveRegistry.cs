namespace TorraRix.Desktop.Services.Core
{
    /// <summary>
    /// Process-wide registry for all <see cref="ICloudDriveService"/> instances.
    /// </summary>
    public interface ICloudDriveRegistry
    {
        /// <summary>
        /// Enumerates every registered drive service.
        /// </summary>
        IEnumerable<ICloudDriveService> CloudDriveServices { get; }
    }
}
