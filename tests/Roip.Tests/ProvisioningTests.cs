/*
 * Checks that provisioning replies are parsed into channel lists, with normalised values and
 * defaults, and that malformed replies are rejected with InvalidDataException. It also checks how
 * a new reply decides whether an open channel is kept, reconnected or disconnected, and the timed
 * delays of PasswordRecoveryBudget. ClientProvisioning.Parse and Provisioning.Parse read the same
 * reply, the second giving server definitions and a poll interval.
 */
using Roip.Clients;
using Roip.Dispatch;
using Xunit;

public class ProvisioningTests
{
    /// <summary>
    /// The reply starts with a byte-order mark and mixes strings and numbers on purpose; the first
    /// two channels are the same channel written in both forms.
    /// </summary>
    const string Reply = "\uFEFF{\"linked\":\"1\",\"branding\":{\"logoUrl\":\"https://x.test/l.png\"},\"channels\":[" +
        "{\"id\":\"007\",\"host\":\"voice.test\",\"port\":\"64738\",\"password\":\"pw\",\"roip_id\":3}," +
        "{\"id\":7,\"host\":\"voice.test\",\"port\":64738,\"password\":\"pw\",\"roip_id\":\"3\"}," +
        "{\"name\":\"Ops\",\"login\":\"op\",\"host\":\"other.test\",\"port\":1}]}";

    [Fact]
    public void ParseNormalisesChannelsAndDefaults()
    {
        var parsed = ClientProvisioning.Parse(Reply, "device-1");
        Assert.True(parsed.Linked);
        Assert.Equal("https://x.test/l.png", parsed.LogoUrl);
        // "007" with string port and "7" with numeric port normalise to the same channel and
        // merge, so three entries give two channels.
        Assert.Equal(2, parsed.Channels.Count);
        var first = parsed.Channels[0];
        // With no name the channel is called "ROIP", and with no login it uses the device id
        // passed to Parse.
        Assert.Equal(("7", "ROIP", "device-1", "pw", 3u), (first.Id, first.Name, first.Login, first.Password, first.ChannelId!.Value));
        // A channel without an id is keyed by host, port and an empty last part.
        Assert.Equal("other.test:1:", parsed.Channels[1].Key);

        var servers = Provisioning.Parse(Reply, "device-1");
        Assert.Equal(new[] { "7", "Ops" }, servers.Servers.Select(s => s.Key == "7" ? s.Key : s.Name));
        // A linked reply polls every 180 s, against 10 s for the unlinked case below.
        Assert.Equal(TimeSpan.FromSeconds(180), servers.PollInterval);
        Assert.True(servers.Servers[1].MatchesWorkspaceKey(servers.Servers[1].EndpointKey));
    }

    /// <summary>
    /// Rejected in order: only whitespace after the mark, an array root, a numeric host, port 70000
    /// above 65535, a non-numeric id, one id with two different ports, linked as 2, and truncated
    /// JSON.
    /// </summary>
    [Theory]
    [InlineData("\uFEFF ")]
    [InlineData("[1]")]
    [InlineData("{\"channels\":[{\"host\":5,\"port\":1}]}")]
    [InlineData("{\"channels\":[{\"host\":\"h\",\"port\":70000}]}")]
    [InlineData("{\"channels\":[{\"id\":\"x1\",\"host\":\"h\",\"port\":1}]}")]
    [InlineData("{\"channels\":[{\"id\":1,\"host\":\"h\",\"port\":1},{\"id\":1,\"host\":\"h\",\"port\":2}]}")]
    [InlineData("{\"linked\":2,\"channels\":[]}")]
    [InlineData("{\"channels\":")]
    public void ParseRejectsMalformedReplies(string json) =>
        Assert.Throws<InvalidDataException>(() => ClientProvisioning.Parse(json, "uid"));

    [Fact]
    public void PublicTestChannelAloneIsUnlinked()
    {
        // A reply holding only channel id 0 is unlinked and polls every 10 s.
        var parsed = ClientProvisioning.Parse("{\"channels\":[{\"id\":0,\"host\":\"h\",\"port\":1}]}", "uid");
        Assert.False(parsed.Linked);
        Assert.Equal(TimeSpan.FromSeconds(10), parsed.PollInterval);
    }

    [Fact]
    public void ChangeForKeepsReconnectsOrDisconnects()
    {
        var current = new ChannelAccess("5", "A", "h", 1, "u", "p");
        ClientProvisioning With(params ChannelAccess[] channels) => new(channels, true, null);
        // An identical channel is kept, a changed password forces a reconnect, and a missing
        // channel is disconnected.
        Assert.Equal(ProvisioningChange.Keep, With(current with { }).ChangeFor(current, true));
        Assert.Equal(ProvisioningChange.Reconnect, With(current with { Password = "new" }).ChangeFor(current, true));
        Assert.Equal(ProvisioningChange.Disconnect, With().ChangeFor(current, true));
        var publicTest = current with { Id = "0" };
        // The public test channel, id 0, is disconnected when the second argument is false even
        // though it is still listed, and kept when it is true.
        Assert.Equal(ProvisioningChange.Disconnect, With(publicTest).ChangeFor(publicTest, false));
        Assert.Equal(ProvisioningChange.Keep, With(publicTest).ChangeFor(publicTest, true));
    }

    [Fact]
    public void RecoveryBudgetFollowsItsDelaysWithinTheWindow()
    {
        var now = TimeSpan.Zero;
        // The clock is injected through a delegate so the test can move time by hand.
        var budget = new PasswordRecoveryBudget(TimeSpan.FromSeconds(1), () => now);
        Assert.Null(budget.Remaining);
        // With a one-second unit the delays go 2, then 5, then 10 seconds.
        Assert.Equal(TimeSpan.FromSeconds(2), budget.NextDelay());
        Assert.Equal(TimeSpan.FromSeconds(5), budget.NextDelay());
        now = TimeSpan.FromSeconds(80);
        Assert.Equal(TimeSpan.FromSeconds(10), budget.NextDelay());
        // At 80 s, 10 s remain, so the window closes at 90 s, where NextDelay returns null.
        Assert.Equal(TimeSpan.FromSeconds(10), budget.Remaining);
        now = TimeSpan.FromSeconds(90);
        Assert.Null(budget.NextDelay());
        budget.Reset();
        // Reset starts the sequence again at 2 s.
        Assert.Equal(TimeSpan.FromSeconds(2), budget.NextDelay());
        // A zero unit is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => new PasswordRecoveryBudget(TimeSpan.Zero));
    }
}
