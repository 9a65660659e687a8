/*
 * How a peer connection is made: direct, hole-punched peer-to-peer, or TURN relay.
 */
namespace TorraRix.Entities;

public enum ConnectionMode
{
    Direct = 0,
    P2PHolePunched = 1,
    TurnRelay = 2,
}
