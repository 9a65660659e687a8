namespace Belnenia.Fastr.Tunnel.Stun;

/// <summary>
/// STUN attribute types per RFC 5389.
/// </summary>
public enum StunAttributeType : ushort
{
    /// <summary>MAPPED-ADDRESS (plain address, used in legacy responses).</summary>
    MappedAddress = 0x0001,

    /// <summary>CHANGE-REQUEST.</summary>
    ChangeRequest = 0x0003,

    /// <summary>SOURCE-ADDRESS.</summary>
    SourceAddress = 0x0004,

    /// <summary>CHANGED-ADDRESS.</summary>
    ChangedAddress = 0x0005,

    /// <summary>USERNAME.</summary>
    Username = 0x0006,

    /// <summary>MESSAGE-INTEGRITY.</summary>
    MessageIntegrity = 0x0008,

    /// <summary>ERROR-CODE.</summary>
    ErrorCode = 0x0009,

    /// <summary>XOR-MAPPED-ADDRESS.</summary>
    XorMappedAddress = 0x0020,

    /// <summary>REALM.</summary>
    Realm = 0x0014,

    /// <summary>NONCE.</summary>
    Nonce = 0x0015,

    /// <summary>SOFTWARE.</summary>
    Software = 0x8022,

    /// <summary>FINGERPRINT.</summary>
    Fingerprint = 0x8028,

    /// <summary>OTHER-ADDRESS.</summary>
    OtherAddress = 0x802C,

    // TURN attributes (RFC 5766), the codes of TurnAttributeType under the names TurnClient uses.
    ChannelNumber = Turn.TurnAttributeType.ChannelNumber,
    Lifetime = Turn.TurnAttributeType.Lifetime,
    XorPeerAddress = Turn.TurnAttributeType.XorPeerAddress,
    Data = Turn.TurnAttributeType.Data,
    XorRelayedAddress = Turn.TurnAttributeType.XorRelayedAddress,
    EvenPort = 0x0018,
    RequestedTransport = Turn.TurnAttributeType.RequestedTransport,
}
