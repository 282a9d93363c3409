/*
 * Frames each control message as a 2-byte big-endian type and a 4-byte big-endian length ahead of
 * a protobuf body, and builds voice packets from prefix-based variable-length integers. Serialize
 * produces the body that WriteAsync frames, ReadAsync returns the type and body for Deserialize,
 * and ReadVarInt decodes what WriteVarInt encodes.
 */
namespace Roip.Dispatch;

using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ProtoBuf;

public static class Wire
{
    public static byte[] Serialize<T>(T message)
    {
        using var stream = new MemoryStream();
        Serializer.Serialize(stream, message);
        return stream.ToArray();
    }

    public static T Deserialize<T>(byte[] body)
    {
        using var stream = new MemoryStream(body);
        return Serializer.Deserialize<T>(stream);
    }

    public static async Task WriteAsync(Stream stream, ushort type, byte[] body, CancellationToken ct)
    {
        var output = new byte[body.Length + 6];
        BinaryPrimitives.WriteUInt16BigEndian(output, type);
        BinaryPrimitives.WriteInt32BigEndian(output.AsSpan(2), body.Length);
        body.CopyTo(output, 6);
        await stream.WriteAsync(output, ct).ConfigureAwait(false);
    }

    public static async Task<(ushort Type, byte[] Body)> ReadAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[6];
        await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(2));
        // The signed length is checked before allocating, so a negative value or one over 4 MiB
        // cannot force a huge buffer.
        if (length is < 0 or > 4 * 1024 * 1024)
        {
            throw new InvalidDataException("Invalid control message length");
        }

        var body = new byte[length];
        await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        return (BinaryPrimitives.ReadUInt16BigEndian(header), body);
    }

    public static ulong ReadVarInt(ReadOnlySpan<byte> data, ref int offset)
    {
        if (offset >= data.Length)
        {
            throw new InvalidDataException("Unexpected EOF reading VarInt");
        }

        var first = data[offset++];
        if (first < 0x80)
        {
            return first;
        }

        // The high bits of the first byte give the count of following bytes. The prefixes 0xF4 and
        // 0xF0 carry no value bits, and the other prefixes from 0xF1 up are rejected.
        var extra = first switch
        {
            0xF4 => 8,
            0xF0 => 4,
            >= 0xF0 => throw new InvalidDataException("Unsupported VarInt prefix"),
            >= 0xE0 => 3,
            >= 0xC0 => 2,
            _ => 1,
        };
        var value = extra switch
        {
            3 => (ulong)(first & 0x0F),
            2 => (ulong)(first & 0x1F),
            1 => (ulong)(first & 0x3F),
            _ => 0UL,
        };

        if (offset + extra > data.Length)
        {
            throw new InvalidDataException("VarInt exceeds packet length");
        }

        for (var index = 0; index < extra; index++)
        {
            // The following bytes are appended most significant first: 0x81 0x2C gives 1 from the
            // prefix, then (1 << 8) | 0x2C = 300.
            value = (value << 8) | data[offset++];
        }

        return value;
    }

    public static int WriteVarInt(ulong value, Span<byte> output)
    {
        if (value < 0x80)
        {
            output[0] = (byte)value;
            return 1;
        }

        var (extraBytes, prefix) = value switch
        {
            < 0x4000 => (1, 0x80),
            < 0x200000 => (2, 0xC0),
            < 0x10000000 => (3, 0xE0),
            <= 0xFFFFFFFF => (4, 0xF0),
            _ => (8, 0xF4),
        };

        // When fewer than four bytes follow, the top bits of the value share the prefix byte, so
        // 300 yields 0x81 then 0x2C. The output must hold up to nine bytes.
        output[0] = (byte)(prefix | (extraBytes < 4 ? (int)(value >> (extraBytes * 8)) : 0));
        for (var index = extraBytes; index > 0; index--)
        {
            output[index] = (byte)value;
            value >>= 8;
        }

        return extraBytes + 1;
    }

    public static byte[] VoicePacket(byte[] opus, ulong sequence, bool end = false)
    {
        // Nineteen spare bytes cover the fixed first byte and two varints of up to nine bytes
        // each. The array is then trimmed to the length actually used.
        var output = new byte[opus.Length + 19];
        output[0] = 0x80;
        var offset = 1 + WriteVarInt(sequence, output.AsSpan(1));
        // The end flag sets bit 0x2000 in the length varint, so 100 bytes with end gives 0x2064,
        // written as 0xA0 0x64.
        offset += WriteVarInt((uint)opus.Length | (end ? 0x2000UL : 0), output.AsSpan(offset));
        opus.CopyTo(output, offset);
        Array.Resize(ref output, offset + opus.Length);
        return output;
    }
}
