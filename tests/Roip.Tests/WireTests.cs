using Roip.Dispatch;
using Xunit;

public class WireTests
{
    [Fact]
    public async Task FramesRoundTripWithTypeAndLength()
    {
        var stream = new MemoryStream();
        await Wire.WriteAsync(stream, (ushort)PacketType.Ping, Wire.Serialize(new PingMessage { Timestamp = 7 }), default);
        stream.Position = 0;
        var (type, body) = await Wire.ReadAsync(stream, default);
        Assert.Equal((ushort)PacketType.Ping, type);
        Assert.Equal(7UL, Wire.Deserialize<PingMessage>(body).Timestamp);
    }
}
