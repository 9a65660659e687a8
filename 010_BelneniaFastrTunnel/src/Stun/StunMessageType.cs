namespace Belnenia.Fastr.Tunnel.Stun;

/// <summary>
/// STUN message types.
/// </summary>
public enum StunMessageType : ushort
{
    /// <summary>STUN Binding Request.</summary>
    BindingRequest = 0x0001,

    /// <summary>STUN Binding Response.</summary>
    BindingResponse = 0x0101,

    /// <summary>STUN Binding Error Response.</summary>
    BindingErrorResponse = 0x0111,

    // TURN methods (RFC 5766), the codes of TurnMessageType under the names TurnClient uses.
    AllocateRequest = Turn.TurnMessageType.AllocateRequest,
    AllocateSuccess = Turn.TurnMessageType.AllocateResponse,
    AllocateError = Turn.TurnMessageType.AllocateErrorResponse,
    RefreshRequest = Turn.TurnMessageType.RefreshRequest,
    RefreshSuccess = Turn.TurnMessageType.RefreshResponse,
    CreatePermissionRequest = Turn.TurnMessageType.CreatePermissionRequest,
    CreatePermissionSuccess = Turn.TurnMessageType.CreatePermissionResponse,
    ChannelBindRequest = Turn.TurnMessageType.ChannelBindRequest,
    ChannelBindSuccess = Turn.TurnMessageType.ChannelBindResponse,
    DataIndication = Turn.TurnMessageType.DataIndication,
}
