using TorraRix.Servives;
using TorraRix.Log;

namespace TorraRix.Desktop.Services.Core
{
    /// <summary>
    /// Defines methods for encrypting and decrypting provider specific temporary files and for accessing encrypted
    /// data.
    /// </summary>
    public interface IFileEncryptor : IRunnableService, ILoggable
    {
        /// <summary>
        /// Asynchronously encrypts the specified file and saves the result to a new file.
        /// </summary>
        /// <param name="filePath">The path to the file to be encrypted.</param>
        /// <param name="transferId">When specified, updates the encryption status of a specific transfer tracked in ISyncDatabase.Transfers.</param>
        /// <returns>A task that represents the asynchronous encryption operation.</returns>
        Task Encrypt(string filePath);
        /// <summary>
        /// The default ignores the transfer id, so implementations that do not override it never
        /// update the tracked transfer's encryption status.
        /// </summary>
        Task Encrypt(string filePath, string transferId) => Encrypt(filePath);

        /// <summary>
        /// Asynchronously decrypts the contents of the specified encrypted file and save the decrypted data to disk.
        /// </summary>
        /// <param name="filePath">The path of the encrypted file to decrypt. Cannot be null or empty.</param>
        /// <param name="fileState">File state containing the encrypted key.</param>
        /// <returns>A task that represents the asynchronous decryption operation.</returns>
        Task Decrypt(string filePath, FileStateModel fileState);

        /// <summary>
        /// Asynchronously reads objects from the specified file.
        /// </summary>
        /// <param name="filePath">The path to the file to read objects from.</param>
        /// <returns>A task that represents the asynchronous read operation.</returns>
        Task ReadUnEncryptedObjects(string filePath);

        /// <summary>
        /// Removes the encrypted object associated with the specified file path.
        /// </summary>
        /// <param name="filePath">The path to the file whose associated encrypted object should be deleted. Cannot be null or empty.</param>
        Task DeleteEncryptedObjects(string filePath);

        /// <summary>
        /// Moves an encrypted local file and its associated encrypted metadata to a new local path.
        /// </summary>
        /// <remarks>
        /// Use this method to keep the encrypted local file, ObjectEncryption sidecar, and cloud-object tracking
        /// records together when the file path changes. The source encrypted file and metadata are removed after the
        /// move completes successfully.
        /// </remarks>
        /// <param name="oldLocalPath">Current local path of the encrypted file.</param>
        /// <param name="newLocalPath">New local path for the encrypted file.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        Task MoveEncryptedFileAsync(string oldLocalPath, string newLocalPath, CancellationToken cancellationToken = default);

        /// <summary>
        /// Copies an encrypted local file and its associated encrypted metadata to a new local path.
        /// </summary>
        /// <remarks>
        /// Use this method when duplicating an encrypted local cache entry, for example when a tracked cloud object is
        /// copied to another local path. Unlike <see cref="MoveEncryptedFileAsync"/>, the source encrypted file and
        /// metadata remain available after the operation completes.
        /// </remarks>
        /// <param name="oldLocalPath">Current local path of the encrypted file.</param>
        /// <param name="newLocalPath">New local path for the encrypted file.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        Task CopyEncryptedFileAsync(string oldLocalPath, string newLocalPath, CancellationToken cancellationToken = default);
    }
}
