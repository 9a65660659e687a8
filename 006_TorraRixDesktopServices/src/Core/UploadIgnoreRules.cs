namespace TorraRix.Desktop.Services.Core;

/// <summary>Rules to skip syncing certain paths to the cloud.</summary>
public static class UploadIgnoreRules
{
    /// <summary>True when the file should not be uploaded to the cloud.</summary>
    public static bool IsIgnoredUploadPath(string? path)
    {
        // Null or empty paths are never ignored.
        if (string.IsNullOrEmpty(path))
            return false;

        // Only the last extension counts, case-insensitively: photo.XMP is ignored, photo.xmp.bak
        // is not.
        return string.Equals(Path.GetExtension(path), ".xmp", StringComparison.OrdinalIgnoreCase);
    }
}
