/*
 * Entity for a priced plan with nine integer caps and Logs and SSO switches; every cap starts at
 * 0, the period at Monthly and both switches off.
 */
using TorraRix.Data;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Entities;

public class ProductPackage : BaseEntity, IProductPackage
{
    [MaxLength(255), Required] public string Name { get; set; }
    [MaxLength(1000), Required] public string Description { get; set; }
    [Range(0.0, 1000.0), Required] public decimal Price { get; set; }
    [Required] public SubscriptionDuration Duration { get; set; } = SubscriptionDuration.Monthly;
    [Range(0, 1000), Required] public int MaxAdminUsers { get; set; } = 0;
    [Range(0, 1000), Required] public int MaxCreativeUsers { get; set; } = 0;
    [Range(0, 1000), Required] public int MaxStandardUsers { get; set; } = 0;
    /// <summary>
    /// Storage allows up to 100000 and every other cap up to 1000; these Range bounds apply only
    /// where DataAnnotations validation runs, not on an EF Core save.
    /// </summary>
    [Range(0, 100000), Required] public int MaxStorage { get; set; } = 0;
    [Range(0, 1000), Required] public int MaxConnections { get; set; } = 0;
    [Range(0, 1000), Required] public int MaxProjects { get; set; } = 0;
    [Range(0, 1000), Required] public int MaxTeams { get; set; } = 0;
    [Range(0, 1000), Required] public int MaxDrives { get; set; } = 0;
    [Range(0, 1000), Required] public int MaxSyncs { get; set; } = 0;
    [Required] public bool Logs { get; set; } = false;
    [Required] public bool SSO { get; set; } = false;
}
