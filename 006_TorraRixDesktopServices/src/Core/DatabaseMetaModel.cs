using LiteDB;

namespace TorraRix.Desktop.Services.Core;

/// <summary>
/// Local metadata pinned per user database file.
/// Stored in LiteDB separately from the file state rows.
/// </summary>
public record DatabaseMetaModel
{
    /// <summary>
    /// Fixed document id — one metadata row per database file.
    /// </summary>
    public const string DocumentId = "db";

    /// <summary>
    /// Holds DocumentId for the single metadata row; with the path-keyed file state rows in a
    /// separate store, the fixed key means an upsert replaces the row rather than adding a second
    /// one.
    /// </summary>
    [BsonId]
    public required string Id { get; init; }

    /// <summary>
    /// Generation marker of the database; used to force reset when it changes.
    /// </summary>
    public required string Generation { get; init; }

    /// <summary>
    /// UTC time when this database file was first created.
    /// </summary>
    public required DateTime CreatedUtc { get; init; }

    /// <summary>
    /// Set after the first full synchronization for this database has finished.
    /// </summary>
    public DateTime? InitialSyncCompletedUtc { get; init; }

    /// <summary>
    /// True when existing records were already adopted for this generation.
    /// </summary>
    public bool AdoptedExistingRecords { get; init; }
}
