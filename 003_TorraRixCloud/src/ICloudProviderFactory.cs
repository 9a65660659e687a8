/*
 * Declares a factory that builds an ICloudProviderService for a CloudProvider value, given an
 * async callback over CloudAccount and a logger factory.
 */
using TorraRix.Entities;
using Microsoft.Extensions.Options;
using System;

namespace TorraRix.Cloud
{
  public interface ICloudProviderFactory
  {
    Providers.ICloudProviderService CreateProvider(CloudProvider type, Func<CloudAccount, System.Threading.Tasks.Task> updateFunc, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory);

    /// <summary>
    /// Overload that also takes LocalHttpProviderServiceOptions.
    /// </summary>
    Providers.ICloudProviderService CreateProvider(CloudProvider type, Func<CloudAccount, System.Threading.Tasks.Task> updateFunc, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory, Providers.LocalHttp.LocalHttpProviderServiceOptions fastrOptions);
  }
}
