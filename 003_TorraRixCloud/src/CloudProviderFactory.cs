/*
 * Creates a new cloud provider service for a CloudProvider value by calling one stored delegate,
 * which every CreateProvider overload goes through. The parameterless constructor supplies the
 * built-in mapping, and the other constructor accepts any delegate of the same shape. Overloads
 * that take LocalHttpProviderServiceOptions skip the delegate for the two local HTTP types when
 * options are given. Nothing is cached, so each call builds a fresh instance.
 */
using TorraRix.Cloud.Providers;
using TorraRix.Cloud.Providers.Atomosphere;
using TorraRix.Cloud.Providers.AWS;
using TorraRix.Cloud.Providers.Azure;
using TorraRix.Cloud.Providers.Box;
using TorraRix.Cloud.Providers.Cloudflare;
using TorraRix.Cloud.Providers.Dropbox;
using TorraRix.Cloud.Providers.Frame;
using TorraRix.Cloud.Providers.GenericS3;
using TorraRix.Cloud.Providers.Google;
using TorraRix.Cloud.Providers.GoogleDrive;
using TorraRix.Cloud.Providers.LocalHttp;
using TorraRix.Cloud.Providers.OneDrive;
using TorraRix.Cloud.Providers.Wasabi;
using TorraRix.Cloud.Transfer;
using TorraRix.Entities;
using Microsoft.Extensions.Logging;

namespace TorraRix.Cloud;

public class CloudProviderFactory : ICloudProviderFactory, ICloudProviderTransferFactory
{

    /// <summary>
    /// Maps provider type, account update callback and logger factory to a new service. It is set
    /// once by a constructor and used by all four CreateProvider methods.
    /// </summary>
    private Func<CloudProvider, Func<CloudAccount, Task>, ILoggerFactory, ICloudProviderTransferService> _factory;

    /// <summary>
    /// Only Box, GoogleDrive and OneDrive receive the update callback, and the other mappings
    /// ignore it. LocalHttpServer and LocalHttpClient both get an option-less
    /// LocalHttpProviderService, and any enum value not listed throws.
    /// </summary>
    public CloudProviderFactory() : this((provider, updateFunc, loggerFactory) => provider switch
    {

        CloudProvider.AWS => new AWSCloudProviderService(loggerFactory),


        CloudProvider.Wasabi => new WasabiCloudProviderService(loggerFactory),

        CloudProvider.GenericS3 => new GenericS3CloudProviderService(loggerFactory),


        CloudProvider.Azure => new AzureCloudProviderService(loggerFactory),

        CloudProvider.Google => new GoogleCloudProviderService(loggerFactory),

        CloudProvider.Frame => new FrameCloudProviderService(loggerFactory),

        CloudProvider.Cloudflare => new CloudflareCloudProviderService(loggerFactory),

        CloudProvider.Dropbox => new DropboxCloudProviderService(loggerFactory),

        CloudProvider.LocalHttpServer => new LocalHttpProviderService(loggerFactory),

        CloudProvider.LocalHttpClient => new LocalHttpProviderService(loggerFactory),

        CloudProvider.Box => new BoxCloudProviderService(updateFunc, loggerFactory),

        CloudProvider.GoogleDrive => new GoogleDriveCloudProviderService(updateFunc, loggerFactory),

        CloudProvider.OneDrive => new OneDriveCloudProviderService(updateFunc, loggerFactory),

        CloudProvider.Atomosphere => new AtomosphereCloudProviderService(loggerFactory),

        _ => throw new Exception()
    })
    {

    }


    public CloudProviderFactory(Func<CloudProvider, Func<CloudAccount, Task>, ILoggerFactory, ICloudProviderTransferService> factory)
    {

        _factory = factory;

    }

    public ICloudProviderService CreateProvider(CloudProvider type, Func<CloudAccount, Task> updateFunc, ILoggerFactory loggerFactory)
    {
        return _factory(type, updateFunc, loggerFactory);

    }

    /// <summary>
    /// With non-null options and either local HTTP type, the options-based service is built
    /// directly and updateFunc is unused. LocalHttpClient with null options, for example, falls
    /// through to the delegate and gets the option-less service.
    /// </summary>
    public ICloudProviderService CreateProvider(CloudProvider type, Func<CloudAccount, Task> updateFunc, ILoggerFactory loggerFactory, LocalHttpProviderServiceOptions fastrOptions)
    {

        if (fastrOptions != null && (type == CloudProvider.LocalHttpServer || type == CloudProvider.LocalHttpClient))
        {

            return new LocalHttpProviderService(fastrOptions, loggerFactory);
        }
        else
        {
            return _factory(type, updateFunc, loggerFactory);
        }

    }

    /// <summary>
    /// This explicit member is reachable only through ICloudProviderTransferFactory and calls the
    /// same delegate as the public overload.
    /// </summary>
    ICloudProviderTransferService ICloudProviderTransferFactory.CreateProvider(CloudProvider type, Func<CloudAccount, Task> updateFunc, ILoggerFactory loggerFactory)
    {


        return _factory(type, updateFunc, loggerFactory);

    }

    /// <summary>
    /// Applies the same local HTTP shortcut as the public options overload, typed for the transfer
    /// interface.
    /// </summary>
    ICloudProviderTransferService ICloudProviderTransferFactory.CreateProvider(CloudProvider type, Func<CloudAccount, Task> updateFunc, ILoggerFactory loggerFactory, LocalHttpProviderServiceOptions fastrOptions)
    {
        if (fastrOptions != null && (type == CloudProvider.LocalHttpServer || type == CloudProvider.LocalHttpClient))
        {

            return new LocalHttpProviderService(fastrOptions, loggerFactory);
        }
        else
        {
            return _factory(type, updateFunc, loggerFactory);
        }

    }
}
