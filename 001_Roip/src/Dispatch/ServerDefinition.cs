using System.Text;
using Roip.Clients;

namespace Roip.Dispatch;

public sealed record ServerDefinition(string Id, string Name, string Host, int Port, string Login, string Password, uint? ChannelId = null) {
    public string Key => string.IsNullOrWhiteSpace(Id) ? EndpointKey : Id;

    public string EndpointKey {
        get {
            var value = Host.ToLowerInvariant() + "\n" + Port + "\n" + ChannelId;
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value))).Substring(0, 24);
        }
    }
    public string LegacyKey => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Host.ToLowerInvariant() + "\n" + Port + "\n" + Login.Trim() + "\n" + ChannelId))).Substring(0, 24);
    public bool MatchesWorkspaceKey(string key) => key == Key || key == EndpointKey || key == LegacyKey;
    public ChannelAccess Access => new(Id, Name, Host, Port, Login, Password, ChannelId);
    public override string ToString() => Name;
}
