namespace Belnenia.Fastr.Tunnel.Turn;

/// <summary>
/// TURN attribute types per RFC 5766.
/// </summary>
public enum TurnAttributeType : ushort
{
    /// <summary>CHANNEL-NUMBER.</summary>
    ChannelNumber = 0x000C,

    /// <summary>LIFETIME.</summary>
    Lifetime = 0x000D,

    /// <summary>XOR-PEER-ADDRESS.</summary>
    XorPeerAddress = 0x0012,

    /// <summary>DATA.</summary>
    Data = 0x0013,

    /// <summary>XOR-RELAYED-ADDRESS.</summary>
    XorRelayedAddress = 0x0016,

    /// <summary>REQUESTED-TRANSPORT.</summary>
    RequestedTransport = 0x0019,

    /// <summary>DONT-FRAGMENT.</summary>
    DontFragment = 0x001A,

    /// <summary>RESERVATION-TOKEN.</summary>
    ReservationToken = 0x0022,
}
