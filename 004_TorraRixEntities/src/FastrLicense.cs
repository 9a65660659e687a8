using System;
using System.ComponentModel.DataAnnotations;
using TorraRix.Data;

namespace TorraRix.Entities;

/// <summary>
/// Represents a FastrLink license key assigned to a user.
/// Controls the ability to create and manage secure peer-to-peer FastrLink sessions.
/// </summary>
public class FastrLicense : BaseEntity, IFastrLicense {
    /// <summary>
    /// LicenseKey is capped at 128 characters.
    /// </summary>
    [Required]
    [MaxLength(128)]
    public string LicenseKey { get; set; }
    [Required]
    public Guid UserId { get; set; }
    /// <summary>
    /// The account this license belongs to. Null if the license is purchased at user level only.
    /// </summary>
    public Guid? AccountId { get; set; }
    /// <summary>
    /// The unique machine identifier this license is bound to. Null if not yet activated.
    /// </summary>
    [MaxLength(256)]
    public string MachineId { get; set; }
    /// <summary>
    /// The friendly name of the machine this license is bound to. Null if not yet activated.
    /// </summary>
    [MaxLength(200)]
    public string MachineName { get; set; }
    /// <summary>
    /// Status and Active are separate fields and can disagree; both need checking.
    /// </summary>
    public LicenseStatus Status { get; set; }
    /// <summary>
    /// The tier of FastrLink capabilities granted by this license (e.g. Standard, Creative, Admin).
    /// </summary>
    public LicenseType LicenseType { get; set; } = LicenseType.Standard;
    public bool Active { get; set; }
    /// <summary>
    /// ExpiredAt is not nullable, so every license carries an expiry.
    /// </summary>
    public DateTime ExpiredAt { get; set; }
    /// <summary>
    /// Timestamp when the license was first activated on a machine. Null if not yet activated.
    /// </summary>
    public DateTime? ActivatedAt { get; set; }
    /// <summary>
    /// Maximum number of concurrent P2P connections this license allows per cloud account.
    /// </summary>
    public int? MaxConnections { get; set; }
    /// <summary>
    /// Optional metadata stored as a JSON string.
    /// </summary>
    public string Metadata { get; set; }
    /// <summary>
    /// Deleted soft-deletes the license without removing the row.
    /// </summary>
    public bool Deleted { get; set; }
    /// <summary>
    /// CreatedAt defaults to the UTC time the object is constructed.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
