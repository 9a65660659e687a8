/*
 * Identifies one object to delete by its key in a named storage, along with the cloud account and
 * Id.
 */
using TorraRix.Desktop.Services.Core;
using TorraRix.Entities;
using System;

namespace TorraRix.Desktop.Services.Models
{
    /// <summary>
    /// Represent a Delete Object request
    /// </summary>
    public struct DeleteObjectRequest
    {
        public CloudAccount CloudAccount { get; set; }
        public string StorageName { get; set; }
        public string Key { get; set; }
        public string Id { get; set; }
    }
}
