/*
 * Three choices for what to do after a provisioning change: keep, disconnect or reconnect; Keep is
 * the default value.
 */
namespace Roip.Clients;

public enum ProvisioningChange
{
    Keep,
    Disconnect,
    Reconnect
}
