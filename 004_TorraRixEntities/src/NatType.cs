/*
 * NAT kinds numbered 0 to 5, with None at 0 and Unknown at 5.
 */
namespace TorraRix.Entities;

public enum NatType
{
    None = 0,
    FullCone = 1,
    RestrictedCone = 2,
    PortRestricted = 3,
    Symmetric = 4,
    Unknown = 5
}
