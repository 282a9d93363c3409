/*
 * Fixed client identity values; the platform name is read once, when the class is first used, from
 * the runtime's platform enum name.
 */
namespace Roip.Clients;

public static class ClientIdentity
{
    public const uint ProtocolVersion = 0x00010204;
    public const string Release = "ROIP-CLIENT/1";
    public static readonly string OsName = Environment.OSVersion.Platform.ToString();
}
