using TorraRix.Entities;

namespace TorraRix.Desktop.Services.Models
{
    /// <summary>
    /// Both structs are null in every string in a default instance, and Shared is false.
    /// </summary>
    public struct DropboxAuthorizationCallbackRequest
    {
        public string Code { get; set; }

        public string State { get; set; }

        public string RedirectURL { get; set; }

    }



    /// <summary>
    /// Represent a Dropbox Generate URL Request
    /// </summary>
    public struct DropboxGenerateURLRequest
    {

        /// <summary>
        /// Gets or Sets the redirect URL.   Must already be encoded.
        /// </summary>
        public string RedirectURL { get; set; }


        /// <summary>
        /// Gets or Sets the name of the cloud account we are connecting to.
        /// </summary>
        public string CloudName { get; set; }


        /// <summary>
        /// Gets or Sets whether to connect to user or shared drive
        /// </summary>
        public bool Shared { get; set; }
    }
}
