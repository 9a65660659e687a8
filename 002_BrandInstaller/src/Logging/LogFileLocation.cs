namespace BrandInstaller.Logging;

/// <summary>
/// Resolved log directory and log file path of the current session.
/// </summary>
public sealed record LogFileLocation(string Directory, string FilePath);
