using System.Net;
using System.Security.Cryptography;

namespace Belnenia.Fastr.Tunnel.Stun;

/// <summary>
/// STUN message implementation according to RFC 5389
/// Handles creation and parsing of STUN messages for NAT traversal
/// </summary>
public class StunMessage
{
    // RFC 5389 defines this as the value for the "magic cookie" field
    public const uint MagicCookie = 0x2112A442;
    /// <summary>
    /// 2-byte type, 2-byte length, 4-byte magic cookie and 12-byte transaction ID.
    /// </summary>
    public const int HeaderSize = 20;

    public StunMessageType MessageType { get; set; }
    public byte[] TransactionId { get; set; } = new byte[12];
    public Dictionary<StunAttributeType, byte[]> Attributes { get; set; } = new();

    /// <summary>
    /// Create a STUN Binding Request to discover our public endpoint
    /// </summary>
    public static StunMessage CreateBindingRequest()
    {
        var message = new StunMessage
        {
            MessageType = StunMessageType.BindingRequest,
            TransactionId = new byte[12]
        };
        // The transaction ID is random so replies can be matched to this request.
        RandomNumberGenerator.Fill(message.TransactionId);
        return message;
    }

    /// <summary>
    /// Serialize the STUN message to a byte array
    /// </summary>
    public byte[] Serialize()
    {
        var size = 0;
        foreach (var attr in Attributes)
        {
            var valueLen = attr.Value.Length;
            // Attribute values are padded to a 4-byte boundary; for example a 5-byte value takes 8
            // bytes, plus 4 for the type and length.
            var padded = (valueLen + 3) & ~3;
            size += 4 + padded;
        }

        var buffer = new byte[HeaderSize + size];
        var span = buffer.AsSpan();

        // Message Type (2 bytes)
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(span[0..2], (ushort)MessageType);
        // Message Length (2 bytes)
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(span[2..4], (ushort)size);
        // Magic Cookie (4 bytes)
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(span[4..8], MagicCookie);
        // Transaction ID (12 bytes)
        TransactionId.CopyTo(span[8..HeaderSize]);

        var offset = HeaderSize;
        foreach (var attr in Attributes)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(span[offset..(offset + 2)], (ushort)attr.Key);
            offset += 2;
            // The unpadded length is written, while the offset advances by the padded size; the
            // padding bytes stay zero from the new buffer.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(span[offset..(offset + 2)], (ushort)attr.Value.Length);
            offset += 2;
            attr.Value.CopyTo(span[offset..]);
            var padded = (attr.Value.Length + 3) & ~3;
            offset += padded;
        }

        return buffer;
    }

    /// <summary>
    /// Parse a STUN message from a byte array
    /// </summary>
    public static StunMessage? Deserialize(byte[] data)
    {
        if (data.Length < HeaderSize)
            return null;

        var span = data.AsSpan();
        var messageType = (StunMessageType)System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(span[0..2]);
        var messageLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(span[2..4]);
        var magicCookie = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(span[4..8]);

        // A wrong cookie marks the packet as not a STUN message as defined by RFC 5389, so it is
        // dropped.
        if (magicCookie != MagicCookie)
            return null;

        // Trailing bytes beyond the declared length are allowed and ignored.
        if (data.Length < HeaderSize + messageLength)
            return null;

        var result = new StunMessage
        {
            MessageType = messageType,
            TransactionId = span[8..HeaderSize].ToArray()
        };

        var offset = HeaderSize;
        // Parsing stops at the declared message length, not at the buffer end.
        while (offset + 4 <= HeaderSize + messageLength)
        {
            var attrType = (StunAttributeType)System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(span[offset..(offset + 2)]);
            var attrLen = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(span[(offset + 2)..(offset + 4)]);

            // A truncated attribute ends parsing silently, and attributes read before it are kept.
            if (offset + 4 + attrLen > data.Length)
                break;

            var attrValue = span[(offset + 4)..(offset + 4 + attrLen)].ToArray();
            // A repeated attribute type overwrites the earlier value, so only the last one is
            // kept.
            result.Attributes[attrType] = attrValue;

            var padded = (attrLen + 3) & ~3;
            offset += 4 + padded;
        }

        return result;
    }

    /// <summary>
    /// Extract the public endpoint from the XOR-MAPPED-ADDRESS attribute.
    /// This unmaps the transformation using the magic cookie.
    /// </summary>
    public IPEndPoint? GetXorMappedAddress()
    {
        // XOR-MAPPED-ADDRESS is preferred; plain MAPPED-ADDRESS is used only when it is absent.
        if (!Attributes.TryGetValue(StunAttributeType.XorMappedAddress, out var value))
        {
            // Try regular MAPPED-ADDRESS as fallback
            if (Attributes.TryGetValue(StunAttributeType.MappedAddress, out var mappedValue))
                return ParseMappedAddress(mappedValue);
            return null;
        }

        return ParseXorMappedAddress(value);
    }

    /// <summary>
    /// Extract the endpoint from the OTHER-ADDRESS (or CHANGED-ADDRESS) attribute.
    /// </summary>
    public IPEndPoint? GetOtherAddress()
    {
        if (!Attributes.TryGetValue(StunAttributeType.OtherAddress, out var value) &&
            !Attributes.TryGetValue(StunAttributeType.ChangedAddress, out value))
            return null;

        return ParseMappedAddress(value);
    }

    private IPEndPoint? ParseXorMappedAddress(byte[] data)
    {
        // Format: Reserved (1 byte) + Family (1 byte) + Port (2 bytes) + IP (4 or 16 bytes)
        // XOR-MAPPED-ADDRESS: Port and IP are XORed with magic cookie
        if (data.Length < 8)
            return null;

        var family = data[1];
        var portRaw = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(2, 2));

        // XOR Port with magic cookie (upper 16 bits)
        var port = portRaw ^ (ushort)(MagicCookie >> 16);

        // IPv6 families return null because their XOR also needs the transaction ID, which is not
        // passed in here.
        if (family == 0x01) // IPv4
        {
            var ipRaw = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4, 4));
            var ipValue = ipRaw ^ MagicCookie; // XOR IP with magic cookie
            var ipBytes = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(ipBytes, ipValue);
            var ip = new IPAddress(ipBytes);
            return new IPEndPoint(ip, port);
        }

        return null;
    }

    private static IPEndPoint? ParseMappedAddress(byte[] data)
    {
        if (data.Length < 8)
            return null;

        var family = data[1];
        var port = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(2, 2));

        if (family == 0x01) // IPv4
        {
            var ip = new IPAddress(data[4..8]);
            return new IPEndPoint(ip, port);
        }

        return null;
    }
}
