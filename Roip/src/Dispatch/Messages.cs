/*
 * Defines the protobuf-net contracts for the control message bodies that Wire.Serialize and
 * Wire.Deserialize produce and read. Each ProtoMember number is the field tag on the wire, so
 * renumbering a member breaks interchange with peers. The string defaults fill fields that callers
 * leave unset.
 */
namespace Roip.Dispatch;

using ProtoBuf;
using Roip.Clients;

/// <summary>
/// Its fields default to the values ClientIdentity exposes, so a new instance describes this client
/// without further setup.
/// </summary>
[ProtoContract]
public sealed class VersionMessage
{
    [ProtoMember(1)]
    public uint Version { get; set; } = ClientIdentity.ProtocolVersion;

    [ProtoMember(2)]
    public string Release { get; set; } = ClientIdentity.Release;

    [ProtoMember(3)]
    public string Os { get; set; } = ClientIdentity.OsName;
}

[ProtoContract]
public sealed class AuthMessage
{
    [ProtoMember(1)]
    public string Username { get; set; } = string.Empty;

    [ProtoMember(2)]
    public string Password { get; set; } = string.Empty;

    [ProtoMember(5)]
    public bool Opus { get; set; } = true;
}

[ProtoContract]
public sealed class PingMessage
{
    [ProtoMember(1)]
    public ulong Timestamp { get; set; }
}

[ProtoContract]
public sealed class SyncMessage
{
    [ProtoMember(1)]
    public uint? Session { get; set; }
}

[ProtoContract]
public sealed class RejectMessage
{
    [ProtoMember(1)]
    public uint Type { get; set; }

    [ProtoMember(2)]
    public string Reason { get; set; } = "Protocol sequence violation";
}

[ProtoContract]
public sealed class UserMessage
{
    /// <summary>
    /// Members of nullable type are omitted from the serialized body when null, so a receiver can
    /// tell an unset field from zero or false.
    /// </summary>
    [ProtoMember(1)]
    public uint? Session { get; set; }

    [ProtoMember(3)]
    public string? Name { get; set; }

    [ProtoMember(5)]
    public uint? ChannelId { get; set; }

    [ProtoMember(6)]
    public bool? Mute { get; set; }

    [ProtoMember(8)]
    public bool? Suppress { get; set; }

    [ProtoMember(19)]
    public bool? Recording { get; set; }
}

[ProtoContract]
public sealed class UserRemoveMessage
{
    [ProtoMember(1)]
    public uint Session { get; set; }

    [ProtoMember(3)]
    public string Reason { get; set; } = "User left the channel";
}

[ProtoContract]
public sealed class DeniedMessage
{
    [ProtoMember(4)]
    public string Reason { get; set; } = "Access denied";
}
