using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using TorraRix.Data;

namespace TorraRix.Entities;

/// <summary>
/// Represents a FastrServer endpoint.
/// </summary>
public class FastrServer : BaseEntity, IFastrServer {
    /// <summary>
    /// The client <see cref="Account" /> this server belongs to.
    /// </summary>
    [Required]
    public Guid AccountId { get; set; }
    /// <summary>
    /// The <see cref="User" /> allowed to configure this server.
    /// </summary>
    [Required]
    public Guid UserId { get; set; }
    /// <summary>
    /// Name, ServiceUrl and Port are required; Port is stored as text, up to 10 characters.
    /// </summary>
    [Required]
    [MaxLength(100)]
    public string Name { get; set; }
    [Required]
    [MaxLength(100)]
    public string ServiceUrl { get; set; }
    [Required]
    [MaxLength(10)]
    public string Port { get; set; }
    [MaxLength(50)]
    public string Username { get; set; }
    /// <summary>
    /// Password is capped at 50 characters and is not marked NotLoggable here.
    /// </summary>
    [MaxLength(50)]
    public string Password { get; set; }
    /// <summary>
    /// Whether the FastrServer is available for use.
    /// </summary>
    [Required]
    [DefaultValue(true)]
    public bool Active { get; set; }
    /// <summary>
    /// Whether the server is shared with other accounts. Default is false.
    /// </summary>
    [Required]
    [DefaultValue(false)]
    public bool Shared { get; set; }
    /// <summary>
    /// Whether the server is dedicated to the client account (not shared). Default is true.
    /// </summary>
    [Required]
    [DefaultValue(true)]
    public bool Dedicated { get; set; }
    /// <summary>
    /// Shared and Dedicated are separate flags, and nothing in this class keeps them consistent.
    /// </summary>
    [Required]
    [DefaultValue(false)]
    public bool Deleted { get; set; }

    // Navigation properties
    [JsonIgnore]
    public Account Account { get; set; }
    [JsonIgnore]
    public User User { get; set; }
}
