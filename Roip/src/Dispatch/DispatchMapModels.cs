/*
 * Turns a JSON map snapshot into one record per device, keeping tracker entries only when the
 * payload marks trackers as available. Parse checks the root shape, then filters each array entry
 * through the Text and Number helpers. A position is attached only when both coordinates and a UTC
 * timestamp are valid. Entries with the same kind and uid collapse into one record.
 */
using System.Text.Json;

namespace Roip.Dispatch;

public readonly record struct DispatchMapDeviceKey(string Kind, string Uid);
public readonly record struct MapCoordinate(double Latitude, double Longitude);

public sealed record DispatchMapDevice(DispatchMapDeviceKey Key, string Name, MapCoordinate? Position, DateTimeOffset? PositionAt)
{
    public bool IsTracker => Key.Kind == "tracker";
}

public sealed record DispatchMapSnapshot(IReadOnlyList<DispatchMapDevice> Devices, bool TrackersAvailable)
{
    public static DispatchMapSnapshot Parse(ReadOnlyMemory<byte> json)
    {
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("devices", out var devices) || devices.ValueKind != JsonValueKind.Array ||
            !document.RootElement.TryGetProperty("trackers_available", out var trackers) ||
            trackers.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new InvalidDataException("Invalid map snapshot.");
        var available = trackers.GetBoolean();
        var parsed = new Dictionary<DispatchMapDeviceKey, DispatchMapDevice>();
        foreach (var item in devices.EnumerateArray())
        {
            // An entry is skipped unless its kind is "map" or "tracker" and its uid is usable;
            // tracker entries are also dropped when trackers_available is false.
            if (item.ValueKind != JsonValueKind.Object || Text(item, "kind") is not ("map" or "tracker") || Text(item, "uid") is not { } uid || (Text(item, "kind") == "tracker" && !available)) continue;
            var key = new DispatchMapDeviceKey(Text(item, "kind")!, uid);
            var at = Text(item, "position_at");
            MapCoordinate? position = null;
            DateTimeOffset? positionAt = null;
            // A position needs both coordinates in range and a timestamp ending in 'Z'. If any
            // part fails, position and time both stay null, but the device is still listed.
            if (Number(item, "latitude", 90) is { } latitude && Number(item, "longitude", 180) is { } longitude &&
                at?.EndsWith('Z') == true && DateTimeOffset.TryParse(at, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var instant))
            { position = new(latitude, longitude); positionAt = instant; }
            var device = new DispatchMapDevice(key, Text(item, "name") ?? uid, position, positionAt);
            // A positioned entry replaces an unpositioned one, and a later timestamp replaces an
            // earlier one. Ties keep the first entry, so 10:00 followed by 09:00 keeps 10:00.
            if (parsed.TryGetValue(key, out var existing) && (!position.HasValue || (existing.Position is not null && positionAt <= existing.PositionAt))) continue;
            parsed[key] = device;
        }
        return new(parsed.Values.ToArray(), available);
    }

    static string? Text(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) return null;
        var text = value.GetString()!.Trim();
        // Blank values, values over 256 characters and values with control characters come back as
        // null, which callers treat as absent.
        return text.Length > 0 && text.Length <= 256 && !text.Any(char.IsControl) ? text : null;
    }

    /// <summary>
    /// The maximum bounds the absolute value, so a latitude of 91 or -91 fails the limit of 90.
    /// </summary>
    static double? Number(JsonElement element, string name, int maximum) =>
        !element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number) || Math.Abs(number) > maximum ? null : number;
}
