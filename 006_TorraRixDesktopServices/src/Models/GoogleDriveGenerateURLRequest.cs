using TorraRix.Entities;

namespace TorraRix.Desktop.Services.Models
{
    /// <summary>
    /// Represent a Google Drive Generate URL Request
    /// </summary>
    public struct GoogleDriveGenerateURLRequest
    {

        /// <summary>
        /// The name of the cloud account we are connecting to.
        /// </summary>
        public string CloudName { get; set; }

        /// <summary>
        /// Null in a default instance. Shared is false by default, which selects the user drive.
        /// </summary>
        public string RedirectURL { get; set; }


        /// <summary>
        /// Whether we are connecting to a user drive or shared drive.   Drive ID will be the team id after showing
        /// all files.
        /// </summary>
        public bool Shared { get; set; }
    }
}
