/*
 * Tests check Wire's framing, variable-length integers and voice packets against fixed byte
 * layouts. A frame written with a type and a serialized body must read back the same type and
 * message.
 */
using Roip.Dispatch;
using Xunit;

public class WireTests
{
    [Fact]
    public async Task FramesRoundTripAndOversizeLengthIsRefused()
    {
        var stream = new MemoryStream();
        await Wire.WriteAsync(stream, (ushort)PacketType.Ping, Wire.Serialize(new PingMessage { Timestamp = 7 }), default);
        stream.Position = 0;
        var (type, body) = await Wire.ReadAsync(stream, default);
        Assert.Equal((ushort)PacketType.Ping, type);
        Assert.Equal(7UL, Wire.Deserialize<PingMessage>(body).Timestamp);

        // These six header bytes announce an oversize body with nothing after it, and ReadAsync
        // must throw instead of reading it.
        var huge = new MemoryStream(new byte[] { 0, 3, 0x7F, 0, 0, 0 });
        await Assert.ThrowsAsync<InvalidDataException>(() => Wire.ReadAsync(huge, default));
    }

    /// <summary>
    /// Values at growing magnitudes map to encoded lengths of 1 to 5 bytes, and a value just above
    /// 32 bits jumps straight to 9.
    /// </summary>
    [Theory]
    [InlineData(0x7FUL, 1)]
    [InlineData(300UL, 2)]
    [InlineData(0x1FFFFFUL, 3)]
    [InlineData(0xFFFFFFFUL, 4)]
    [InlineData(0xFFFFFFFFUL, 5)]
    [InlineData(0x100000000UL, 9)]
    public void VarIntsRoundTripAtEachWidth(ulong value, int length)
    {
        var buffer = new byte[9];
        Assert.Equal(length, Wire.WriteVarInt(value, buffer));
        var offset = 0;
        Assert.Equal(value, Wire.ReadVarInt(buffer, ref offset));
        Assert.Equal(length, offset);
    }

    [Fact]
    public void VarIntsRejectBadPrefixAndTruncation()
    {
        var offset = 0;
        // 300 is 0x12C, so the first byte is 0x80 with the high part 0x01 and the second byte is
        // 0x2C.
        Assert.Equal(new byte[] { 0x81, 0x2C }, Write(300));
        // Rejected: the prefix 0xF8, a 0xC0 prefix with too few bytes after it, and an offset
        // already at the end of the buffer.
        Assert.Throws<InvalidDataException>(() => Wire.ReadVarInt(new byte[] { 0xF8 }, ref offset));
        offset = 0;
        Assert.Throws<InvalidDataException>(() => Wire.ReadVarInt(new byte[] { 0xC0, 1 }, ref offset));
        offset = 1;
        Assert.Throws<InvalidDataException>(() => Wire.ReadVarInt(new byte[] { 1 }, ref offset));

        static byte[] Write(ulong value) { var b = new byte[9]; return b.Take(Wire.WriteVarInt(value, b)).ToArray(); }
    }

    [Fact]
    public void VoicePacketCarriesSequenceAndEndFlag()
    {
        // After 0x80 comes the sequence number, then the payload length 2 with 0x20 set when end
        // is true, then the payload itself.
        Assert.Equal(new byte[] { 0x80, 6, 0x80 | 0x20, 2, 9, 8 }, Wire.VoicePacket([9, 8], 6, end: true));
        Assert.Equal(new byte[] { 0x80, 4, 2, 9, 8 }, Wire.VoicePacket([9, 8], 4));
    }
}
