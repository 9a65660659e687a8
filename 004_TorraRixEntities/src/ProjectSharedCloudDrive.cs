/*
 * A join entity that pairs one Project with one SharedCloudDrive; both navigations are excluded
 * from JSON, so serializing it gives the ids without the related objects.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using TorraRix.Data;

namespace TorraRix.Entities;

public class ProjectSharedCloudDrive : BaseEntity
{
    [Required]
    public Guid ProjectId { get; set; }
    [Required]
    public Guid SharedCloudDriveId { get; set; }

    // Navigation properties
    [JsonIgnore]
    public Project Project { get; set; }
    [JsonIgnore]
    public SharedCloudDrive SharedCloudDrive { get; set; }
}
