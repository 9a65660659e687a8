/*
 * Stores one account's log-forwarding target: token, server address, port kept as text, active
 * flag and provider, with the owning Account navigation left out of JSON output.
 */
using TorraRix.Data;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace TorraRix.Entities;

public class AccountLogSetting : BaseEntity, IAccountLogSetting
{
    [Required] public Guid AccountId { get; set; }
    [MaxLength(1000), Unicode(false), Required] public string Token { get; set; }
    [MaxLength(255), Unicode(false), Required] public string ServerAddress { get; set; }
    [MaxLength(25), Unicode(false), Required] public string ServicePort { get; set; }
    [Required, DefaultValue(true)] public bool Active { get; set; }
    /// <summary>
    /// LogProvider names only Splunk, valued 1, so the CLR default 0 has no name.
    /// </summary>
    [Required] public LogProvider Provider { get; set; }

    [JsonIgnore] public Account Account { get; set; }
}
