/*
 * Entity for a project in an account, with per-user and per-group permission collections; these
 * and the Account navigation are skipped in JSON output.
 */
using TorraRix.Data;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace TorraRix.Entities;

public class Project : BaseEntity, IProject
{
    [Required] public Guid AccountId { get; set; }
    [MaxLength(255), Required] public string Name { get; set; }
    [DefaultValue("")] public string Description { get; set; }
    [Required, DefaultValue(true)] public bool Active { get; set; }

    [JsonIgnore] public Account Account { get; set; }
    /// <summary>
    /// Both collections start as empty lists, so a new project never holds a null collection.
    /// </summary>
    [JsonIgnore] public ICollection<UserProjectPermission> UserProjectPermissions { get; set; } = [];
    [JsonIgnore] public ICollection<UserGroupProjectPermission> UserGroupProjectPermissions { get; set; } = [];
}
