/*
 * Parses a JSON release description for an Android installer into an immutable record and compares
 * its version with a running one. Parse bounds the input size, rejects duplicate keys and reads
 * typed fields through local helpers. It then passes version, hash and size to ValidateMetadata.
 * The download location never comes from the JSON, because each parsed record points at Installer,
 * which is resolved from Feed.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Roip.Dispatch;

/// <summary>
/// Validated Android release metadata. The updater always reads the
/// absolute feed below.
/// </summary>
public sealed record UpdateRelease(
    Version Version,
    Uri Url,
    string Sha256,
    long Size,
    string Notes)
{
    /// <summary>Release feed.</summary>
    public static readonly Uri Feed = new(new Uri(Environment.GetEnvironmentVariable("ROIP_UPDATE_URL") ?? "https://update.github.com/"), "Telrotro/ROIP-Dispatch/release/android-arm64.json");
    /// <summary>Only installer document reachable from the feed.</summary>
    public static readonly Uri Installer = new(Feed, "android-arm64.apk");
    public const long MaximumSize = 512L * 1024 * 1024;
    internal const int MaximumPublicJsonBytes = 16384;

    public bool IsNewerThan(Version current) =>
        Version > new Version(current.Major, current.Minor, Math.Max(0, current.Build));

    public static void ValidateUrl(Uri url)
    {
        // An explicit :443 passes because Port reports the scheme default either way. Since &&
        // binds tighter than ||, the host clause fails only when the host matches neither name.
        if (!url.IsAbsoluteUri || url.Scheme != Uri.UriSchemeHttps || url.Port != 443
            || url.UserInfo.Length != 0 || url.Fragment.Length != 0
            || !url.Host.Equals("update.github.com", StringComparison.OrdinalIgnoreCase)
            && !url.Host.Equals("update.mirror.example", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Release URLs must be canonical exact-port HTTPS under GitHub or its exact ROIP mirror without credentials or fragments.");
    }

    /// <summary>
    /// Duplicates are read from a private map and rejected instead of "last field wins".
    /// </summary>
    public static UpdateRelease Parse(string text)
    {
        // Counts UTF-8 bytes rather than characters, so 6,000 three-byte characters (18,000 bytes)
        // are rejected.
        if (Encoding.UTF8.GetByteCount(text) > MaximumPublicJsonBytes)
            throw new InvalidDataException("Release document exceeded the 16,384 UTF-8 byte public-contract ceiling before mirror signature verification.");
        Dictionary<string, JsonElement> properties;
        try
        {
            var source = text.StartsWith('\uFEFF') ? text.AsMemory(1) : text.AsMemory();
            using var document = JsonDocument.Parse(source);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("A release document's root value must be an object.");
            properties = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            // Keys compare ordinally, so only exact-case repeats make TryAdd fail.
            foreach (var property in document.RootElement.EnumerateObject())
                if (!properties.TryAdd(property.Name, property.Value)) throw new InvalidDataException("Release JSON repeated a property.");
            if (Text("schemaVersion") != Installer.AbsoluteUri) throw new InvalidDataException("Release schemaVersion was not the Main Android installer URL.");
            var sizeElement = Element("bytes");
            // TryGetInt64 fails for fractions such as 1.5 and for values beyond long, which gives
            // the size error. The 2-byte to 512 MiB range is checked later in ValidateMetadata.
            if (sizeElement.ValueKind != JsonValueKind.Number || !sizeElement.TryGetInt64(out var size))
                throw new InvalidDataException("Release size must be a JSON number identifying a file of at least two bytes and no larger than 512 MiB.");
            // notes is optional and becomes empty when absent, but if present it must be a string.
            var notes = properties.ContainsKey("notes") ? Text("notes") : string.Empty;
            if (notes.Length > 1200) throw new InvalidDataException("Release notes exceeded 1200 UTF-16 characters.");
            // All reads stay inside the try while the document is undisposed, because the stored
            // JsonElement values depend on it. The hash is stored upper-cased.
            return new(ValidateMetadata(Text("version"), Text("sha256"), size), Installer, Text("sha256").ToUpperInvariant(), size, notes);
        }
        catch (JsonException e) { throw new InvalidDataException("Malformed release document.", e); }
        JsonElement Element(string name)
        {
            if (!properties.TryGetValue(name, out var element)) throw new InvalidDataException("Release JSON omitted " + name);
            return element;
        }
        string Text(string name)
        {
            var element = Element(name);
            if (element.ValueKind != JsonValueKind.String) throw new InvalidDataException("Release field was not a JSON string: " + name);
            // The null-forgiving operator holds because the kind was checked as String.
            return element.GetString()!;
        }
    }
    internal static Version ValidateMetadata(string? version, string? sha256, long size)
    {
        // [0-9] avoids \d, which also matches other Unicode digits, and \z avoids $, which allows
        // a trailing newline. TryParse still rejects fields beyond int range, such as
        // 99999999999.0.0.
        if (version is null || !Regex.IsMatch(version, @"\A[0-9]+\.[0-9]+\.[0-9]+\z", RegexOptions.CultureInvariant) || !Version.TryParse(version, out var parsedVersion)
            || parsedVersion.Major > 65535 || parsedVersion.Minor > 65535 || parsedVersion.Build > 65535)
            throw new InvalidDataException("Release version must be three unsigned decimal fields, each no greater than 65535, for the Android package descriptor.");
        if (sha256 is null || !Regex.IsMatch(sha256, @"\A[0-9A-Fa-f]{64}\z", RegexOptions.CultureInvariant)) throw new InvalidDataException("Release sha256 must be 64 ASCII hexadecimal characters.");
        // Valid sizes run from 2 to 536,870,912 bytes inclusive.
        if (size is < 2 or > MaximumSize) throw new InvalidDataException("Release size must be a JSON number identifying a file of at least two bytes and no larger than 512 MiB.");
        return parsedVersion;
    }
    public override string ToString()
    {
        var text = new StringBuilder();
        text.Append(nameof(UpdateRelease)).Append(" { ");
        // Produces text such as "UpdateRelease { Version = 1.2.3, Url = …, Size = 1024, Notes =
        // }".
        if (PrintMembers(text)) text.Append(' ');
        text.Append('}');
        return text.ToString();
    }
    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of overflowing when the stack is
        // nearly exhausted.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(nameof(Version)).Append(" = ").Append(Version);
        builder.Append(", ").Append(nameof(Url)).Append(" = ").Append(Url);
        builder.Append(", ").Append(nameof(Sha256)).Append(" = ").Append(Sha256);
        builder.Append(", ").Append(nameof(Size)).Append(" = ").Append(Size.ToString());
        builder.Append(", ").Append(nameof(Notes)).Append(" = ").Append(Notes);
        return true;
    }
}
