/*
 * Two addressing styles, with PathStyle valued 0 and VirtualHostStyle valued 1.
 */
namespace TorraRix.Entities;

public enum AddressingModel
{
    PathStyle,
    VirtualHostStyle
}
