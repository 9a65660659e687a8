/*
 * Stores a logging endpoint setting for an account: a token, a server address, a port held as a
 * string of at most 10 characters, an Active flag and a LogProvider.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using TorraRix.Data;

namespace TorraRix.Entities;

public class AccountLogSetting : BaseEntity, IAccountLogSetting {
    [Required]
    public Guid AccountId { get; set; }
    [Required]
    [MaxLength(100)]
    public string Token { get; set; }
    [Required]
    [MaxLength(100)]
    public string ServerAddress { get; set; }
    /// <summary>
    /// The port is text, so no numeric range check happens here; validation covers only presence
    /// and length.
    /// </summary>
    [Required]
    [MaxLength(10)]
    public string ServicePort { get; set; }
    [Required]
    public bool Active { get; set; }
    [Required]
    public LogProvider Provider { get; set; }
    // Navigation properties
    [JsonIgnore]
    public Account Account { get; }
}
