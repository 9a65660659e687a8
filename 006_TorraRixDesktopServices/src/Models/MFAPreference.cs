/*
 * Switches MFA on or off; the accompanying user code is marked NotLoggable.
 */
using TorraRix.Log;

namespace TorraRix.Desktop.Services.Models
{
    public struct MFAPreference
    {
        public bool Enabled { get; set; }

        [NotLoggable]
        public string UserCode { get; set; }
    }
}
