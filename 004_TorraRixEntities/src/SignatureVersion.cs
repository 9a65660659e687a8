/*
 * Signature versions V2 (0) and V4 (1), with Version2 and Version4 as aliases.
 */
namespace TorraRix.Entities;

public enum SignatureVersion
{
    V2,
    V4,
    Version2 = V2,
    Version4 = V4
}
