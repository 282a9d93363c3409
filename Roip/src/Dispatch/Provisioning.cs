using System.Text.Json;
using Roip.Clients;

namespace Roip.Dispatch;

public sealed record Provisioning(IReadOnlyList<ServerDefinition> Servers, string? LogoUrl, bool Linked = false)
{
    public long Revision { get; init; }

    public static Provisioning Parse(string json, string uid)
    {
        var provisioning = ClientProvisioning.Parse(json, uid);
        // Each provisioned channel becomes one server definition, keeping its own host, port and
        // credentials. Revision is left at its default here; only an init setter can change it.
        return new(provisioning.Channels.Select(c => new ServerDefinition(c.Id, c.Name, c.Host, c.Port, c.Login, c.Password, c.ChannelId)).ToArray(), provisioning.LogoUrl, provisioning.Linked);
    }

    /// <summary>
    /// A linked client polls every 180 seconds and any other every 10 seconds.
    /// </summary>
    public TimeSpan PollInterval => TimeSpan.FromSeconds(Linked ? 180 : 10);
}
