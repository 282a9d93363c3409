/*
 * Turns a provisioning service's JSON reply into a list of channel connection details, a linked
 * flag and an optional logo address, and decides whether a running connection should be kept,
 * reconnected or dropped. BuildUri forms the request address and Parse validates each channel,
 * normalizes its id and merges repeated entries by Key. ChangeFor then locates the current channel
 * in the parsed list with SameChannel and compares its details with SameConnection.
 * PasswordRecoveryBudget is a separate retry-delay schedule bounded by a time window, which the
 * caller restarts with Reset.
 */
using System.Text;
using System.Text.Json;

namespace Roip.Clients;

public static class ProvisioningContract
{
    public const int Version = 2;

    /// <summary>
    /// The base comes from ROIP_PROVISIONING_URL when it is set and from the fixed default
    /// otherwise, and it is appended as-is, so a trailing slash there yields a double slash before
    /// "api". Both query values are percent-escaped, so an id containing "&amp;" or spaces cannot
    /// break the query string.
    /// </summary>
    public static Uri BuildUri(string deviceId, string model) => new(
        (Environment.GetEnvironmentVariable("ROIP_PROVISIONING_URL") ?? "https://roip.example") + "/api/provisioning" +
        "?id=" + Uri.EscapeDataString(deviceId) +
        "&model=" + Uri.EscapeDataString(model));
}

public sealed record ChannelAccess(
    string Id,
    string Name,
    string Host,
    int Port,
    string Login,
    string Password,
    uint? ChannelId = null)
{
    /// <summary>
    /// Without an Id the key is built from the lowercased host, port and ChannelId; for example
    /// Host "PBX.local", Port 5060 and ChannelId null give "pbx.local:5060:". Parse uses this key
    /// to detect repeated channels.
    /// </summary>
    public string Key =>
        string.IsNullOrWhiteSpace(Id)
            ? $"{Host.ToLowerInvariant()}:{Port}:{ChannelId}"
            : Id;

    /// <summary>
    /// True when the Id is "0", or when the port, the host (ignoring case) and the name all match
    /// these fixed values at once.
    /// </summary>
    public bool IsPublicTest =>
        Id == "0" ||
        (Port == 12345 &&
         Host.Equals("203.0.113.10", StringComparison.OrdinalIgnoreCase) &&
         Name.Equals("公网", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Tests identity, not details: ids are compared only when both sides have one, and otherwise
    /// the comparison falls back to host (ignoring case), port and ChannelId.
    /// </summary>
    public bool SameChannel(ChannelAccess other) =>
        string.IsNullOrWhiteSpace(Id) || string.IsNullOrWhiteSpace(other.Id)
            ? Host.Equals(other.Host, StringComparison.OrdinalIgnoreCase) &&
              Port == other.Port && ChannelId == other.ChannelId
            : Id == other.Id;

    /// <summary>
    /// Compares every field except Id; only the host ignores case. ChangeFor uses it to choose
    /// between Keep and Reconnect, and Parse uses it to accept exact repeats.
    /// </summary>
    public bool SameConnection(ChannelAccess other) =>
        Name == other.Name &&
        Host.Equals(other.Host, StringComparison.OrdinalIgnoreCase) &&
        Port == other.Port &&
        Login == other.Login &&
        Password == other.Password &&
        ChannelId == other.ChannelId;

    /// <summary>Changes when any connection credential changes.</summary>
    public string CredentialFingerprint
    {
        get
        {
            // Newlines keep adjacent fields from running together, and the host is lowercased so a
            // change of case alone does not alter the hash; Name and Id are not included.
            var source = $"{Host.ToLowerInvariant()}\n{Port}\n{Login}\n{Password}\n{ChannelId}";
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(source)));
        }
    }
}

public sealed record ClientProvisioning(
    IReadOnlyList<ChannelAccess> Channels,
    bool Linked,
    string? LogoUrl)
{
    /// <summary>
    /// Linked clients poll every 180 seconds and unlinked ones every 10.
    /// </summary>
    public TimeSpan PollInterval =>
        TimeSpan.FromSeconds(Linked ? 180 : 10);

    /// <summary>
    /// The public-channel check runs first and fires only on the transition from unlinked to
    /// linked; in every other case the outcome depends on whether Find matches the current channel
    /// and whether its details changed.
    /// </summary>
    public ProvisioningChange ChangeFor(ChannelAccess current, bool previouslyLinked)
    {
        // The public pool credential is a bootstrap, not permission to stay after
        // the Web service has linked this device to a specific enterprise PBX.
        if (!previouslyLinked && Linked && current.IsPublicTest)
            return ProvisioningChange.Disconnect;

        var desired = Find(current);
        return desired is null
            ? ProvisioningChange.Disconnect
            : current.SameConnection(desired) ? ProvisioningChange.Keep : ProvisioningChange.Reconnect;
    }

    /// <summary>
    /// Returns the first match in list order.
    /// </summary>
    public ChannelAccess? Find(ChannelAccess channel) =>
        Channels.FirstOrDefault(c => c.SameChannel(channel));

    /// <summary>
    /// Every rejection surfaces as InvalidDataException, JSON syntax errors included. A missing
    /// channel login falls back to uid, and when uid is null that channel is rejected.
    /// </summary>
    public static ClientProvisioning Parse(string json, string? uid)
    {
        // Removes a single leading byte-order mark before the blank check, so a reply holding only
        // a BOM counts as empty.
        if (json.Length > 0 && json[0] == '\uFEFF') json = json[1..];
        if (string.IsNullOrWhiteSpace(json)) throw new InvalidDataException("empty provisioning response");
        using var document = ParseJson(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("channels", out var channelsElement) ||
            channelsElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("malformed provisioning response");
        }

        var channels = new List<ChannelAccess>();
        var index = 0;
        // Declared outside the loop so the local FieldAsString reads the current element; index is
        // 1-based in its error messages.
        var item = default(JsonElement);
        foreach (var element in channelsElement.EnumerateArray())
        {
            item = element;
            index++;
            if (item.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("invalid provisioning channel");
            // The host must be a JSON string, because numbers are refused here, and it may not
            // contain whitespace or control characters once trimmed.
            var host = FieldAsString("host", numberAsString: false).Trim();
            var port = -1;
            if (host.Length == 0 ||
                host.Any(character => char.IsWhiteSpace(character) || char.IsControl(character)) ||
                !item.TryGetProperty("port", out var portElement) ||
                !int.TryParse(portElement.ToString(), out port) ||
                port is < 1 or > 65535)
            {
                throw new InvalidDataException("invalid provisioning channel");
            }

            // The id may be omitted; when present it must be a decimal number.
            var id = "";
            if (item.TryGetProperty("id", out var idElement) && idElement.ValueKind != JsonValueKind.Null)
            {
                if (idElement.ValueKind is not (JsonValueKind.String or JsonValueKind.Number))
                    throw new InvalidDataException("invalid provisioning id");
                id = idElement.ToString().Trim();
                if (id.Length != 0)
                {
                    // NumberStyles.None rejects signs, exponents and separators, so "-1" and "1e3"
                    // are refused.
                    if (!ulong.TryParse(
                            id,
                            System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var numericId))
                    {
                        throw new InvalidDataException("invalid provisioning id");
                    }
                    // Keep byte-for-byte numeric equality across number and
                    // decimal-string serializations (for example 007 == 7).
                    id = numericId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            uint? channelId = null;
            // roip_id takes precedence over roipId when both are present. Null or blank text
            // leaves ChannelId null, and any other value must parse as an unsigned decimal.
            if (item.TryGetProperty("roip_id", out var channelIdElement) ||
                item.TryGetProperty("roipId", out channelIdElement))
            {
                if (channelIdElement.ValueKind != JsonValueKind.Null)
                {
                    var raw = channelIdElement.ToString().Trim();
                    if (raw.Length != 0)
                    {
                        if (!uint.TryParse(
                                raw,
                                System.Globalization.NumberStyles.None,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out var value))
                        {
                            throw new InvalidDataException("invalid ROIP channel id");
                        }
                        channelId = value;
                    }
                }
            }
            var candidate = new ChannelAccess(
                id,
                FieldAsString("name", "ROIP").Trim(),
                host,
                port,
                FieldAsString("login", uid).Trim(),
                FieldAsString("password", "").Trim(),
                channelId);

            // Repeats with the same Key and the same details are dropped and the first entry is
            // kept; a repeat whose details differ rejects the whole reply.
            var existing = channels.FirstOrDefault(c => c.Key == candidate.Key);
            if (existing is not null)
            {
                if (!existing.SameConnection(candidate))
                    throw new InvalidDataException("duplicate provisioning channel");
            }
            else
            {
                channels.Add(candidate);
            }
        }

        bool isLinked;
        // An explicit flag must parse strictly. When it is absent, the client counts as unlinked
        // only if the sole channel is the public one, so an empty channel list counts as linked.
        if (root.TryGetProperty("linked", out var linkedElement))
            isLinked = GetRequiredBool(linkedElement);
        else
            isLinked = !(channels.Count == 1 && channels[0].IsPublicTest);

        string? logo = null;
        // Keys are tried in this order and values that are not strings are skipped;
        // branding.logoUrl is consulted only if none of them yields a string.
        foreach (var name in new[] { "logo_url", "logoUrl", "logo" })
        {
            if (root.TryGetProperty(name, out var logoElement) && logoElement.ValueKind == JsonValueKind.String)
            {
                logo = logoElement.GetString();
                break;
            }
        }
        if (logo is null &&
            root.TryGetProperty("branding", out var branding) &&
            branding.ValueKind == JsonValueKind.Object &&
            branding.TryGetProperty("logoUrl", out var nestedLogo) &&
            nestedLogo.ValueKind == JsonValueKind.String)
        {
            logo = nestedLogo.GetString();
        }

        return new ClientProvisioning(channels, isLinked, logo);

        // Converts parser errors so callers handle a single exception type.
        static JsonDocument ParseJson(string value)
        {
            try { return JsonDocument.Parse(value); }
            catch (JsonException) { throw new InvalidDataException("malformed JSON"); }
        }

        // Accepts JSON true or false, 1 or 0 as a number or a string, and "true" or "false" in any
        // case; a value such as 1.0 is rejected.
        static bool GetRequiredBool(JsonElement value)
        {
            if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                return value.GetBoolean();
            if (value.ValueKind is JsonValueKind.String or JsonValueKind.Number)
            {
                var text = value.ToString().Trim();
                if (text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (text == "0" || text.Equals("false", StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            throw new InvalidDataException("invalid linked flag");
        }

        string FieldAsString(
            string name,
            string? fallback = null,
            bool numberAsString = true)
        {
            // A missing or null field yields the fallback, and with no fallback the channel is
            // rejected.
            if (!item.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
            {
                if (fallback is not null) return fallback;
                throw new InvalidDataException(
                    $"invalid provisioning channel {index}, missing {name}");
            }

            // Objects, arrays and booleans are always rejected, and numbers are accepted as their
            // raw text unless numberAsString is false.
            if (value.ValueKind != JsonValueKind.String &&
                (!numberAsString || value.ValueKind != JsonValueKind.Number))
            {
                throw new InvalidDataException(
                    $"invalid provisioning channel {index}, invalid {name}");
            }

            return value.ToString();
        }
    }
}

/// <summary>
/// Per-client retry budget. Delays are 2/5/10/20/30/20 units (seconds by
/// default), each capped by what is left of a 90-unit window; after that no
/// further delay is given until <see cref="Reset"/>. Tests inject a unit and
/// clock so the same state machine can be demonstrated in ms.
/// </summary>
public sealed class PasswordRecoveryBudget
{
    /// <summary>
    /// The offsets add up to 87 units, so the 90-unit cap only shortens a delay once time spent
    /// between calls has used up the window; for example, with 70 seconds gone at the fifth call,
    /// 20 seconds remain and 20 is returned instead of 30.
    /// </summary>
    private static readonly int[] Offsets = [2, 5, 10, 20, 30, 20];
    private int _index;
    private readonly TimeSpan _unit;
    private readonly Func<TimeSpan> _clock;
    private TimeSpan? _startedAt;

    public PasswordRecoveryBudget(
        TimeSpan? unit = null,
        Func<TimeSpan>? clock = null)
    {
        _unit = unit ?? TimeSpan.FromSeconds(1);
        if (_unit <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(unit));
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        // The default clock measures elapsed time since construction, and only differences between
        // its readings matter.
        _clock = clock ?? (() => System.Diagnostics.Stopwatch.GetElapsedTime(started));
    }

    /// <summary>
    /// Null until the first NextDelay call, and never negative.
    /// </summary>
    public TimeSpan? Remaining =>
        _startedAt is { } start
            ? TimeSpan.FromTicks(Math.Max(0, _unit.Ticks * 90 - (_clock() - start).Ticks))
            : null;

    public TimeSpan? NextDelay()
    {
        // The window opens at the first call rather than at construction.
        _startedAt ??= _clock();
        var remaining = Remaining!.Value;
        // Once exhausted, each call returns null without advancing the index.
        if (_index >= Offsets.Length || remaining <= TimeSpan.Zero) return null;
        return TimeSpan.FromTicks(Math.Min(remaining.Ticks, _unit.Ticks * Offsets[_index++]));
    }

    public void Reset()
    {
        // Clearing both fields makes the next call open a new window and start again from the
        // first offset.
        _index = 0;
        _startedAt = null;
    }
}
