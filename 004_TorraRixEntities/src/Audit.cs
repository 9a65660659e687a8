/*
 * Records one audited operation, giving which entity, which user, what operation, when, and a
 * Value string, with database indexes on the entity, date and operation columns.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using TorraRix.Data;
using Microsoft.EntityFrameworkCore;

namespace TorraRix.Entities;

[Index(nameof(EntityId), Name = "IX_Audit_EntityId")]
[Index(nameof(Date), Name = "IX_Audit_Date")]
[Index(nameof(Operation), Name = "IX_Audit_Operation")]
public class Audit : BaseEntity {
    /// <summary>
    /// EntityId has no navigation property, so this class declares no foreign key to any particular
    /// table.
    /// </summary>
    [Required]
    public Guid EntityId { get; set; }
    [Required]
    public Guid UserId { get; set; }
    [Required]
    public AuditOperation Operation { get; set; }
    [Required]
    public DateTime Date { get; set; }
    [Required]
    public string Value { get; set; }
    [JsonIgnore]
    public User User { get; set; }
}
