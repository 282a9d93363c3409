/*
 * Checks parsing of map snapshots, validation of web card addresses, and the map authorisation
 * address. DispatchMapSnapshot.Parse takes UTF-8 bytes, keeps one entry per device uid using its
 * newest position, and throws InvalidDataException for a badly shaped root. OpenWebCard.ParseUrl
 * keeps only absolute http or https addresses. DispatchMapClient makes tokens and builds the
 * authorisation URI from the SHA-256 hash of the token.
 */
using System.Text;
using Roip.Dispatch;
using Xunit;

public class MapTests
{
    /// <summary>
    /// Wraps the byte-based parser so tests can pass JSON text.
    /// </summary>
    static DispatchMapSnapshot Parse(string json) => DispatchMapSnapshot.Parse(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void SnapshotKeepsValidDevicesAndNewestPositions()
    {
        // Three entries share uid m1: the second has the newest timestamp and must win over the
        // first and the older third.
        var snapshot = Parse("{\"trackers_available\":true,\"devices\":[" +
            "{\"kind\":\"map\",\"uid\":\"m1\",\"name\":\"Base\",\"latitude\":10,\"longitude\":20,\"position_at\":\"2026-01-01T00:00:00Z\"}," +
            "{\"kind\":\"map\",\"uid\":\"m1\",\"latitude\":11,\"longitude\":21,\"position_at\":\"2026-01-02T00:00:00Z\"}," +
            "{\"kind\":\"map\",\"uid\":\"m1\",\"latitude\":12,\"longitude\":22,\"position_at\":\"2025-01-02T00:00:00Z\"}," +
            "{\"kind\":\"tracker\",\"uid\":\"t1\",\"latitude\":91,\"longitude\":0,\"position_at\":\"2026-01-01T00:00:00Z\"}," +
            "{\"kind\":\"tracker\",\"uid\":\"t2\",\"latitude\":1,\"longitude\":1,\"position_at\":\"2026-01-01T00:00:00+02:00\"}," +
            "{\"kind\":\"other\",\"uid\":\"x\"},{\"kind\":\"map\",\"uid\":\" \"}]}");
        Assert.True(snapshot.TrackersAvailable);
        var devices = snapshot.Devices.ToDictionary(d => d.Key.Uid);
        Assert.Equal(["m1", "t1", "t2"], devices.Keys.OrderBy(k => k));
        // The name comes out as the uid m1, not the first entry's "Base".
        Assert.Equal((new MapCoordinate(11, 21), "m1"), (devices["m1"].Position!.Value, devices["m1"].Name));
        // A latitude of 91 is out of range, so t1 is kept but has no position.
        Assert.Null(devices["t1"].Position);
        // A timestamp with a non-UTC offset is not accepted, so t2 has no position either.
        Assert.Null(devices["t2"].Position);
        Assert.True(devices["t1"].IsTracker);

        // With trackers not available, tracker entries are dropped and only the map device is
        // left.
        var withoutTrackers = Parse("{\"trackers_available\":false,\"devices\":[{\"kind\":\"tracker\",\"uid\":\"t\"},{\"kind\":\"map\",\"uid\":\"m\"}]}");
        Assert.Equal("m", withoutTrackers.Devices.Single().Key.Uid);
    }

    /// <summary>
    /// Bad roots: a bare array, a missing trackers_available, devices as an object, and
    /// trackers_available as a number instead of a boolean.
    /// </summary>
    [Theory]
    [InlineData("[]")]
    [InlineData("{\"devices\":[]}")]
    [InlineData("{\"devices\":{},\"trackers_available\":true}")]
    [InlineData("{\"devices\":[],\"trackers_available\":1}")]
    public void SnapshotRejectsBadRoots(string json) => Assert.Throws<InvalidDataException>(() => Parse(json));

    /// <summary>
    /// Surrounding spaces are trimmed and a bare host gains a trailing slash; other schemes,
    /// embedded credentials, control characters, relative paths and empty text give null.
    /// </summary>
    [Theory]
    [InlineData(" https://example.test/a?b ", "https://example.test/a?b")]
    [InlineData("http://example.test", "http://example.test/")]
    [InlineData("ftp://example.test", null)]
    [InlineData("https://user:pw@example.test", null)]
    [InlineData("https://exa\u0001mple.test", null)]
    [InlineData("/relative", null)]
    [InlineData("", null)]
    public void WebCardUrlsMustBeAbsoluteHttp(string text, string? expected) =>
        Assert.Equal(expected, OpenWebCard.ParseUrl(text)?.AbsoluteUri);

    [Fact]
    public void AuthorizationUriCarriesTheTokenHash()
    {
        var token = DispatchMapClient.CreateToken();
        Assert.True(DispatchMapClient.IsValidKey(token));
        // Only the lowercase form of a token is valid.
        Assert.False(DispatchMapClient.IsValidKey(token.ToUpperInvariant()));
        // The expected hash is the lowercase hex SHA-256 of the token's ASCII bytes, rebuilt here
        // by hand.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.ASCII.GetBytes(token))).ToLowerInvariant();
        // The name is escaped in the path, so "a b" becomes "a%20b", and the hash is the last
        // segment.
        Assert.EndsWith($"/v1/authorize/a%20b/{hash}", DispatchMapClient.CreateAuthorizationUri("a b", token).AbsoluteUri);
        // A token that is not a valid key is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => DispatchMapClient.CreateAuthorizationUri("a", "x"));
    }
}
