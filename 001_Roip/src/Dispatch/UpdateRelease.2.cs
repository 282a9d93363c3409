namespace Roip.Dispatch;
using System.Text;
using System.Text.RegularExpressions;
/// <summary>Defines an update release described by the HTTPS release feed.</summary>
public sealed record UpdateRelease(Version Version, Uri Url, string Sha256, long Size, string Notes)
{
    /// <summary>Gets the HTTPS feed address used for automatic updates.</summary>
    public static readonly Uri Feed = new(TransportStrings.FeedUrl());
    /// <summary>Maximum artifact size accepted in a release feed.</summary>
    public const long MaximumSize = 512L * 1024L * 1024L;
    /// <summary>Determines whether this release is newer than the supplied application version.</summary>
    public bool IsNewerThan(Version current) => Version > new Version(current.Major, current.Minor, Math.Max(0, current.Build));
    /// <summary>Validates that an address points over HTTPS to a trusted update host.</summary>
    public static void ValidateUrl(Uri url)
    {
        // Rejecting an explicit non-443 port, user info or fragment keeps a URL on the listed
        // hosts from carrying extra routing or credentials.
        if (!url.IsAbsoluteUri || !url.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.Ordinal) || url.Port is not 443 || url.UserInfo.Length is not 0 || url.Fragment.Length is not 0 ||
            !url.Host.Equals(TransportStrings.UpdateHost(), StringComparison.OrdinalIgnoreCase) && !url.Host.Equals(TransportStrings.UpdateHostAlias(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(TransportStrings.UntrustedUpdateUrl());
        }
    }
    /// <summary>Parses the UTF-8 key value release feed.</summary>
    public static UpdateRelease Parse(string text)
    {
        // The limit is on UTF-8 bytes, not characters, so a 16384-byte feed passes and one byte
        // more fails.
        if (Encoding.UTF8.GetByteCount(text) > 16 * 1024) throw new InvalidDataException(TransportStrings.FeedTooLarge());
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        // A leading byte order mark is dropped, and splitting on '\n' relies on Trim to remove a
        // trailing '\r'.
        foreach (var rawLine in text.TrimStart('\uFEFF').Split('\n'))
        {
            var line = rawLine.Trim(); if (line.Length == 0 || line.StartsWith('#')) continue;
            var separator = line.IndexOf('=');
            // A separator at index 0 means an empty key. TryAdd rejects a repeated key, so a later
            // line cannot silently override an earlier one.
            if (separator < 1 || !fields.TryAdd(line[..separator].Trim(), line[(separator + 1)..].Trim())) throw new InvalidDataException(TransportStrings.MalformedFeedLine());
        }
        string Required(string key) => fields.TryGetValue(key, out var value) ? value : throw new InvalidDataException(TransportStrings.MissingField() + key);
        var versionText = Required(TransportStrings.VersionKey()); var versionRegex = TransportStrings.VersionPattern();
        // Version.TryParse alone accepts more forms than the pattern allows, so both checks must
        // pass; each component is capped at 65535 so the value stays comparable with installed
        // versions in IsNewerThan.
        if (!Regex.IsMatch(versionText, versionRegex, RegexOptions.CultureInvariant) || !Version.TryParse(versionText, out var version) || version.Major > 65535 || version.Minor > 65535 || version.Build > 65535)
            throw new InvalidDataException(TransportStrings.InvalidVersion());
        if (!Uri.TryCreate(Required(TransportStrings.UrlKey()), UriKind.Absolute, out var downloadUrl)) throw new InvalidDataException(TransportStrings.InvalidUrl());
        ValidateUrl(downloadUrl);
        if (!downloadUrl.AbsolutePath.EndsWith(TransportStrings.ArtifactSuffix(), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(TransportStrings.InvalidArtifact());
        var sha256 = Required(TransportStrings.Sha256Key()); var sha256Regex = TransportStrings.Sha256Pattern();
        if (!Regex.IsMatch(sha256, sha256Regex, RegexOptions.CultureInvariant)) throw new InvalidDataException(TransportStrings.InvalidSha256());
        // NumberStyles.None rejects signs, spaces and separators, so only plain digits parse. For
        // example, a size of 1 is refused, while 536870912 is accepted as exactly MaximumSize.
        if (!long.TryParse(Required(TransportStrings.SizeKey()), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var size) || size is < 2L or > MaximumSize) throw new InvalidDataException(TransportStrings.InvalidSize());
        var notes = fields.GetValueOrDefault(TransportStrings.NotesKey(), TransportStrings.NoNotes()); if (notes.Length > 1200) throw new InvalidDataException(TransportStrings.NotesTooLong());
        // The hash is upper-cased so later comparisons do not depend on the letter case used in
        // the feed.
        return new UpdateRelease(version, downloadUrl, sha256.ToUpperInvariant(), size, notes);
    }
}
