/*
 * Immutable value record for one stored object. All its required members must be set at creation,
 * and its modified date is normalized when assigned.
 */
using TorraRix.Desktop.Services.Core;

namespace TorraRix.Desktop.Services.Models;

public record struct ObjectInfoModel
{
    private readonly DateTime _lastModifiedDate;

    public required string DriveName { get; init; }
    public required string BucketName { get; init; }
    public required string Path { get; init; }
    public required long Size { get; init; }

    public required DateTime LastModifiedDate
    {
        get => _lastModifiedDate;
        // Because normalizing happens in the init accessor, a with-expression that sets this date
        // also runs FileTimestamps.NormalizeToUtc, so callers' raw values never reach the field.
        init => _lastModifiedDate = FileTimestamps.NormalizeToUtc(value);
    }

    public required FileState State { get; init; }
    public required bool IsDirectory { get; init; }
    public required bool Found { get; init; }
    public required string Id { get; init; }
}
