/*
 * Tests pin down the update feed parser, the host check on download addresses and the installer
 * plan validation, and every bad input must surface as InvalidDataException. Feed builds a minimal
 * valid JSON document from the installer address, a version, a 64-character hash and a size of
 * 1234. Its extra text is spliced before the closing brace, so a test can add or repeat fields.
 */
using Roip.Dispatch;
using Xunit;

public class UpdateTests
{
    /// <summary>
    /// Sixty-four characters, the length of a SHA-256 digest written in hex.
    /// </summary>
    static readonly string Sha = new('a', 64);
    static string Feed(string version = "2.3.4", string extra = "") =>
        $"{{\"schemaVersion\":\"{UpdateRelease.Installer.AbsoluteUri}\",\"version\":\"{version}\",\"sha256\":\"{Sha}\",\"bytes\":1234{extra}}}";

    [Fact]
    public void ParseReadsTheFeedAndComparesVersions()
    {
        // A leading byte order mark must be tolerated, and the parsed hash comes back upper-cased.
        var release = UpdateRelease.Parse("\uFEFF" + Feed(extra: ",\"notes\":\"n\""));
        Assert.Equal((new Version(2, 3, 4), UpdateRelease.Installer, Sha.ToUpperInvariant(), 1234L, "n"),
            (release.Version, release.Url, release.Sha256, release.Size, release.Notes));
        Assert.True(release.IsNewerThan(new Version(2, 3, 3, 9)));
        Assert.False(release.IsNewerThan(new Version(2, 3, 4, 1)));
        // Notes default to an empty string when the field is absent.
        Assert.Equal("", UpdateRelease.Parse(Feed()).Notes);
    }

    [Fact]
    public void ParseRejectsMalformedFeedsAndBadFields()
    {
        Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse("{\"version\":\"1.0.0\"}"));
        Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse("[]"));
        Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse("{"));
        // Rejected in turn: a two-part version, a part as large as 70000, a repeated version key,
        // non-string notes, a different host, a size of 1 in place of 1234, and notes of 16384
        // characters.
        Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse(Feed("1.2")));
        Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse(Feed("1.2.70000")));
        Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse(Feed(extra: ",\"version\":\"9.9.9\"")));
        Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse(Feed(extra: ",\"notes\":5")));
        Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse(Feed().Replace(UpdateRelease.Installer.AbsoluteUri, "https://update.github.com/x.apk")));
        Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse(Feed().Replace("1234", "1")));
        Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse(Feed(extra: $",\"notes\":\"{new string('n', 16384)}\"")));
    }

    [Fact]
    public void ValidateUrlAcceptsOnlyTheUpdateHosts()
    {
        // Only https to the update host passes, while plain http, another host or embedded user
        // info all throw.
        UpdateRelease.ValidateUrl(new Uri("https://update.github.com/a"));
        Assert.Throws<InvalidDataException>(() => UpdateRelease.ValidateUrl(new Uri("http://update.github.com/a")));
        Assert.Throws<InvalidDataException>(() => UpdateRelease.ValidateUrl(new Uri("https://evil.test/a")));
        Assert.Throws<InvalidDataException>(() => UpdateRelease.ValidateUrl(new Uri("https://u:p@update.github.com/a")));
    }

    [Fact]
    public void InstallPlanValidatesTargetAndRelease()
    {
        var target = Path.GetTempPath();
        // The plan validates with an absolute target, a three-part version, a hex hash and a size
        // of 100, and its installer arguments carry the target in /DIR= and 10 in /UPDATERPID=.
        var plan = new UpdateInstallPlan(10, 5, target, "1.2.3", Sha, 100);
        plan.Validate();
        Assert.Contains($"/DIR={target}", plan.InstallerArguments("log.txt"));
        Assert.Contains("/UPDATERPID=10", plan.InstallerArguments("log.txt"));
        // Each with-copy breaks one field: a relative directory, a quote in the directory, a zero
        // ParentId, a two-character non-hex hash, a four-part version, and a size of 1.
        Assert.Throws<InvalidDataException>(() => (plan with { TargetDirectory = "relative" }).Validate());
        Assert.Throws<InvalidDataException>(() => (plan with { TargetDirectory = target + "\"" }).Validate());
        Assert.Throws<InvalidDataException>(() => (plan with { ParentId = 0 }).Validate());
        Assert.Throws<InvalidDataException>(() => (plan with { Sha256 = "zz" }).Validate());
        Assert.Throws<InvalidDataException>(() => (plan with { Version = "1.2.3.4" }).Validate());
        Assert.Throws<InvalidDataException>(() => (plan with { Size = 1 }).Validate());
    }
}
