/*
 * Describes a purchasable plan: a price and billing duration, limits on three kinds of users and
 * on storage, connections, projects, teams, drives and syncs, plus SSO and Logs switches.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using TorraRix.Data;

namespace TorraRix.Entities;

public class ProductPackage : BaseEntity, IProductPackage {
    [Required]
    [MaxLength(255)]
    public string Name { get; set; }
    [MaxLength(500)]
    public string Description { get; set; }
    [Required]
    public decimal Price { get; set; }
    [Required]
    [MaxLength(50)]
    public string PriceId { get; set; }
    [Required]
    public SubscriptionDuration Duration { get; set; }
    /// <summary>
    /// Required on these int and bool properties cannot fail validation, because value types are
    /// never null; a limit of zero still passes.
    /// </summary>
    [Required]
    public int MaxAdminUsers { get; set; }
    [Required]
    public int MaxCreativeUsers { get; set; }
    [Required]
    public int MaxStandardUsers { get; set; }
    [Required]
    public int MaxStorage { get; set; }   // GB
    [Required]
    public int MaxConnections { get; set; }
    [Required]
    public int MaxProjects { get; set; }
    [Required]
    public int MaxTeams { get; set; }
    [Required]
    public int MaxDrives { get; set; }
    [Required]
    public int MaxSyncs { get; set; }
    [Required]
    public bool SSO { get; set; }
    [Required]
    public bool Logs { get; set; }
    [Required]
    [DefaultValue(false)]
    public bool Deleted { get; set; }
}
