/*
 * Options for transfer and sync services: the cloud providers allowed as source, as destination or
 * in cross-account transfers, whether transfer cost is validated, and the dispatcher address.
 * SyncServiceOptions adds no members of its own.
 */
using System.ComponentModel.DataAnnotations;
using TorraRix.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace TorraRix.Services;

public class SyncServiceOptions : TransferServiceOptions
{
    public SyncServiceOptions()
    {
    }

    public SyncServiceOptions(IConfiguration config, string configSectionName, bool validate = false) : base(config, configSectionName, validate)
    {
    }
}

public class TransferServiceOptions : ServiceOptions
{
    /// <summary>
    /// Each array defaults to every CloudProvider value, so all providers are listed unless set
    /// otherwise.
    /// </summary>
    public CloudProvider[] SourceProviders { get; set; } = Enum.GetValues<CloudProvider>();
    public CloudProvider[] DestinationProviders { get; set; } = Enum.GetValues<CloudProvider>();
    public CloudProvider[] CrossCloudAccountsTransfers { get; set; } = Enum.GetValues<CloudProvider>();
    public bool ValidateTransferCost { get; set; } = true;

    public TransferServiceOptions()
    {
    }

    public TransferServiceOptions(IConfiguration config, string configSectionName, bool validate = false) : base(config, configSectionName, validate)
    {
    }

    /// <summary>
    /// Required takes effect only where data-annotation validation runs; nothing in this class
    /// checks it.
    /// </summary>
    [Required]
    public Uri DispatcherUrl { get; set; }
}
