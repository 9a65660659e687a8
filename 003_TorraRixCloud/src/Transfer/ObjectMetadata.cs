namespace TorraRix.Cloud.Transfer;

/// <summary>
/// Mutable struct: copies do not share changes to ObjectId, Name, Sha256Checksum or IsUploading.
/// </summary>
public struct ObjectMetadata
{
    public string ObjectId { get; set; }

    public string Name { get; set; }

    public long Size { get; init; }

    public DateTime ModifiedDateUtc { get; init; }

    /// <summary>
    /// SHA256 checksum of the remote object content.
    /// </summary>
    public string Sha256Checksum { get; set; }

    public bool IsUploading { get; set; }

    /// <summary>
    /// Compares the remote object name against the expected local file name and
    /// reports whether they match.
    /// If either name is null or empty, this method returns true.
    /// </summary>
    /// <param name="expectedName">
    /// The name expected to be returned by the cloud provider.
    /// </param>
    /// <returns>True if names are equal; returns true when either name is not available.</returns>

    public readonly bool NameMatchesExpected(string expectedName)
    {
        // If a name is not available, it cannot be verified so it is treated as OK.
        if (string.IsNullOrEmpty(Name) || string.IsNullOrEmpty(expectedName))
            return true;


        // Ordinal comparison, so names differing only by case or Unicode normalization do not
        // match.
        return String.Equals(Name, expectedName, StringComparison.Ordinal);
    }
}
