using System.Security.Cryptography;

namespace Belnenia.Fastr.Tunnel.HolePunch;

/// <summary>
/// UDP hole-punch probe packet.
/// </summary>
public class PunchPacket
{
    /// <summary>
    /// Fixed packet size: 4 magic + 16 session ID + 32 HMAC = 52 bytes.
    /// </summary>
    public const int PacketSize = 52;

    private static readonly byte[] Magic = { 0xFA, 0x57, 0x50, 0x32 };

    /// <summary>
    /// 16-byte session ID.
    /// </summary>
    public byte[] SessionId { get; set; } = new byte[16];

    /// <summary>
    /// 32-byte HMAC-SHA256 of the session ID using the pairing shared secret.
    /// </summary>
    public byte[] Hmac { get; set; } = new byte[32];

    /// <summary>
    /// Creates a new punch packet with the given session ID and shared secret.
    /// </summary>
    public static PunchPacket Create(byte[] sessionId, byte[] sharedSecret)
    {
        var packet = new PunchPacket();
        // Session IDs longer than 16 bytes are truncated and shorter ones are zero-padded, so the
        // peer must pad or truncate the same way for the HMAC to match.
        Array.Copy(sessionId, packet.SessionId, Math.Min(sessionId.Length, 16));

        using var hmac = new HMACSHA256(sharedSecret);
        // The HMAC covers only the padded session ID, so the same secret and session always yield
        // the same packet bytes.
        packet.Hmac = hmac.ComputeHash(packet.SessionId);

        return packet;
    }

    /// <summary>
    /// Serializes the packet to bytes.
    /// </summary>
    public byte[] Serialize()
    {
        var buffer = new byte[PacketSize];
        Magic.CopyTo(buffer, 0);
        SessionId.CopyTo(buffer, 4);
        Hmac.CopyTo(buffer, 20);
        return buffer;
    }

    /// <summary>
    /// Deserializes a packet from bytes. Returns null if invalid.
    /// </summary>
    public static PunchPacket? Deserialize(byte[] data)
    {
        // Longer datagrams are accepted and bytes beyond the first 52 are ignored.
        if (data.Length < PacketSize)
            return null;

        if (data[0] != Magic[0] || data[1] != Magic[1] || data[2] != Magic[2] || data[3] != Magic[3])
            return null;

        // The range slices copy into new arrays, so the packet does not share the receive buffer.
        return new PunchPacket
        {
            SessionId = data[4..20],
            Hmac = data[20..PacketSize]
        };
    }

    /// <summary>
    /// Validates the HMAC using the shared secret.
    /// </summary>
    public bool ValidateHmac(byte[] sharedSecret)
    {
        using var hmac = new HMACSHA256(sharedSecret);
        var computed = hmac.ComputeHash(SessionId);
        // A fixed-time comparison keeps the check from leaking how many leading bytes matched; a
        // length mismatch returns false.
        return CryptographicOperations.FixedTimeEquals(computed, Hmac);
    }
}
