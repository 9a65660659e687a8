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
}
