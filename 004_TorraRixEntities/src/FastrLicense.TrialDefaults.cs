/*
 * Entity for a licence tied to a user, optionally to an account and a machine, with status, type,
 * expiry and activation times, a connection cap and free-form metadata. A new object starts as
 * Generated and Trial, with CreatedAt set to UTC now.
 */
using System.ComponentModel;
using TorraRix.Data;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace TorraRix.Entities;

public class FastrLicense : BaseEntity, IFastrLicense
{
    [Required, MaxLength(36), Unicode(false)]
    public string LicenseKey { get; set; }
    
    [Required]
    public Guid UserId { get; set; }
    public Guid? AccountId { get; set; }
    
    [MaxLength(255), Unicode(false)]
    public string MachineId { get; set; }
    
    [MaxLength(255)]
    public string MachineName { get; set; }
    
    [Required, DefaultValue(LicenseStatus.Generated)]
    public LicenseStatus Status { get; set; } = LicenseStatus.Generated;
    
    /// <summary>
    /// DefaultValue(true) only annotates, so a new object has Active false until it is set.
    /// </summary>
    [Required, DefaultValue(true)]
    public bool Active { get; set; }
    
    [Required]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// There is no initializer, so a new object holds DateTime.MinValue here until it is assigned.
    /// </summary>
    [Required]
    public DateTime ExpiredAt { get; set; }
    
    public DateTime? ActivatedAt { get; set; }
    
    public LicenseType LicenseType { get; set; } = LicenseType.Trial;
    
    public int? MaxConnections { get; set; }
    
    public string Metadata { get; set; }
}
