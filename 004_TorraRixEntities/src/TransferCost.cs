/*
 * Entity for the cost of transfers along a route from one provider and region to another, with a
 * direct-connect flag, an enabled flag and a description.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using TorraRix.Data;
using Microsoft.EntityFrameworkCore;

namespace TorraRix.Entities;

/// <summary>
/// The unique index allows one row per provider and region pair on each side; DirectConnect is not
/// part of it, so direct and non-direct costs for the same route cannot both be stored.
/// </summary>
[Index(nameof(SourceProvider), nameof(SourceRegion), nameof(DestinationProvider), nameof(DestinationRegion), 
    Name = "IX_TransferCost_SourceDestination", IsUnique = true)]
public class TransferCost : BaseEntity, ITransferCost
{
    // Source configuration
    [Required]
    public CloudProvider SourceProvider { get; set; }
    
    [MaxLength(30), DefaultValue("")]
    public string SourceRegion { get; set; }

    // Destination configuration
    [Required]
    public CloudProvider DestinationProvider { get; set; }
    
    [MaxLength(30), DefaultValue("")]
    public string DestinationRegion { get; set; }

    // Transfer settings
    [Required, DefaultValue(false)]
    public bool DirectConnect { get; set; }
    
    [Required, DefaultValue(0)]
    public decimal Cost { get; set; }
    
    [DefaultValue("")]
    public string Description { get; set; }
    
    [DefaultValue(true)]
    public bool Enabled { get; set; }
}
