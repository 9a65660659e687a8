namespace TorraRix.Desktop.Services.Models
{
    /// <summary>
    /// Represents the request payload required to create a new directory (folder) within a cloud storage bucket.
    /// </summary>
    /// <remarks>This class encapsulates the information necessary to specify where a new directory should
    /// be created and what its name should be. It is typically used as input for cloud storage API operations that
    /// manage directory creation.</remarks>
    public class MakeDirectoryRequest
    {
        /// <summary>
        /// Gets or sets the name of the directory to create within the cloud storage bucket.
        /// </summary>
        public string DirectoryName { get; set; }

        /// <summary>
        /// Gets or sets the path specifying the location where the directory will be created.
        /// </summary>
        public string Path { get; set; }
    }
}
