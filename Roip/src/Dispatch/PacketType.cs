namespace Roip.Dispatch;

/// <summary>Control frame types of the voice protocol (the 16-bit type of the 6-byte header).</summary>
public enum PacketType : ushort
{
    Version = 0,
    Voice = 1,
    Authentication = 2,
    Ping = 3,
    Reject = 4,
    ServerSync = 5,
    UserRemove = 8,
    User = 9,
    PermissionDenied = 12,
}
