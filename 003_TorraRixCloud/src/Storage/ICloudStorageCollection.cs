namespace TorraRix.Cloud.Storage
{
  /// <summary>
  /// Read-only list of the storages GetStorages returns.
  /// </summary>
  public interface ICloudStorageCollection : IReadOnlyCollection<ICloudStorage>
  {
  }
}
