/*
 * Requested package quantities: user counts by kind, storage and resource counts, plus log and SSO
 * flags. Unset members stay zero or false.
 */
namespace TorraRix.Desktop.Services.Models;

public struct PackageInquiry
{
    public int AdminUsers { get; set; }
    public int CreativeUsers { get; set; }
    public int StandardUsers { get; set; }
    public int Storage { get; set; }
    public int Connections { get; set; }
    public int Projects { get; set; }
    public int Teams { get; set; }
    public int Drives { get; set; }
    public int Syncs { get; set; }
    public bool Logs { get; set; }
    public bool SSO { get; set; }
}
