namespace TorraRix.Desktop.Services.Core;

/// <summary>
/// True UTC timestamps for desktop file I/O and API.
/// </summary>
/// <remarks>
/// Unqualified <c>DateTime</c> values are <b>not</b> UTC — the BCL treats them as local for
/// comparison and <see cref="File.SetLastWriteTimeUtc(string, DateTime)"/>, which writes wrong
/// OS mtimes. Normalize at every boundary.
/// </remarks>
public static class FileTimestamps
{
    public static DateTime NormalizeToUtc(DateTime value)
    {
        // Unspecified values are assumed already UTC and only relabeled; converting them would
        // shift the time by the local offset.
        return value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),

            // Kind == Unspecified: never invoke Kind-sensitive conversion on this value
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };
    }

    /// <summary>
    /// Normalizes again so a caller passing a Local value still writes the correct OS mtime.
    /// </summary>
    public static void SetLastWriteTimeFromUtc(string path, DateTime valueUtc)
    {
        File.SetLastWriteTimeUtc(path, NormalizeToUtc(valueUtc));
    }
}
