namespace TorraRix.Desktop.Services.Core
{
    /// <summary>
    /// Provides a shared implementation for client-side file operations common to all cloud storage types.
    /// </summary>
    public interface IDriveOperationService
    {
        // ── File transfer operations ──

        /// <summary>
        /// Copies an object server-side within the same cloud storage — no data transfers locally.
        /// </summary>
        /// <param name="sourcePath">Virtual, case-sensitive source object path (e.g. "/folder/a.txt").</param>
        /// <param name="destPath">Virtual, case-sensitive destination path under which to drop the copy
        /// (e.g. "/other-folder/").</param>
        /// <returns>The virtual path of the resulting copy.</returns>
        Task<string> CopyObjectAsync(string sourcePath, string destPath, CancellationToken ct = default);

        /// <summary>
        /// Moves an object server-side within the same cloud storage — no data transfers locally.
        /// </summary>
        /// <param name="sourcePath">Virtual, case-sensitive source object path (e.g. "/folder/a.txt").</param>
        /// <param name="destPath">Virtual, case-sensitive destination path under which to drop the moved
        /// object (e.g. "/other-folder/").</param>
        /// <returns>The virtual path of the moved object.</returns>
        Task<string> MoveObjectAsync(string sourcePath, string destPath, CancellationToken ct = default);

        /// <summary>
        /// Renames an object server-side within the same parent directory.
        /// </summary>
        /// <param name="sourcePath">The virtual, case-sensitive source object path (e.g. "/folder/old.txt").</param>
        /// <param name="newName">The new name of the object (without parent path).</param>
        /// <returns>The virtual path of the renamed object.</returns>
        Task<string> RenameObjectAsync(string sourcePath, string newName, CancellationToken ct = default);
    }
}
