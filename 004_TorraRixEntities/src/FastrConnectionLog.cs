using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using TorraRix.Data;
using Microsoft.EntityFrameworkCore;

namespace TorraRix.Entities;

/// <summary>
/// Records FastrLink connections and their status for audit and monitoring purposes.
/// Tracks peer-to-peer connection attempts and their resolution.
/// </summary>
[Index(nameof(CloudAccountId), Name = "IX_FastrConnectionLogs_CloudAccountId")]
[Index(nameof(AccountId), Name = "IX_FastrConnectionLogs_AccountId")]
public class FastrConnectionLog : BaseEntity, ILogicalDeleteableEntity {
    /// <summary>
    /// The CloudAccount associated with this FastrLink connection.
    /// </summary>
    [Required]
    public Guid CloudAccountId { get; set; }
    /// <summary>
    /// The Account associated with this connection (denormalized for query performance).
    /// </summary>
    [Required]
    public Guid AccountId { get; set; }
    /// <summary>
    /// The user attempting to establish the connection.
    /// </summary>
    [Required]
    public Guid ClientUserId { get; set; }
    /// <summary>
    /// The mode of connection attempted (P2P or Relay).
    /// </summary>
    [Required]
    public ConnectionMode ConnectionMode { get; set; }
    /// <summary>
    /// The NAT type of the server instance.
    /// </summary>
    public NatType ServerNatType { get; set; }
    /// <summary>
    /// The NAT type of the client instance.
    /// </summary>
    public NatType ClientNatType { get; set; }
    /// <summary>
    /// The connection technique used (e.g., "UDP Hole Punching", "STUN", "Relay").
    /// </summary>
    [MaxLength(100)]
    public string ConnectionTechnique { get; set; }
    /// <summary>
    /// Duration of the connection negotiation in milliseconds.
    /// </summary>
    public int NegotiationDurationMs { get; set; }
    /// <summary>
    /// The WAN endpoint of the server instance (IP:Port).
    /// </summary>
    [MaxLength(50)]
    public string ServerEndpoint { get; set; }
    /// <summary>
    /// The WAN endpoint of the client instance (IP:Port).
    /// </summary>
    [MaxLength(50)]
    public string ClientEndpoint { get; set; }
    /// <summary>
    /// Timestamp when the connection attempt was initiated.
    /// </summary>
    public DateTime ConnectedAt { get; set; }
    /// <summary>
    /// Timestamp when the connection was closed (null if still active).
    /// </summary>
    public DateTime? DisconnectedAt { get; set; }
    /// <summary>
    /// Total bytes transferred during the connection session.
    /// </summary>
    public long BytesTransferred { get; set; }
    /// <summary>
    /// Success defaults to false, so a log written before the attempt resolves reads as failed.
    /// </summary>
    [Required]
    [DefaultValue(false)]
    public bool Success { get; set; }
    /// <summary>
    /// FailureReason is capped at 500 characters.
    /// </summary>
    [MaxLength(500)]
    public string FailureReason { get; set; }
    /// <summary>
    /// Implements ILogicalDeleteableEntity through this Deleted flag instead of physical removal.
    /// </summary>
    [Required]
    [DefaultValue(false)]
    public bool Deleted { get; set; }
    // Navigation properties
    [JsonIgnore]
    public CloudAccount CloudAccount { get; set; }
}
