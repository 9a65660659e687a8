namespace TorraRix.Desktop.Services.Core
{
    /// <summary>
    /// Represents a download operation for an item, including its path and current state.
    /// </summary>
    public record struct ItemDownload()
    {
        /// <summary>
        /// Gets or sets the file system path associated with this instance.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Downloading means a kept copy and Reading a temporary one; this decides the final state
        /// and whether the file is encrypted.
        /// </summary>
        public FileState State { get; set; }
    }
}
