using System.Net;
using Microsoft.Extensions.Logging;

namespace Belnenia.Fastr.Tunnel.Turn;

/// <summary>
/// Represents a TURN allocation - a relay address provided by the TURN server
/// </summary>
public class TurnAllocation
{
    /// <summary>
    /// The relayed transport address assigned by the TURN server
    /// </summary>
    public IPEndPoint? RelayedAddress { get; set; }

    /// <summary>
    /// The server reflexive (mapped) address discovered during allocation
    /// </summary>
    public IPEndPoint? MappedAddress { get; set; }

    /// <summary>
    /// The TURN server endpoint
    /// </summary>
    public IPEndPoint? ServerEndpoint { get; set; }

    /// <summary>
    /// When this allocation expires
    /// </summary>
    public DateTime ExpiresAt { get; set; }

    /// <summary>
    /// Lifetime in seconds
    /// </summary>
    public int LifetimeSeconds { get; set; }

    /// <summary>
    /// Transaction ID used for this allocation
    /// </summary>
    public byte[] TransactionId { get; set; } = new byte[12];

    /// <summary>
    /// Whether allocation is still valid
    /// </summary>
    public bool IsExpired => DateTime.UtcNow >= ExpiresAt;
}

/// <summary>
/// Channel binding for a peer on the TURN allocation
/// </summary>
public class TurnChannelBinding
{
    public ushort ChannelNumber { get; set; }
    public IPEndPoint PeerEndpoint { get; set; } = null!;
    public DateTime ExpiresAt { get; set; }
    public bool IsExpired => DateTime.UtcNow >= ExpiresAt;

    /// <summary>
    /// Wrap data with channel header for sending
    /// </summary>
    public byte[] WrapData(byte[] data)
    {
        // Rounds up to a multiple of 4, e.g. 5 bytes pads to 8, giving an 12-byte packet; the
        // trailing pad bytes stay zero.
        int paddedLength = (data.Length + 3) & ~3;
        var packet = new byte[4 + paddedLength];

        packet[0] = (byte)(ChannelNumber >> 8);
        packet[1] = (byte)(ChannelNumber & 0xFF);
        // The header stores the unpadded length, so the receiver can drop the padding.
        packet[2] = (byte)(data.Length >> 8);
        packet[3] = (byte)(data.Length & 0xFF);

        Array.Copy(data, 0, packet, 4, data.Length);
        return packet;
    }

    /// <summary>
    /// Unwrap channel data
    /// </summary>
    public static (ushort Channel, byte[]? Data) UnwrapData(byte[] message)
    {
        // Fewer than 4 bytes cannot hold the channel and length header.
        if (message.Length < 4) return (0, null);

        ushort channel = (ushort)((message[0] << 8) | message[1]);
        ushort length = (ushort)((message[2] << 8) | message[3]);

        // Only channel numbers 0x4000 to 0x7FFF are accepted; anything else yields channel 0 with
        // no data.
        if (channel < 0x4000 || channel > 0x7FFF)
            return (0, null);

        // A truncated message returns the channel but null data, so callers can tell a short
        // packet from a bad channel.
        if (message.Length < 4 + length)
            return (channel, null);

        var data = new byte[length];
        Array.Copy(message, 4, data, 0, length);

        return (channel, data);
    }
}
