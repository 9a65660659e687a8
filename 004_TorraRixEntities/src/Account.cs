/*
 * Defines the tenant record that users and cloud accounts belong to, marked for auditing, with
 * Active, Deleted and SkipBilling flags and a subscription type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using TorraRix.Data;

namespace TorraRix.Entities;

[Auditable]
public class Account : BaseEntity, IAccount {
    [Required]
    [MaxLength(50)]
    public string Name { get; set; }
    [MaxLength(255)]
    public string Description { get; set; }
    [Required]
    [DefaultValue(AccountSubscriptionType.Yearly)]
    public AccountSubscriptionType SubscriptionType { get; set; }
    /// <summary>
    /// DefaultValue is only metadata, and nothing in this class assigns true, so code that builds
    /// an Account directly must set Active itself.
    /// </summary>
    [Required]
    [DefaultValue(true)]
    public bool Active { get; set; }
    [Required]
    [DefaultValue(false)]
    public bool Deleted { get; set; }
    [Required]
    [DefaultValue(false)]
    public bool SkipBilling { get; set; }
    /// <summary>
    /// Required cannot fail on a non-nullable DateTime; an unset value is DateTime.MinValue.
    /// </summary>
    [Required]
    public DateTime SkipBillingDate { get; set; }
    [Required]
    public DateTime CreateDate { get; set; }
    // Navigation properties
    [JsonIgnore]
    public ICollection<User> Users { get; set; }
    /// <summary>
    /// Both navigation collections are excluded from JSON, so serializing an Account does not pull
    /// in its users or cloud accounts.
    /// </summary>
    [JsonIgnore]
    public ICollection<CloudAccount> CloudAccounts { get; set; }
}
