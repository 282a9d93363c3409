/*
 * Positional record holding one recording's metadata, with value-based equality and init-only
 * properties.
 */
using System.Text.Json;
namespace Roip.Dispatch;
public sealed record RecordingInfo(string Id,string ChannelKey,string ChannelName,string Speaker,string Direction,DateTimeOffset StartedUtc,double Seconds,string FilePath);
