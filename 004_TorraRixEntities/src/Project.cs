/*
 * Defines a project that belongs to an account and links to shared cloud drives through
 * ProjectSharedCloudDrive rows, with Active and Deleted flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using TorraRix.Data;

namespace TorraRix.Entities;

public class Project : BaseEntity, IProject
{
    [Required]
    public Guid AccountId { get; set; }
    [Required]
    [MaxLength(100)]
    public string Name { get; set; }
    /// <summary>
    /// Unlike Name, Description has no MaxLength, so no length limit is declared for it.
    /// </summary>
    public string Description { get; set; }
    [Required]
    [DefaultValue(true)]
    public bool Active { get; set; }
    [Required]
    [DefaultValue(false)]
    public bool Deleted { get; set; }

    // Navigation properties
    [JsonIgnore]
    public Account Account { get; set; }
    [JsonIgnore]
    public ICollection<ProjectSharedCloudDrive> ProjectSharedCloudDrives { get; set; }
}
