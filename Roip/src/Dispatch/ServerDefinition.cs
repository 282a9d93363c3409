/*
 * Describes a server supplied by dispatch and derives the keys that match it to saved workspaces.
 * Key prefers the Id slug. EndpointKey hashes host, port and channel, and LegacyKey also hashes
 * the trimmed login, each into 24 hex characters. MatchesWorkspaceKey accepts any of the three,
 * and Access passes the same fields on as a ChannelAccess.
 */
using System.Text;
using Roip.Clients;

namespace Roip.Dispatch;

// A server administered by the service. It is the same coordinate the server uses
// to authenticate mobile radios, so the desktop and Android client select the
// correct channel before opening the voice transport.
public sealed record ServerDefinition(string Id, string Name, string Host, int Port, string Login, string Password, uint? ChannelId = null) {
    // The stable server slug is the only durable workspace identity. Endpoint and
    // login helpers exist solely to restore a workspace written by builds that
    // derived identity from host/port/selected credential.
    public string Key => string.IsNullOrWhiteSpace(Id) ? EndpointKey : Id;

    public string EndpointKey {
        get {
            // The host is lowercased so that differences in case give the same key. A null
            // ChannelId formats as empty, giving for example "host\n8080\n".
            var value = Host.ToLowerInvariant() + "\n" + Port + "\n" + ChannelId;
            // The key is the first 24 uppercase hex characters, that is 12 bytes of the SHA-256
            // digest.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value))).Substring(0, 24);
        }
    }
    // An earlier build incorrectly treated the selected login as identity. It is retained only as a
    // migration key so workspaces saved by that intermediate build continue to open.
    public string LegacyKey => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Host.ToLowerInvariant() + "\n" + Port + "\n" + Login.Trim() + "\n" + ChannelId))).Substring(0, 24);
    /// <summary>
    /// A saved workspace key restores this server if it matches the slug or either older derived
    /// key.
    /// </summary>
    public bool MatchesWorkspaceKey(string key) => key == Key || key == EndpointKey || key == LegacyKey;
    public ChannelAccess Access => new(Id, Name, Host, Port, Login, Password, ChannelId);
    /// <summary>
    /// Formatting the record shows only Name, never the host or credentials.
    /// </summary>
    public override string ToString() => Name;
}
