/*
 * Read-only contract for a priced route between a source and a destination provider and region,
 * with direct-connect and enabled flags.
 */
using TorraRix.Data;

namespace TorraRix.Entities;

public interface ITransferCost : IBaseEntity
{
    CloudProvider SourceProvider { get; }
    string SourceRegion { get; }
    CloudProvider DestinationProvider { get; }
    string DestinationRegion { get; }
    bool DirectConnect { get; }
    decimal Cost { get; }
    string Description { get; }
    bool Enabled { get; }
}
