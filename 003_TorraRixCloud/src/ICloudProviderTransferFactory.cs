/*
 * Declares a factory that builds an ICloudProviderTransferService, which also carries the whole
 * ICloudProviderService contract, from a CloudProvider value, an async CloudAccount callback and a
 * logger factory.
 */
using TorraRix.Entities;
using Google;
using Microsoft.Extensions.Logging;
using System;

namespace TorraRix.Cloud
{
    public interface ICloudProviderTransferFactory
    {
        Transfer.ICloudProviderTransferService CreateProvider(CloudProvider type, Func<CloudAccount, System.Threading.Tasks.Task> updateFunc, ILoggerFactory loggerFactory);

        Transfer.ICloudProviderTransferService CreateProvider(CloudProvider type, Func<CloudAccount, System.Threading.Tasks.Task> updateFunc, ILoggerFactory loggerFactory, Providers.LocalHttp.LocalHttpProviderServiceOptions fastrOptions);
    }
}
