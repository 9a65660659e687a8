/*
 * Entity for one sync run, created with the current UTC date, Processing status and zero object
 * counts, plus an error text that ISyncCycle does not expose.
 */
using TorraRix.Data;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Entities;

public class SyncCycle : BaseEntity, ISyncCycle
{
    [Required] public DateTime Date { get; set; } = DateTime.UtcNow;
    [Required, DefaultValue(SyncCycleStatus.Processing)] public SyncCycleStatus Status { get; set; } = SyncCycleStatus.Processing;
    [Required, DefaultValue(0)] public int InsertedObjects { get; set; } = 0;
    [Required, DefaultValue(0)] public int DeletedObjects { get; set; } = 0;
    [DefaultValue("")] public string Error { get; set; }
}
