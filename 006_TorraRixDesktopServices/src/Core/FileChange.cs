using System.IO;

namespace TorraRix.Desktop.Services.Core;

/// <summary>
/// Represents a detected file system change.
/// </summary>
/// <param name="Path">The absolute path of the changed file.</param>
/// <param name="Type">The type of change (Created, Deleted, Renamed, Changed).</param>
public sealed record FileChange(string Path, WatcherChangeTypes Type);
