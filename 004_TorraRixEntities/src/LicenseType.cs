/*
 * Licence tiers from Trial at 0, the default, up to Enterprise at 3.
 */
namespace TorraRix.Entities;

public enum LicenseType
{
    Trial = 0,
    Standard = 1,
    Professional = 2,
    Enterprise = 3
}
