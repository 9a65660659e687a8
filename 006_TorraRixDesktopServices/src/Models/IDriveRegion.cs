/*
 * Pairs a region's Name with its Code.
 */
namespace TorraRix.Desktop.Services.Models
{
    public class IDriveRegion
    {
        public string Name { get; set; }
        public string Code { get; set; }
    }
}
