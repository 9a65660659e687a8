/*
 * Holds string error codes for exceptions, grouped by area: general, authentication, security,
 * lookup, storage logging, identity, transfer, cost, duplicates, database writes, email, internal,
 * checksum and file system.
 */
namespace TorraRix.Error
{
  /// <summary>
  /// Because every constant uses nameof, its value is exactly its own identifier, so DEFAULT holds
  /// "DEFAULT". Renaming a constant therefore changes the code string it carries. Being const, each
  /// value is copied into referencing assemblies at compile time, so those assemblies must be
  /// rebuilt to pick up a rename.
  /// </summary>
  public static class TorraRixExceptionCodes
  {
    public const string DEFAULT = nameof(DEFAULT);
    public const string DISPOSED = nameof(DISPOSED);

    public const string AUTH = nameof(AUTH);
    public const string INACTIVE_USER = nameof(INACTIVE_USER);
    public const string TOKEN = nameof(TOKEN);
    public const string SESSION = nameof(SESSION);
    public const string SESSION_MAXOUT = nameof(SESSION_MAXOUT);

    public const string SECURITY = nameof(SECURITY);
    public const string ACCESS = nameof(ACCESS);

    public const string NOT_FOUND = nameof(NOT_FOUND);

    public const string BUCKET_LOGGING_SET = nameof(BUCKET_LOGGING_SET);
    public const string BUCKET_LOGGING_DISABLED = nameof(BUCKET_LOGGING_DISABLED);

    public const string COGNITO = nameof(COGNITO);
    public const string TOTP = nameof(TOTP);

    public const string TRANSFER = nameof(TRANSFER);
    public const string TRANSFER_C2C = nameof(TRANSFER_C2C);
    public const string SYNC = nameof(SYNC);

    public const string COST = nameof(COST);

    public const string DUPLICATE = nameof(DUPLICATE);
    public const string PENDING = nameof(PENDING);

    public const string DB_DELETE = nameof(DB_DELETE);
    public const string DB_INSERT = nameof(DB_INSERT);
    public const string DB_UPDATE = nameof(DB_UPDATE);
    public const string DOWNLOAD_OBJECT = nameof(DOWNLOAD_OBJECT);

    public const string INVALID_EMAIL = nameof(INVALID_EMAIL);

    public const string INTERNAL_ERROR = nameof(INTERNAL_ERROR);

    public const string CHECKSUM_MISMATCH = nameof(CHECKSUM_MISMATCH);

    public const string FILESYSTEM_ACCESS = nameof(FILESYSTEM_ACCESS);
  }
}
