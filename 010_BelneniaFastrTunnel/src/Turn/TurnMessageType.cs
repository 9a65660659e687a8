namespace Belnenia.Fastr.Tunnel.Turn;

/// <summary>
/// TURN message types per RFC 5766.
/// </summary>
public enum TurnMessageType : ushort
{
    /// <summary>TURN Allocate Request.</summary>
    AllocateRequest = 0x0003,

    /// <summary>TURN Allocate Response.</summary>
    AllocateResponse = 0x0103,

    /// <summary>TURN Allocate Error Response.</summary>
    AllocateErrorResponse = 0x0113,

    /// <summary>TURN Refresh Request.</summary>
    RefreshRequest = 0x0004,

    /// <summary>TURN Refresh Response.</summary>
    RefreshResponse = 0x0104,

    /// <summary>TURN Send Indication.</summary>
    SendIndication = 0x0016,

    /// <summary>TURN Data Indication.</summary>
    DataIndication = 0x0017,

    /// <summary>TURN CreatePermission Request.</summary>
    CreatePermissionRequest = 0x0008,

    /// <summary>TURN CreatePermission Response.</summary>
    CreatePermissionResponse = 0x0108,

    /// <summary>TURN CreatePermission Error Response.</summary>
    CreatePermissionErrorResponse = 0x0118,

    /// <summary>TURN ChannelBind Request.</summary>
    ChannelBindRequest = 0x0009,

    /// <summary>TURN ChannelBind Response.</summary>
    ChannelBindResponse = 0x0109,

    /// <summary>TURN ChannelBind Error Response.</summary>
    ChannelBindErrorResponse = 0x0119,
}
