using System.Collections.Generic;

namespace BrandInstaller.Services.Interfaces;

/// <summary>
///     Result of a copy-on-changes operation.
/// </summary>
/// <param name="ChangedFiles">
///     Destination file paths that have been (re)copied.
/// </param>
/// <param name="UnchangedCount">Number of source files left untouched.</param>
public sealed record FileReplacementResult(
    IReadOnlyCollection<string> ChangedFiles,
    int UnchangedCount);
