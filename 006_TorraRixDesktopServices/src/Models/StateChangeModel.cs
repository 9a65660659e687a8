/*
 * Records a file's new state. Path, storage name and state are required; old path and sequence are
 * optional.
 */
using TorraRix.Desktop.Services.Core;

namespace TorraRix.Desktop.Services.Models;

public record struct StateChangeModel
{
    public required string Path { get; init; }
    public string OldPath { get; init; }
    public required string StorageName { get; init; }
    public required FileState State { get; init; }
    public long Sequence { get; init; }
}
