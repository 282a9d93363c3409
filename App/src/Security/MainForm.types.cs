/*
 * Per-channel card state kept in the form's cards dictionary: workspace channel, tile, server,
 * session, last speaker and error.
 */
using Localization;
using Roip.Dispatch;

namespace App.Security;

internal sealed partial class MainForm
{
    private sealed class ChannelState
    {
        public OpenChannel Channel { get; set; }
        public ChannelPanel Tile { get; set; }
        /// <summary>
        /// Null for a channel restored before provisioning named a server; ApplyProvisioningAsync
        /// compares it to decide on rebuilding.
        /// </summary>
        public ServerDefinition? Server { get; set; }
        public ChannelSession? Session { get; set; }
        public string Speaker { get; set; }
        public string LastError { get; set; }

        public ChannelState(OpenChannel channel, ChannelPanel tile, ServerDefinition? server)
        {
            Channel = channel;
            Tile = tile;
            Server = server;
            Speaker = StringTable.LoadString19();
            LastError = StringTable.LoadString19();
        }
    }
}
